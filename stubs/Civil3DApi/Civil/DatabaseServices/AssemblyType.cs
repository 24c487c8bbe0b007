// Stand-in for Autodesk.Civil.DatabaseServices.AssemblyType (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    public enum AssemblyType
    {
        UndividedCrownedRoad = 1,
        UndividedPlanarRoad = 2,
        DividedCrownedRoad = 3,
        DividedPlanarRoad = 4,
        Other = 5,
        Railway = 6,
    }
}
