// Stand-in for Autodesk.Civil.DatabaseServices.FeatureLine (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A 3D polyline whose plan segments may be arcs. Its points are PI points (where the plan path turns)
    // and elevation points (on a segment, where only the grade changes); the curve parameter is the point
    // index, and the elevation runs linearly along the plan path between points. A closed line repeats
    // its first point at the end. Bulges belong to the segment leaving each point.
    public class FeatureLine : Entity
    {
        internal const double XyTolerance = 1e-6;

        private readonly List<Point3d> _points = new List<Point3d>();
        private readonly List<bool> _isPi = new List<bool>();
        private readonly List<double> _bulges = new List<double>();
        private long _site;

        public FeatureLine() { }

        internal override Type StyleKind => typeof(FeatureLineStyle);

        public ObjectId SiteId => _site == 0 || Database == null ? ObjectId.Null : new ObjectId(Database, _site);

        public double MaxElevation => _points.Count == 0 ? 0 : _points.Max(p => p.Z);
        internal override bool IsClosedCurve => _points.Count > 2 && SameXy(_points[0], _points[_points.Count - 1]);

        // Makes a feature line from a curve entity (a polyline, 3D polyline, line or arc): its vertices become PI
        // points, its arcs keep their bulges. The source entity stays; the new line goes in the same block.
        public static ObjectId Create(string name, ObjectId entityId) => Create(name, entityId, ObjectId.Null);

        public static ObjectId Create(string name, ObjectId entityId, ObjectId siteId)
        {
            if (entityId.IsNull) throw new ArgumentException("The entity id is null.", nameof(entityId));
            var source = entityId.Resolve() as Curve ?? throw new ArgumentException("The entity is not a curve.", nameof(entityId));
            var pieces = source.GetPieces();
            if (pieces == null || pieces.Count == 0) throw new ArgumentException("The entity has no geometry.", nameof(entityId));
            if (!siteId.IsNull && !(siteId.Resolve() is Site)) throw new ArgumentException("The site id is not a site.", nameof(siteId));

            var line = new FeatureLine();
            line.SetDatabaseDefaults(entityId.Database);
            line.Layer = source.Layer;
            foreach (var piece in pieces)
            {
                line._points.Add(piece.A);
                line._isPi.Add(true);
                line._bulges.Add(piece.IsArc ? piece.Bulge : 0);
            }
            line._points.Add(pieces[pieces.Count - 1].B);
            line._isPi.Add(true);
            line._bulges.Add(0);
            if (source.Closed && !SameXy(line._points[0], line._points[line._points.Count - 1]))
            {
                line._points.Add(line._points[0]);
                line._isPi.Add(true);
                line._bulges.Add(0);
            }
            line.Name = name ?? string.Empty;
            line._site = siteId.IsNull ? 0 : siteId.Handle.Value;
            return CivilDocument.AddEntity(entityId.Database, line, source.OwnerId);
        }

        // Moves a feature line into a site, or out of every site when siteId is null.
        public static void MoveToSite(ObjectId featureLineId, ObjectId siteId)
        {
            var line = featureLineId.Resolve() as FeatureLine ?? throw new ArgumentException("The id is not a feature line.", nameof(featureLineId));
            if (!siteId.IsNull && !(siteId.Resolve() is Site)) throw new ArgumentException("The site id is not a site.", nameof(siteId));
            line.AssertWriteEnabled();
            line._site = siteId.IsNull ? 0 : siteId.Handle.Value;
        }

        public Point3dCollection GetPoints(FeatureLinePointType pointType)
        {
            var result = new Point3dCollection();
            for (int i = 0; i < _points.Count; i++)
            {
                if (pointType == FeatureLinePointType.AllPoints
                    || pointType == FeatureLinePointType.PIPoint && _isPi[i]
                    || pointType == FeatureLinePointType.ElevationPoint && !_isPi[i])
                    result.Add(_points[i]);
            }
            return result;
        }

        // The bulge of the plan segment leaving point index (among all points).
        public double GetBulge(int index)
        {
            if (index < 0 || index >= _points.Count - 1) throw new ArgumentOutOfRangeException(nameof(index));
            return _bulges[index];
        }

        public void SetPointElevation(int index, double elevation)
        {
            if (index < 0 || index >= _points.Count) throw new ArgumentOutOfRangeException(nameof(index));
            AssertWriteEnabled();
            SetZ(index, elevation);
            // A closed line's first and last points are one point.
            if (IsClosedCurve && (index == 0 || index == _points.Count - 1)) SetZ(index == 0 ? _points.Count - 1 : 0, elevation);
        }

        private void SetZ(int index, double z) => _points[index] = new Point3d(_points[index].X, _points[index].Y, z);

        public void InsertElevationPoint(Point3d point) => InsertPoint(point, false);

        public void InsertPIPoint(Point3d point) => InsertPoint(point, true);

        // The point goes where its plan position projects onto the line, with its own elevation.
        private void InsertPoint(Point3d point, bool isPi)
        {
            if (_points.Count < 2) throw new ArgumentException("The feature line has fewer than two points.");
            var plan = PlanPieces();
            int best = -1;
            double bestT = 0, bestDist = double.MaxValue;
            var flat = new Point3d(point.X, point.Y, 0);
            for (int i = 0; i < plan.Count; i++)
            {
                double t = plan[i].ClosestT(flat, false, false);
                double d = plan[i].PointAt(t).DistanceTo(flat);
                if (d < bestDist - 1e-12) { bestDist = d; best = i; bestT = t; }
            }
            var at = plan[best].PointAt(bestT);
            for (int i = 0; i < _points.Count; i++)
                if (SameXy(_points[i], at)) throw new ArgumentException("The point is already a PI point or elevation point.");
            if (!IsClosedCurve && best == 0 && bestT <= 0) throw new ArgumentException("The point is before or on the start point.");
            if (!IsClosedCurve && best == plan.Count - 1 && bestT >= 1) throw new ArgumentException("The point is at or beyond the end point.");

            AssertWriteEnabled();
            double bulge = _bulges[best];
            double sweep = 4 * Math.Atan(bulge);
            _points.Insert(best + 1, new Point3d(at.X, at.Y, point.Z));
            _isPi.Insert(best + 1, isPi);
            _bulges[best] = Math.Tan(sweep * bestT / 4);
            _bulges.Insert(best + 1, Math.Tan(sweep * (1 - bestT) / 4));
        }

        public void DeleteElevationPoint(Point3d point)
        {
            for (int i = 1; i < _points.Count - 1; i++)
            {
                if (_isPi[i] || !SameXy(_points[i], point)) continue;
                AssertWriteEnabled();
                double sweep = 4 * Math.Atan(_bulges[i - 1]) + 4 * Math.Atan(_bulges[i]);
                _points.RemoveAt(i);
                _isPi.RemoveAt(i);
                _bulges.RemoveAt(i);
                _bulges[i - 1] = Math.Tan(sweep / 4);
                return;
            }
            throw new ArgumentException("The point is not an elevation point of the feature line.");
        }

        // Every point takes the surface's elevation; with insertIntermediateGradeBreakPoints, elevation points are
        // added where straight segments cross the surface's triangle edges.
        public void AssignElevationsFromSurface(ObjectId surfaceId, bool insertIntermediateGradeBreakPoints)
        {
            var surface = surfaceId.Resolve() as TinSurface ?? throw new ArgumentException("The id is not a TIN surface.", nameof(surfaceId));
            AssertWriteEnabled();
            if (insertIntermediateGradeBreakPoints)
            {
                var crossings = new List<Point3d>();
                for (int i = 0; i + 1 < _points.Count; i++)
                    if (_bulges[i] == 0) crossings.AddRange(surface.EdgeCrossings(_points[i], _points[i + 1]));
                foreach (var p in crossings)
                {
                    try { InsertPoint(p, false); }
                    catch (ArgumentException) { }
                }
            }
            for (int i = 0; i < _points.Count; i++)
                if (surface.TryElevationAt(_points[i].X, _points[i].Y, out double z)) SetZ(i, z);
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            _points.Reverse();
            _isPi.Reverse();
            var bulges = _bulges.Take(_bulges.Count - 1).Reverse().Select(b => -b).ToList();
            bulges.Add(0);
            _bulges.Clear();
            _bulges.AddRange(bulges);
        }

        // The plan path (z = 0), one piece per segment.
        private List<CurvePiece> PlanPieces()
        {
            var result = new List<CurvePiece>();
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                var a = new Point3d(_points[i].X, _points[i].Y, 0);
                var b = new Point3d(_points[i + 1].X, _points[i + 1].Y, 0);
                result.Add(CurvePiece.FromBulge(a, b, _bulges[i], i, i + 1));
            }
            return result;
        }

        // The 3D path: straight pieces, and the plan arcs, each with its elevation running evenly along it.
        internal override List<CurvePiece> GetPieces()
        {
            if (_points.Count < 2) return null;
            var result = new List<CurvePiece>();
            for (int i = 0; i + 1 < _points.Count; i++) result.Add(CurvePiece.FromBulge(_points[i], _points[i + 1], _bulges[i], i, i + 1));
            return result;
        }

        internal override Curve CreateFromPieces(List<CurvePiece> pieces)
        {
            var line = new FeatureLine();
            foreach (var piece in pieces)
            {
                line._points.Add(piece.A);
                line._isPi.Add(true);
                line._bulges.Add(piece.IsArc ? piece.Bulge : 0);
            }
            line._points.Add(pieces[pieces.Count - 1].B);
            line._isPi.Add(true);
            line._bulges.Add(0);
            return line;
        }

        // The 3D path as geometry: one line segment or circular arc per segment, joined when there are several.
        public Curve3d GetGeCurve()
        {
            var curves = Pieces().Select(p => p.IsArc ? (Curve3d)new CircularArc3d(p.A, p.PointAt(0.5), p.B) : new LineSegment3d(p.A, p.B)).ToArray();
            return curves.Length == 1 ? curves[0] : new CompositeCurve3d(curves);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var piece in Pieces())
            {
                Autodesk.AutoCAD.DatabaseServices.Entity part = piece.IsArc ? (Autodesk.AutoCAD.DatabaseServices.Entity)Arc.FromPiece(piece) : new Line(piece.A, piece.B);
                part.Layer = Layer;
                entitySet.Add(part);
            }
        }

        internal override void TransformCore(Matrix3d transform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = _points[i].TransformBy(transform);
        }

        internal static bool SameXy(Point3d a, Point3d b) => Math.Abs(a.X - b.X) <= XyTolerance && Math.Abs(a.Y - b.Y) <= XyTolerance;

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_site != 0) o["site"] = DrawingJson.HandleText(_site);
            var points = new JArray();
            for (int i = 0; i < _points.Count; i++)
            {
                var p = new JArray(_points[i].X, _points[i].Y, _points[i].Z);
                if (!_isPi[i]) p.Add("elevation");
                if (_bulges[i] != 0) p.Add(_bulges[i]);
                points.Add(p);
            }
            o["points"] = points;
        }

        // Each point is [x, y, z], then "elevation" for an elevation point, then the bulge of the segment leaving it.
        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _site = DrawingJson.ReadHandle(o["site"]);
            _points.Clear(); _isPi.Clear(); _bulges.Clear();
            foreach (JArray p in (JArray)o["points"] ?? new JArray())
            {
                _points.Add(new Point3d((double)p[0], (double)p[1], p.Count > 2 && p[2].Type != JTokenType.String ? (double)p[2] : 0));
                _isPi.Add(!p.Skip(3).Any(t => t.Type == JTokenType.String && (string)t == "elevation"));
                _bulges.Add(p.Skip(3).Where(t => t.Type == JTokenType.Float || t.Type == JTokenType.Integer).Select(t => (double)t).FirstOrDefault());
            }
            if (_bulges.Count > 0) _bulges[_bulges.Count - 1] = 0;
        }
    }
}
