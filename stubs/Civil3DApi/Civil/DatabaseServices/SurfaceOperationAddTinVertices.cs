// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperationAddTinVertices (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class SurfaceOperationAddTinVertices : SurfaceOperation
    {
        private readonly List<Point3d> _points;

        internal SurfaceOperationAddTinVertices(List<Point3d> points) { _points = points; }

        internal override string Kind => "addPoints";
        internal override IEnumerable<Point3d> DataPoints => _points;

        internal override void Write(JObject o) => o["points"] = WritePoints(_points);
    }
}
