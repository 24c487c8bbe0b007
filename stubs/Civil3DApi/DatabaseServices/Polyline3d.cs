// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Polyline3d), written for this project.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Straight segments through its vertex objects; segment i runs from parameter i to i + 1.
    // Enumerating it gives the ids of its vertices.
    public class Polyline3d : Curve, IEnumerable
    {
        private readonly VertexList<PolylineVertex3d> _vertices;
        private bool _closed;
        private Poly3dType _polyType = Poly3dType.SimplePoly;

        public Polyline3d() { _vertices = new VertexList<PolylineVertex3d>(this); }

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) : this()
        {
            _polyType = type;
            _closed = closed;
            foreach (Point3d p in vertices) _vertices.Append(new PolylineVertex3d(p));
        }

        public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
        internal override bool IsClosedCurve => _closed;
        public double Length => GetPieces() == null ? 0 : GetDistanceAtParameter(EndParam);
        public override double StartParam => 0;
        public override double EndParam { get { int n = _vertices.Items.Count; return n == 0 ? 0 : _closed ? n : n - 1; } }

        public ObjectId AppendVertex(PolylineVertex3d vertexToAppend) => _vertices.Append(vertexToAppend);

        public IEnumerator GetEnumerator() => _vertices.Ids.GetEnumerator();

        private List<Point3d> Points() => _vertices.Items.ConvertAll(v => v.Position);

        internal override List<CurvePiece> GetPieces()
        {
            var pts = Points();
            if (pts.Count == 0) return null;
            var pieces = new List<CurvePiece>();
            if (pts.Count == 1) { pieces.Add(CurvePiece.Line(pts[0], pts[0], 0, 0)); return pieces; }
            int segments = _closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < segments; i++) pieces.Add(CurvePiece.Line(pts[i], pts[(i + 1) % pts.Count], i, i + 1));
            return pieces;
        }

        internal override Curve CreateFromPieces(List<CurvePiece> pieces)
        {
            var pts = new Point3dCollection();
            foreach (var piece in pieces) pts.Add(piece.A);
            pts.Add(pieces[pieces.Count - 1].B);
            return new Polyline3d(_polyType, pts, false);
        }

        public override void ReverseCurve()
        {
            var items = _vertices.Items;
            var pts = Points();
            AssertWriteEnabled();
            for (int i = 0; i < items.Count; i++) items[i].Position = pts[pts.Count - 1 - i];
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var piece in Pieces())
            {
                var line = new Line(piece.A, piece.B);
                line.SetPropertiesFrom(this);
                entitySet.Add(line);
            }
        }

        internal override void TransformCore(Matrix3d transform)
        {
            foreach (var v in _vertices.Items) v.Position = v.Position.TransformBy(transform);
        }

        internal override void OnAddedToDatabase() => _vertices.OnOwnerAdded();

        // "vertices": [[x, y, z], ...]
        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_closed) o["closed"] = true;
            if (_polyType != Poly3dType.SimplePoly) o["polyType"] = _polyType.ToString();
            _vertices.Write(o, v => DrawingJson.WritePoint(v.Position));
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _closed = (bool?)o["closed"] ?? false;
            _polyType = o["polyType"] == null ? Poly3dType.SimplePoly : (Poly3dType)System.Enum.Parse(typeof(Poly3dType), (string)o["polyType"]);
            _vertices.Read(o, t => new PolylineVertex3d(DrawingJson.ReadPoint(t)) { Layer = Layer });
        }
    }
}
