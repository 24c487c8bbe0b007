// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Circle), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Its parameter is the angle from the OCS x axis, 0 to 2 pi.
    public class Circle : Curve
    {
        private Point3d _center;
        private Vector3d _normal = Vector3d.ZAxis;
        private double _radius, _thickness;

        public Circle() { }

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            _center = center;
            _normal = normal.GetNormal();
            _radius = radius;
        }

        public Point3d Center { get => _center; set { AssertWriteEnabled(); _center = value; } }
        public double Radius { get => _radius; set { AssertWriteEnabled(); _radius = value; } }
        public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }
        public double Thickness { get => _thickness; set { AssertWriteEnabled(); _thickness = value; } }
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        internal override bool IsClosedCurve => true;
        public override double Area => Math.PI * _radius * _radius;

        internal override List<CurvePiece> GetPieces() => new List<CurvePiece>
        {
            CurvePiece.Arc(_center, _radius, _normal, Ocs.XAxis(_normal), 0, 2 * Math.PI, 0, 2 * Math.PI),
        };

        // A part of a circle is an arc.
        internal override Curve CreateFromPieces(List<CurvePiece> pieces) => new Arc().CreateFromPieces(pieces);

        internal override void TransformCore(Matrix3d transform)
        {
            _center = _center.TransformBy(transform);
            _radius *= Ocs.Scale(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["center"] = DrawingJson.WritePoint(_center);
            o["radius"] = _radius;
            if (!Ocs.IsWorldZ(_normal)) o["normal"] = DrawingJson.WriteVector(_normal);
            if (_thickness != 0) o["thickness"] = _thickness;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _center = DrawingJson.ReadPoint(o["center"]);
            _radius = (double)o["radius"];
            _normal = DrawingJson.ReadVector(o["normal"], Vector3d.ZAxis).GetNormal();
            _thickness = (double?)o["thickness"] ?? 0;
        }
    }
}
