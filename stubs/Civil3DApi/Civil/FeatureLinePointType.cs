// Stand-in for Autodesk.Civil.FeatureLinePointType (the host's API), written for this project.
namespace Autodesk.Civil
{
    public enum FeatureLinePointType
    {
        PIPoint = 1,
        ElevationPoint = 2,
        AllPoints = 3,
    }
}
