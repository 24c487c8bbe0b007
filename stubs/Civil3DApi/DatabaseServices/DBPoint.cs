// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DBPoint), written for this project.
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBPoint : Entity
    {
        private Point3d _position;

        public DBPoint() { }

        public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }

        internal override Extents3d? ComputeExtents() => new Extents3d(_position, _position);
        internal override void TransformCore(Matrix3d transform) => _position = _position.TransformBy(transform);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["position"] = DrawingJson.WritePoint(_position);
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _position = DrawingJson.ReadPoint(o["position"]);
        }
    }
}
