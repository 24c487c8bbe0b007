// Stand-in for Autodesk.Civil.DatabaseServices.Styles.SurfaceDisplayStyleType (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SurfaceDisplayStyleType
    {
        Points = 0,
        Triangles = 1,
        Border = 2,
        MajorContour = 3,
        MinorContour = 4,
        UserContours = 5,
        Gridded = 6,
        Directions = 7,
        Elevations = 8,
        Slopes = 9,
        SlopeArrows = 10,
        Watersheds = 11,
        Boundary = 12,
    }
}
