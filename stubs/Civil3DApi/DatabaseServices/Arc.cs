// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Arc), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Counter-clockwise about its normal from StartAngle to EndAngle (angles from the OCS x axis);
    // its parameter is the angle.
    public class Arc : Curve
    {
        private Point3d _center;
        private Vector3d _normal = Vector3d.ZAxis;
        private double _radius, _startAngle, _endAngle;
        private double _thickness;

        public Arc() { }

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
            : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            _center = center;
            _normal = normal.GetNormal();
            _radius = radius;
            _startAngle = CurvePiece.Normalize(startAngle);
            _endAngle = CurvePiece.Normalize(endAngle);
        }

        public Point3d Center { get => _center; set { AssertWriteEnabled(); _center = value; } }
        public double Radius { get => _radius; set { AssertWriteEnabled(); _radius = value; } }
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }
        public double StartAngle { get => _startAngle; set { AssertWriteEnabled(); _startAngle = CurvePiece.Normalize(value); } }
        public double EndAngle { get => _endAngle; set { AssertWriteEnabled(); _endAngle = CurvePiece.Normalize(value); } }
        public double Thickness { get => _thickness; set { AssertWriteEnabled(); _thickness = value; } }
        public double TotalAngle { get { double s = CurvePiece.Normalize(_endAngle - _startAngle); return s == 0 ? 2 * Math.PI : s; } }
        public double Length => _radius * TotalAngle;
        public override double StartParam => _startAngle;
        public override double EndParam => _startAngle + TotalAngle;

        internal override List<CurvePiece> GetPieces() => new List<CurvePiece>
        {
            CurvePiece.Arc(_center, _radius, _normal, Ocs.XAxis(_normal), _startAngle, TotalAngle, StartParam, EndParam),
        };

        internal static Arc FromPiece(CurvePiece piece)
        {
            var n = piece.Normal;
            return new Arc(piece.Center, n, piece.Radius, Ocs.AngleOf(n, piece.Center, piece.PointAt(0)), Ocs.AngleOf(n, piece.Center, piece.PointAt(1)));
        }

        internal override Curve CreateFromPieces(List<CurvePiece> pieces)
        {
            var first = pieces[0];
            var merged = CurvePiece.Arc(first.Center, first.Radius, first.Normal, first.AxisX, first.StartAngle,
                System.Linq.Enumerable.Sum(pieces, p => p.Sweep), 0, 1);
            return FromPiece(merged);
        }

        public override void Extend(double newParameter)
        {
            AssertWriteEnabled();
            if (newParameter < StartParam) _startAngle = CurvePiece.Normalize(newParameter);
            else if (newParameter > EndParam) _endAngle = CurvePiece.Normalize(newParameter);
        }

        public override void Extend(bool extendStart, Point3d toPoint)
        {
            AssertWriteEnabled();
            double angle = Ocs.AngleOf(_normal, _center, toPoint);
            if (extendStart) _startAngle = angle; else _endAngle = angle;
        }

        public override void ReverseCurve()
        {
            var start = StartPoint;
            var end = EndPoint;
            AssertWriteEnabled();
            _normal = -_normal;
            _startAngle = Ocs.AngleOf(_normal, _center, end);
            _endAngle = Ocs.AngleOf(_normal, _center, start);
        }

        internal override void TransformCore(Matrix3d transform)
        {
            var moved = GetPieces()[0].Transformed(transform);
            var arc = FromPiece(moved);
            _center = arc._center; _normal = arc._normal; _radius = arc._radius;
            _startAngle = arc._startAngle; _endAngle = arc._endAngle;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["center"] = DrawingJson.WritePoint(_center);
            o["radius"] = _radius;
            o["startAngle"] = _startAngle;
            o["endAngle"] = _endAngle;
            if (!Ocs.IsWorldZ(_normal)) o["normal"] = DrawingJson.WriteVector(_normal);
            if (_thickness != 0) o["thickness"] = _thickness;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _center = DrawingJson.ReadPoint(o["center"]);
            _radius = (double)o["radius"];
            _startAngle = CurvePiece.Normalize((double)o["startAngle"]);
            _endAngle = CurvePiece.Normalize((double)o["endAngle"]);
            _normal = DrawingJson.ReadVector(o["normal"], Vector3d.ZAxis).GetNormal();
            _thickness = (double?)o["thickness"] ?? 0;
        }
    }
}
