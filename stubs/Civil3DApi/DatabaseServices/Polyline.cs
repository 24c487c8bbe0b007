// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Polyline), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A lightweight polyline: 2D vertices in its plane (OCS) at one elevation, each with the bulge and widths of
    // the segment that starts there. Segment i runs from parameter i to i + 1; a closed one has a last segment back
    // to vertex 0.
    public class Polyline : Curve
    {
        private struct Vertex
        {
            public Point2d Point;
            public double Bulge, StartWidth, EndWidth;
        }

        private List<Vertex> _vertices = new List<Vertex>();
        private bool _closed;
        private double _elevation, _thickness;
        private Vector3d _normal = Vector3d.ZAxis;

        public Polyline() { }

        public int NumberOfVertices => _vertices.Count;
        public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
        internal override bool IsClosedCurve => _closed;
        public double Elevation { get => _elevation; set { AssertWriteEnabled(); _elevation = value; } }
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }
        public double Thickness { get => _thickness; set { AssertWriteEnabled(); _thickness = value; } }
        public double Length => _vertices.Count < 2 ? 0 : GetDistanceAtParameter(EndParam);
        public override double StartParam => 0;
        public override double EndParam => _vertices.Count == 0 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

        private Vertex At(int index)
        {
            if (index < 0 || index >= _vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex index out of range: " + index);
            return _vertices[index];
        }

        private void Set(int index, Func<Vertex, Vertex> change)
        {
            var v = At(index);
            AssertWriteEnabled();
            _vertices[index] = change(v);
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex index out of range: " + index);
            AssertWriteEnabled();
            _vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        public void RemoveVertexAt(int index)
        {
            At(index);
            AssertWriteEnabled();
            _vertices.RemoveAt(index);
        }

        public void Reset(bool reuse, int vertices)
        {
            AssertWriteEnabled();
            if (!reuse) _vertices.Clear();
            else if (vertices >= 0 && vertices < _vertices.Count) _vertices.RemoveRange(vertices, _vertices.Count - vertices);
        }

        public Point2d GetPoint2dAt(int index) => At(index).Point;
        public Point3d GetPoint3dAt(int index) { var p = At(index).Point; return Ocs.ToWorld(_normal, p.X, p.Y, _elevation); }
        public double GetBulgeAt(int index) => At(index).Bulge;
        public double GetStartWidthAt(int index) => At(index).StartWidth;
        public double GetEndWidthAt(int index) => At(index).EndWidth;
        public void SetPointAt(int index, Point2d pt) => Set(index, v => { v.Point = pt; return v; });
        public void SetBulgeAt(int index, double bulge) => Set(index, v => { v.Bulge = bulge; return v; });
        public void SetStartWidthAt(int index, double startWidth) => Set(index, v => { v.StartWidth = startWidth; return v; });
        public void SetEndWidthAt(int index, double endWidth) => Set(index, v => { v.EndWidth = endWidth; return v; });

        public LineSegment2d GetLineSegment2dAt(int index)
        {
            int next = NextIndex(index);
            return new LineSegment2d(At(index).Point, At(next).Point);
        }

        private int NextIndex(int index)
        {
            At(index);
            int next = index + 1;
            if (next == _vertices.Count)
            {
                if (!_closed) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "No segment starts at the last vertex of an open polyline.");
                next = 0;
            }
            return next;
        }

        internal override List<CurvePiece> GetPieces()
        {
            int n = _vertices.Count;
            if (n == 0) return null;
            var pieces = new List<CurvePiece>();
            if (n == 1)
            {
                var p = GetPoint3dAt(0);
                pieces.Add(CurvePiece.Line(p, p, 0, 0));
                return pieces;
            }
            int segments = _closed ? n : n - 1;
            for (int i = 0; i < segments; i++)
            {
                var a = _vertices[i].Point;
                var b = _vertices[(i + 1) % n].Point;
                var piece = CurvePiece.FromBulge(new Point3d(a.X, a.Y, _elevation), new Point3d(b.X, b.Y, _elevation), _vertices[i].Bulge, i, i + 1);
                pieces.Add(Ocs.IsWorldZ(_normal) ? piece : piece.Transformed(Matrix3d.PlaneToWorld(_normal)));
            }
            return pieces;
        }

        // Pieces in the world XY plane (the only kind this class builds from).
        internal override Curve CreateFromPieces(List<CurvePiece> pieces)
        {
            var pl = new Polyline();
            pl._elevation = pieces[0].A.Z;
            for (int i = 0; i < pieces.Count; i++)
                pl._vertices.Add(new Vertex { Point = new Point2d(pieces[i].A.X, pieces[i].A.Y), Bulge = pieces[i].Bulge });
            var last = pieces[pieces.Count - 1].B;
            pl._vertices.Add(new Vertex { Point = new Point2d(last.X, last.Y) });
            return pl;
        }

        // Joins a line, an arc or a polyline that meets this one at an end.
        public void JoinEntity(Entity entity)
        {
            var other = (entity as Curve)?.GetPieces() ?? throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (_vertices.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var start = GetPoint3dAt(0);
            var end = GetPoint3dAt(_vertices.Count - 1);
            var oStart = other[0].A;
            var oEnd = other[other.Count - 1].B;
            bool Near(Point3d p, Point3d q) => new Point2d(p.X, p.Y).GetDistanceTo(new Point2d(q.X, q.Y)) <= PointTolerance;
            List<CurvePiece> Reverse(List<CurvePiece> list)
            {
                var r = new List<CurvePiece>();
                for (int i = list.Count - 1; i >= 0; i--) r.Add(list[i].Reversed(0, 1));
                return r;
            }
            AssertWriteEnabled();
            if (Near(end, oStart)) Append(other);
            else if (Near(end, oEnd)) Append(Reverse(other));
            else if (Near(start, oEnd)) Prepend(other);
            else if (Near(start, oStart)) Prepend(Reverse(other));
            else throw new Runtime.Exception(ErrorStatus.InvalidInput, "The entities do not meet at an end.");
        }

        private void Append(List<CurvePiece> pieces)
        {
            var lastIndex = _vertices.Count - 1;
            foreach (var piece in pieces)
            {
                var v = _vertices[lastIndex];
                v.Bulge = piece.Bulge;
                _vertices[lastIndex] = v;
                _vertices.Add(new Vertex { Point = new Point2d(piece.B.X, piece.B.Y) });
                lastIndex++;
            }
        }

        private void Prepend(List<CurvePiece> pieces)
        {
            var added = new List<Vertex>();
            foreach (var piece in pieces) added.Add(new Vertex { Point = new Point2d(piece.A.X, piece.A.Y), Bulge = piece.Bulge });
            _vertices.InsertRange(0, added);
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            int n = _vertices.Count;
            var reversed = new List<Vertex>(n);
            int segments = _closed ? n : n - 1;
            for (int k = 0; k < n; k++)
            {
                int src = n - 1 - k;
                // The segment that now starts at src is the old segment that ended there.
                int seg = src - 1;
                if (seg < 0) seg = _closed ? n - 1 : -1;
                var v = new Vertex { Point = _vertices[src].Point };
                if (seg >= 0 && seg < segments)
                {
                    v.Bulge = -_vertices[seg].Bulge;
                    v.StartWidth = _vertices[seg].EndWidth;
                    v.EndWidth = _vertices[seg].StartWidth;
                }
                reversed.Add(v);
            }
            _vertices = reversed;
        }

        public override void Extend(bool extendStart, Point3d toPoint)
        {
            if (_vertices.Count < 2) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
            var local = Ocs.FromWorld(_normal, toPoint);
            var pt = new Point2d(local.X, local.Y);
            AssertWriteEnabled();
            if (extendStart)
            {
                var v = _vertices[0];
                if (v.Bulge == 0) { v.Point = pt; _vertices[0] = v; }
                else _vertices.Insert(0, new Vertex { Point = pt });
            }
            else
            {
                int last = _vertices.Count - 1;
                if (_vertices[last - 1].Bulge == 0) { var v = _vertices[last]; v.Point = pt; _vertices[last] = v; }
                else _vertices.Add(new Vertex { Point = pt });
            }
        }

        public override void Extend(double newParameter)
        {
            if (newParameter >= StartParam && newParameter <= EndParam) return;
            var pieces = Pieces();
            var piece = newParameter < StartParam ? pieces[0] : pieces[pieces.Count - 1];
            var t = piece.TAt(newParameter);
            Extend(newParameter < StartParam, piece.PointAt(t));
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var piece in Pieces())
            {
                Curve part;
                if (!piece.IsArc) part = new Line(piece.A, piece.B);
                else part = Arc.FromPiece(piece.Normal.Z < 0 ? piece.Reversed(0, 1) : piece);
                part.SetPropertiesFrom(this);
                entitySet.Add(part);
            }
        }

        internal override void TransformCore(Matrix3d transform)
        {
            bool mirrored = Ocs.Determinant(transform) < 0;
            double scale = Ocs.Scale(transform);
            var normal = _normal.TransformBy(transform).GetNormal();
            if (mirrored && !Ocs.IsWorldZ(normal) && Ocs.IsWorldZ(-normal)) normal = -normal;
            double elevation = _elevation;
            for (int i = 0; i < _vertices.Count; i++)
            {
                var world = GetPoint3dAt(i).TransformBy(transform);
                var local = Ocs.FromWorld(normal, world);
                var v = _vertices[i];
                v.Point = new Point2d(local.X, local.Y);
                if (mirrored) v.Bulge = -v.Bulge;
                v.StartWidth *= scale;
                v.EndWidth *= scale;
                _vertices[i] = v;
                elevation = local.Z;
            }
            if (_vertices.Count == 0) elevation = Ocs.FromWorld(normal, Ocs.ToWorld(_normal, 0, 0, _elevation).TransformBy(transform)).Z;
            _normal = normal;
            _elevation = elevation;
        }

        // "vertices": [x, y] or [x, y, bulge], or {"point": [x, y], "bulge": b, "startWidth": w0, "endWidth": w1}.
        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_closed) o["closed"] = true;
            if (_elevation != 0) o["elevation"] = _elevation;
            if (!Ocs.IsWorldZ(_normal)) o["normal"] = DrawingJson.WriteVector(_normal);
            if (_thickness != 0) o["thickness"] = _thickness;
            var vertices = new JArray();
            foreach (var v in _vertices)
            {
                if (v.StartWidth != 0 || v.EndWidth != 0)
                    vertices.Add(new JObject { ["point"] = DrawingJson.WritePoint(v.Point), ["bulge"] = v.Bulge, ["startWidth"] = v.StartWidth, ["endWidth"] = v.EndWidth });
                else if (v.Bulge != 0) vertices.Add(new JArray(v.Point.X, v.Point.Y, v.Bulge));
                else vertices.Add(new JArray(v.Point.X, v.Point.Y));
            }
            o["vertices"] = vertices;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _closed = (bool?)o["closed"] ?? false;
            _elevation = (double?)o["elevation"] ?? 0;
            _normal = DrawingJson.ReadVector(o["normal"], Vector3d.ZAxis).GetNormal();
            _thickness = (double?)o["thickness"] ?? 0;
            _vertices = new List<Vertex>();
            foreach (var token in o["vertices"] as JArray ?? new JArray())
            {
                if (token is JObject vo)
                {
                    _vertices.Add(new Vertex
                    {
                        Point = DrawingJson.ReadPoint2d(vo["point"]), Bulge = (double?)vo["bulge"] ?? 0,
                        StartWidth = (double?)vo["startWidth"] ?? 0, EndWidth = (double?)vo["endWidth"] ?? 0,
                    });
                }
                else
                {
                    var a = (JArray)token;
                    _vertices.Add(new Vertex { Point = new Point2d((double)a[0], (double)a[1]), Bulge = a.Count > 2 ? (double)a[2] : 0 });
                }
            }
        }
    }
}
