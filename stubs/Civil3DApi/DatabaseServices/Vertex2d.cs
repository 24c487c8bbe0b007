// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Vertex2d), written for this project.
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Vertex2d : Entity
    {
        private Point3d _position;
        private double _bulge, _startWidth, _endWidth;

        public Vertex2d() { }

        public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }
        public double Bulge { get => _bulge; set { AssertWriteEnabled(); _bulge = value; } }
        public double StartWidth { get => _startWidth; set { AssertWriteEnabled(); _startWidth = value; } }
        public double EndWidth { get => _endWidth; set { AssertWriteEnabled(); _endWidth = value; } }

        internal override bool SavedByOwner => true;
        internal override Extents3d? ComputeExtents() => new Extents3d(_position, _position);

        internal override void TransformCore(Matrix3d transform)
        {
            _position = _position.TransformBy(transform);
            if (Ocs.Determinant(transform) < 0) _bulge = -_bulge;
        }

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["position"] = DrawingJson.WritePoint(_position);
            if (_bulge != 0) o["bulge"] = _bulge;
            if (_startWidth != 0) o["startWidth"] = _startWidth;
            if (_endWidth != 0) o["endWidth"] = _endWidth;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _position = DrawingJson.ReadPoint(o["position"]);
            _bulge = (double?)o["bulge"] ?? 0;
            _startWidth = (double?)o["startWidth"] ?? 0;
            _endWidth = (double?)o["endWidth"] ?? 0;
        }
    }
}
