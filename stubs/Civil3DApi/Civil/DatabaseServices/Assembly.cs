// Stand-in for Autodesk.Civil.DatabaseServices.Assembly (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // An assembly keeps its name, type and insertion point. Its subassemblies' cross-section work needs a whole
    // Civil 3D; none are kept here.
    public class Assembly : Entity
    {
        private Point3d _location;
        private AssemblyType _type = AssemblyType.Other;

        public Assembly() { }

        internal Assembly(AssemblyType type, Point3d location)
        {
            _type = type;
            _location = location;
        }

        internal override Extents3d? ComputeExtents() => new Extents3d(_location, _location);

        internal override void TransformCore(Matrix3d transform) => _location = _location.TransformBy(transform);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["location"] = DrawingJson.WritePoint(_location);
            o["assemblyType"] = _type.ToString();
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _location = DrawingJson.ReadPoint(o["location"]);
            _type = System.Enum.TryParse((string)o["assemblyType"], out AssemblyType type) ? type : AssemblyType.Other;
        }
    }
}
