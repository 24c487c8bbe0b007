// Stand-in for Autodesk.Civil.SurfaceExtractionSettingsType (the host's API), written for this project.
namespace Autodesk.Civil
{
    public enum SurfaceExtractionSettingsType
    {
        Plan = 0,
        Model = 1,
    }
}
