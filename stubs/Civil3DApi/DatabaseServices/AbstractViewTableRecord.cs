// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.AbstractViewTableRecord), written for this project.
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A view: its centre and size in the view's plane, the point looked at and the direction looked from.
    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        private Point2d _centerPoint;
        private double _height = 1, _width = 1, _viewTwist;
        private Point3d _target;
        private Vector3d _viewDirection = Vector3d.ZAxis;

        public Point2d CenterPoint { get => _centerPoint; set { AssertWriteEnabled(); _centerPoint = value; } }
        public double Height { get => _height; set { AssertWriteEnabled(); _height = value; } }
        public double Width { get => _width; set { AssertWriteEnabled(); _width = value; } }
        public Point3d Target { get => _target; set { AssertWriteEnabled(); _target = value; } }
        public Vector3d ViewDirection { get => _viewDirection; set { AssertWriteEnabled(); _viewDirection = value; } }
        public double ViewTwist { get => _viewTwist; set { AssertWriteEnabled(); _viewTwist = value; } }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["center"] = DrawingJson.WritePoint(_centerPoint);
            o["height"] = _height;
            o["width"] = _width;
            o["target"] = DrawingJson.WritePoint(_target);
            o["viewDirection"] = DrawingJson.WriteVector(_viewDirection);
            if (_viewTwist != 0) o["viewTwist"] = _viewTwist;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _centerPoint = o["center"] == null ? Point2d.Origin : DrawingJson.ReadPoint2d(o["center"]);
            _height = (double?)o["height"] ?? 1;
            _width = (double?)o["width"] ?? 1;
            _target = o["target"] == null ? Point3d.Origin : DrawingJson.ReadPoint(o["target"]);
            _viewDirection = DrawingJson.ReadVector(o["viewDirection"], Vector3d.ZAxis);
            _viewTwist = (double?)o["viewTwist"] ?? 0;
        }
    }
}
