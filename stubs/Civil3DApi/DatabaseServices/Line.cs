// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Line), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Its parameter is the distance from the start point.
    public class Line : Curve
    {
        private Point3d _start, _end;
        private Vector3d _normal = Vector3d.ZAxis;
        private double _thickness;

        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public override Point3d StartPoint { get => _start; set { AssertWriteEnabled(); _start = value; } }
        public override Point3d EndPoint { get => _end; set { AssertWriteEnabled(); _end = value; } }
        public double Length => _start.DistanceTo(_end);
        public double Angle => CurvePiece.Normalize(System.Math.Atan2(_end.Y - _start.Y, _end.X - _start.X));
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value; } }
        public double Thickness { get => _thickness; set { AssertWriteEnabled(); _thickness = value; } }
        public override double StartParam => 0;
        public override double EndParam => Length;

        internal override List<CurvePiece> GetPieces() => new List<CurvePiece> { CurvePiece.Line(_start, _end, 0, Length) };

        internal override Curve CreateFromPieces(List<CurvePiece> pieces) =>
            new Line(pieces[0].PointAt(0), pieces[pieces.Count - 1].PointAt(1));

        public override void Extend(double newParameter)
        {
            double length = Length;
            if (length <= 0) throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry);
            var dir = (_end - _start) / length;
            AssertWriteEnabled();
            if (newParameter < 0) _start = _start + dir * newParameter;
            else if (newParameter > length) _end = _start + dir * newParameter;
        }

        public override void Extend(bool extendStart, Point3d toPoint)
        {
            AssertWriteEnabled();
            if (extendStart) _start = toPoint; else _end = toPoint;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            var s = _start; _start = _end; _end = s;
        }

        internal override void TransformCore(Matrix3d transform)
        {
            _start = _start.TransformBy(transform);
            _end = _end.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["start"] = DrawingJson.WritePoint(_start);
            o["end"] = DrawingJson.WritePoint(_end);
            if (!Ocs.IsWorldZ(_normal)) o["normal"] = DrawingJson.WriteVector(_normal);
            if (_thickness != 0) o["thickness"] = _thickness;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _start = DrawingJson.ReadPoint(o["start"]);
            _end = DrawingJson.ReadPoint(o["end"]);
            _normal = DrawingJson.ReadVector(o["normal"], Vector3d.ZAxis);
            _thickness = (double?)o["thickness"] ?? 0;
        }
    }
}
