/*
 * Decides whether an elevation value counts as set and chooses between a stored elevation and a Z
 * coordinate.
 */
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers;

internal static class ElevationResolutionPolicy
{
    internal const double ElevationTolerance = 0.001;

    internal static bool HasResolvedElevation(double elevation)
    {
        return !double.IsNaN(elevation)
            && !double.IsInfinity(elevation)
            && Math.Abs(elevation) > ElevationTolerance;
    }

    /// <summary>
    /// The elevation wins over z. With elevation 0.0005 (within tolerance) and z 12.4, the result
    /// is 12.4; if both fail, resolved is 0.0 and the method returns false.
    /// </summary>
    internal static bool TryResolveElevation(double elevation, double z, out double resolved)
    {
        if (HasResolvedElevation(elevation))
        {
            resolved = elevation;
            return true;
        }

        if (HasResolvedElevation(z))
        {
            resolved = z;
            return true;
        }

        resolved = 0.0;
        return false;
    }
}
