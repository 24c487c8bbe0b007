// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceSlopeLabel (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // A slope label on a surface: it sits at a plan point of a triangle and shows its grade.
    public class SurfaceSlopeLabel : SurfaceLabel
    {
        public SurfaceSlopeLabel() { }

        public static ObjectId Create(ObjectId surfaceId, Point2d location, ObjectId styleId, ObjectId markerStyleId)
            => Create(new SurfaceSlopeLabel(), surfaceId, location, styleId, markerStyleId);
    }
}
