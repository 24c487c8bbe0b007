// Stand-in for Autodesk.Civil.DatabaseServices.CogoPoint (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public class CogoPoint : Entity
    {
        private Point3d _location;
        private uint _number;
        private string _rawDescription = string.Empty;

        public CogoPoint() { }

        public Point3d Location
        {
            get => _location;
            set { AssertWriteEnabled(); _location = value; }
        }

        /// <summary>
        /// Internal in this stub, unlike Civil 3D, where PointNumber is public and settable.
        /// </summary>
        internal uint PointNumber
        {
            get => _number;
            set { AssertWriteEnabled(); _number = value; }
        }

        public string RawDescription
        {
            get => _rawDescription;
            set { AssertWriteEnabled(); _rawDescription = value ?? string.Empty; }
        }

        internal override Extents3d? ComputeExtents() => new Extents3d(_location, _location);

        internal override void TransformCore(Matrix3d transform) => _location = _location.TransformBy(transform);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["location"] = DrawingJson.WritePoint(_location);
            o["number"] = _number;
            if (_rawDescription.Length > 0) o["rawDescription"] = _rawDescription;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _location = DrawingJson.ReadPoint(o["location"]);
            _number = (uint?)o["number"] ?? 0;
            _rawDescription = (string)o["rawDescription"] ?? string.Empty;
        }
    }
}
