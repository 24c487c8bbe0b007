/*
 * Three immutable flags that LabelOrchestrator uses to choose label calls and that StyleResolver
 * uses to decide which missing styles matter.
 */
namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class LabelSettings
    {
        public bool SurfaceElevationPoints { get; }
        public bool DrainageLabels { get; }
        public bool SurfaceSlopeLabels { get; }

        public LabelSettings(bool surfaceElevationPoints, bool drainageLabels, bool surfaceSlopeLabels)
        {
            SurfaceElevationPoints = surfaceElevationPoints;
            DrainageLabels = drainageLabels;
            SurfaceSlopeLabels = surfaceSlopeLabels;
        }
    }
}
