// Stand-in for Autodesk.Civil.SurfaceBoundaryType (the host's API), written for this project.
namespace Autodesk.Civil
{
    public enum SurfaceBoundaryType
    {
        Outer = 0,
        Hide = 1,
        Show = 2,
        DataClip = 3,
    }
}
