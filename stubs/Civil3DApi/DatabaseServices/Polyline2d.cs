// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Polyline2d), written for this project.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A 2D polyline in the world XY plane made of vertex objects with bulges; segment i runs from parameter
    // i to i + 1. Enumerating it gives the ids of its vertices.
    public class Polyline2d : Curve, IEnumerable
    {
        private readonly VertexList<Vertex2d> _vertices;
        private bool _closed;
        private Poly2dType _polyType = Poly2dType.SimplePoly;
        private double _elevation;
        private Vector3d _normal = Vector3d.ZAxis;

        public Polyline2d() { _vertices = new VertexList<Vertex2d>(this); }

        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
            : this()
        {
            _polyType = type;
            _elevation = elevation;
            _closed = closed;
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = vertices[i];
                _vertices.Append(new Vertex2d
                {
                    Position = new Point3d(p.X, p.Y, elevation), StartWidth = startWidth, EndWidth = endWidth,
                    Bulge = bulges != null && i < bulges.Count ? bulges[i] : 0,
                });
            }
        }

        public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
        internal override bool IsClosedCurve => _closed;
        public double Elevation { get => _elevation; set { AssertWriteEnabled(); _elevation = value; } }
        /// <summary>
        /// The stub stores Normal, but GetPieces, TransformCore and the JSON ignore it, so the
        /// polyline always lies in world XY at its elevation, unlike AutoCAD, where the normal sets
        /// the polyline's plane.
        /// </summary>
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value; } }
        public double Length => GetPieces() == null ? 0 : GetDistanceAtParameter(EndParam);
        public override double StartParam => 0;
        public override double EndParam { get { int n = _vertices.Items.Count; return n == 0 ? 0 : _closed ? n : n - 1; } }

        public ObjectId AppendVertex(Vertex2d vertexToAppend) => _vertices.Append(vertexToAppend);

        public IEnumerator GetEnumerator() => _vertices.Ids.GetEnumerator();

        internal override List<CurvePiece> GetPieces()
        {
            var items = _vertices.Items;
            if (items.Count == 0) return null;
            var pieces = new List<CurvePiece>();
            Point3d At(int i) => new Point3d(items[i].Position.X, items[i].Position.Y, _elevation);
            if (items.Count == 1) { pieces.Add(CurvePiece.Line(At(0), At(0), 0, 0)); return pieces; }
            int segments = _closed ? items.Count : items.Count - 1;
            for (int i = 0; i < segments; i++)
                pieces.Add(CurvePiece.FromBulge(At(i), At((i + 1) % items.Count), items[i].Bulge, i, i + 1));
            return pieces;
        }

        internal override Curve CreateFromPieces(List<CurvePiece> pieces)
        {
            var pts = new Point3dCollection();
            var bulges = new DoubleCollection();
            foreach (var piece in pieces) { pts.Add(piece.A); bulges.Add(piece.Bulge); }
            pts.Add(pieces[pieces.Count - 1].B);
            bulges.Add(0);
            return new Polyline2d(_polyType, pts, _elevation, false, 0, 0, bulges);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var piece in Pieces())
            {
                Curve part = piece.IsArc ? Arc.FromPiece(piece.Normal.Z < 0 ? piece.Reversed(0, 1) : piece) : (Curve)new Line(piece.A, piece.B);
                part.SetPropertiesFrom(this);
                entitySet.Add(part);
            }
        }

        internal override void TransformCore(Matrix3d transform)
        {
            foreach (var v in _vertices.Items)
            {
                v.Position = v.Position.TransformBy(transform);
                if (Ocs.Determinant(transform) < 0) v.Bulge = -v.Bulge;
            }
            _elevation = new Point3d(0, 0, _elevation).TransformBy(transform).Z;
        }

        internal override void OnAddedToDatabase() => _vertices.OnOwnerAdded();

        // "vertices": [x, y] or [x, y, bulge], as for a lightweight polyline.
        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_closed) o["closed"] = true;
            if (_polyType != Poly2dType.SimplePoly) o["polyType"] = _polyType.ToString();
            if (_elevation != 0) o["elevation"] = _elevation;
            _vertices.Write(o, v => v.Bulge != 0 ? new JArray(v.Position.X, v.Position.Y, v.Bulge) : new JArray(v.Position.X, v.Position.Y));
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _closed = (bool?)o["closed"] ?? false;
            _polyType = o["polyType"] == null ? Poly2dType.SimplePoly : (Poly2dType)System.Enum.Parse(typeof(Poly2dType), (string)o["polyType"]);
            _elevation = (double?)o["elevation"] ?? 0;
            _vertices.Read(o, t =>
            {
                var a = (JArray)t;
                return new Vertex2d { Position = new Point3d((double)a[0], (double)a[1], _elevation), Bulge = a.Count > 2 ? (double)a[2] : 0, Layer = Layer };
            });
        }
    }
}
