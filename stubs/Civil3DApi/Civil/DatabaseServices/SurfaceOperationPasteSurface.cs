// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperationPasteSurface (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // The pasted surface's vertices as they were when it was pasted.
    public sealed class SurfaceOperationPasteSurface : SurfaceOperation
    {
        private readonly List<Point3d> _points;

        internal SurfaceOperationPasteSurface(string surfaceName, List<Point3d> points)
        {
            SurfaceName = surfaceName ?? string.Empty;
            _points = points;
        }

        public string SurfaceName { get; }

        internal override string Kind => "pasteSurface";
        internal override IEnumerable<Point3d> DataPoints => _points;

        internal override void Write(JObject o)
        {
            o["name"] = SurfaceName;
            o["points"] = WritePoints(_points);
        }
    }
}
