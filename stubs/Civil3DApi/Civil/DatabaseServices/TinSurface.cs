// Stand-in for Autodesk.Civil.DatabaseServices.TinSurface (the host's API), written for this project.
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
    // A TIN surface is its list of operations (points, breaklines, boundaries, pasted surfaces); Rebuild
    // triangulates every data point (Delaunay over XY) and clips the triangles with the boundaries in order.
    // While AutoRebuild is off, a change leaves the surface out of date and its old triangles in use.
    public class TinSurface : Surface
    {
        internal readonly List<SurfaceOperation> OperationList = new List<SurfaceOperation>();
        private TinTriangulation _tin;
        private bool _outOfDate;
        private bool _autoRebuild;

        public TinSurface() { }

        public static ObjectId Create(Database database, string surfaceName) => Create(database, surfaceName, ObjectId.Null);

        public static ObjectId Create(string surfaceName, ObjectId styleId) =>
            Create(styleId.IsNull ? HostApplicationServices.WorkingDatabase : styleId.Database, surfaceName, styleId);

        private static ObjectId Create(Database database, string surfaceName, ObjectId styleId)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            var surface = new TinSurface();
            surface.SetDatabaseDefaults(database);
            surface.Name = surfaceName ?? string.Empty;
            surface.StyleId = styleId;
            return CivilDocument.AddEntity(database, surface, database.CurrentSpaceId);
        }

        public SurfaceOperationCollection Operations => new SurfaceOperationCollection(this);
        public SurfaceDefinitionBreaklines BreaklinesDefinition => new SurfaceDefinitionBreaklines(this);
        public SurfaceDefinitionBoundaries BoundariesDefinition => new SurfaceDefinitionBoundaries(this);
        /// <summary>
        /// Only the triangle count is carried here, while Civil 3D's TinSurfaceTriangleCollection
        /// also enumerates the surface's TinSurfaceTriangle objects.
        /// </summary>
        public TinSurfaceTriangleCollection Triangles => new TinSurfaceTriangleCollection(Tin.Triangles.Count);

        public bool AutoRebuild
        {
            get => _autoRebuild;
            set { AssertWriteEnabled(); _autoRebuild = value; if (value && _outOfDate) Rebuild(); }
        }

        public bool IsOutOfDate => _outOfDate;

        // Called before an operation is added or moved.
        internal void Changing()
        {
            AssertWriteEnabled();
            _outOfDate = true;
        }

        internal void AddOperation(SurfaceOperation operation)
        {
            Changing();
            OperationList.Add(operation);
            if (_autoRebuild) Rebuild();
        }

        public void Rebuild()
        {
            AssertWriteEnabled();
            _tin = Triangulate();
            _outOfDate = false;
        }

        public void AddVertices(Point3dCollection points) =>
            AddOperation(new SurfaceOperationAddTinVertices(points.Cast<Point3d>().ToList()));

        public void AddVertices(Point3d[] points) => AddOperation(new SurfaceOperationAddTinVertices(points.ToList()));

        // The other surface's vertices, as it now stands, become data of this one.
        public void PasteSurface(ObjectId surfaceId)
        {
            var source = surfaceId.Resolve() as TinSurface ?? throw new ArgumentException("The id is not a TIN surface.", nameof(surfaceId));
            if (ReferenceEquals(source, this)) throw new ArgumentException("A surface can't be pasted into itself.", nameof(surfaceId));
            var tin = source.Tin;
            AddOperation(new SurfaceOperationPasteSurface(source.Name, tin.UsedVertices().Select(i => tin.Points[i]).ToList()));
        }

        public double FindElevationAtXY(double x, double y)
        {
            // A point off the surface, or left off it by its boundaries, raises ArgumentException
            // in this stub, where Civil 3D throws PointNotOnEntityException.
            if (!TryElevationAt(x, y, out double z))
                throw new ArgumentException("The point (" + x + ", " + y + ") is not on the surface '" + Name + "'.");
            return z;
        }

        public TinSurfaceVertex FindVertexAtXY(double x, double y)
        {
            var tin = Tin;
            int best = -1;
            double bestDistance = double.MaxValue;
            foreach (int i in tin.UsedVertices())
            {
                double dx = tin.Points[i].X - x, dy = tin.Points[i].Y - y, d = dx * dx + dy * dy;
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            if (best < 0) throw new ArgumentException("The surface '" + Name + "' has no vertices.");
            return new TinSurfaceVertex(tin.Points[best]);
        }

        // The surface's outer edges (edges of one triangle only) as closed plan polylines, added to the drawing.
        // Nothing is extracted while the style hides its Boundary component.
        public ObjectIdCollection ExtractBorder(SurfaceExtractionSettingsType settingsType)
        {
            var result = new ObjectIdCollection();
            if (!StyleId.IsNull && StyleId.Resolve() is SurfaceStyle style
                && !style.GetDisplayStyleModel(SurfaceDisplayStyleType.Boundary).Visible)
                return result;
            foreach (var ring in BorderRings())
            {
                var polyline = new Polyline();
                polyline.SetDatabaseDefaults(Database);
                for (int i = 0; i < ring.Count; i++) polyline.AddVertexAt(i, new Point2d(ring[i].X, ring[i].Y), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = Layer;
                result.Add(CivilDocument.AddEntity(Database, polyline, OwnerId.IsNull ? Database.CurrentSpaceId : OwnerId));
            }
            return result;
        }

        // Chains the border edges into rings (each ring's points once, not closed by a repeat).
        internal List<List<Point3d>> BorderRings()
        {
            var tin = Tin;
            var count = new Dictionary<(int, int), int>();
            var directed = new List<(int, int)>();
            foreach (var t in tin.Triangles)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = t[k], b = t[(k + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                    directed.Add((a, b));
                }
            }
            var next = new Dictionary<int, int>();
            foreach (var (a, b) in directed)
                if (count[a < b ? (a, b) : (b, a)] == 1) next[a] = b;
            var rings = new List<List<Point3d>>();
            var used = new HashSet<int>();
            foreach (int start in next.Keys.ToList())
            {
                if (used.Contains(start)) continue;
                var ring = new List<Point3d>();
                int at = start;
                while (used.Add(at) && next.TryGetValue(at, out int to))
                {
                    ring.Add(tin.Points[at]);
                    at = to;
                }
                if (ring.Count >= 3) rings.Add(ring);
            }
            return rings;
        }

        internal bool TryElevationAt(double x, double y, out double z)
        {
            z = 0;
            var tin = Tin;
            return tin.Shown(x, y) && tin.TryElevationAt(x, y, out z);
        }

        // Where the plan segment a-b crosses triangle edges, at the surface's elevation.
        internal IEnumerable<Point3d> EdgeCrossings(Point3d a, Point3d b)
        {
            var tin = Tin;
            var seen = new HashSet<(int, int)>();
            var hits = new List<(double t, Point3d p)>();
            foreach (var tri in tin.Triangles)
            {
                for (int k = 0; k < 3; k++)
                {
                    int i = tri[k], j = tri[(k + 1) % 3];
                    if (!seen.Add(i < j ? (i, j) : (j, i))) continue;
                    Point3d c = tin.Points[i], d = tin.Points[j];
                    double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
                    double den = rx * sy - ry * sx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den;
                    double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
                    if (t <= 1e-9 || t >= 1 - 1e-9 || u < 0 || u > 1) continue;
                    hits.Add((t, new Point3d(a.X + t * rx, a.Y + t * ry, c.Z + u * (d.Z - c.Z))));
                }
            }
            return hits.OrderBy(h => h.t).Select(h => h.p).ToList();
        }

        private TinTriangulation Tin => _tin ?? (_tin = Triangulate());

        private TinTriangulation Triangulate()
        {
            var tin = TinTriangulation.Build(OperationList.SelectMany(o => o.DataPoints));
            var boundaries = OperationList.OfType<SurfaceOperationAddBoundary>().ToList();
            tin.Shown = (x, y) => IsShown(boundaries, x, y);
            if (boundaries.Count > 0) tin.Clip(tin.Shown);
            return tin;
        }

        // Whether the boundaries, in order, leave (x, y) on the surface: a triangle is kept by its centroid,
        // and a point asked for is tested itself.
        private static bool IsShown(List<SurfaceOperationAddBoundary> boundaries, double x, double y)
        {
            bool shown = true;
            foreach (var b in boundaries)
            {
                switch (b.BoundaryType)
                {
                    case SurfaceBoundaryType.Outer:
                    case SurfaceBoundaryType.DataClip:
                        if (!b.Contains(x, y)) shown = false;
                        break;
                    case SurfaceBoundaryType.Hide:
                        if (b.Contains(x, y)) shown = false;
                        break;
                    case SurfaceBoundaryType.Show:
                        if (b.Contains(x, y)) shown = true;
                        break;
                }
            }
            return shown;
        }

        internal override Extents3d? ComputeExtents()
        {
            var tin = Tin;
            var used = tin.UsedVertices().ToList();
            if (used.Count == 0) return null;
            var ext = new Extents3d(tin.Points[used[0]], tin.Points[used[0]]);
            foreach (int i in used) ext.AddPoint(tin.Points[i]);
            return ext;
        }

        internal override void TransformCore(Matrix3d transform) => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_autoRebuild) o["autoRebuild"] = true;
            var ops = new JArray();
            foreach (var op in OperationList)
            {
                var j = new JObject { ["op"] = op.Kind };
                op.Write(j);
                ops.Add(j);
            }
            o["operations"] = ops;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _autoRebuild = (bool?)o["autoRebuild"] ?? false;
            OperationList.Clear();
            foreach (JObject j in (JArray)o["operations"] ?? new JArray())
            {
                var op = SurfaceOperation.Read(j);
                if (op != null) OperationList.Add(op);
            }
            _tin = null;
            _outOfDate = false;
        }
    }
}
