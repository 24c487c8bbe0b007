// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceElevationLabel (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // A spot elevation label on a surface.
    public class SurfaceElevationLabel : SurfaceLabel
    {
        public SurfaceElevationLabel() { }

        public static ObjectId Create(ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
            => Create(new SurfaceElevationLabel(), surfaceId, location, styleId, markerStyleId);
    }
}
