// Stand-in for Autodesk.Civil.DatabaseServices.TinSurfaceVertex (the host's API), written for this project.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location) { Location = location; }

        public Point3d Location { get; }
    }
}
