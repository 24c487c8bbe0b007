/*
 * Holds two constant action strings, each value identical to its constant name.
 */
namespace LORDETEC.Civil3D.Common.Dtos;

public static class PropertyLineRemediationActions
{
    public const string CreateFeatureLineFromSurface = "CreateFeatureLineFromSurface";
    public const string AssignElevationFromSurface = "AssignElevationFromSurface";
}
