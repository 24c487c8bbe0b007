// Stand-in for Autodesk.Civil.DatabaseServices.CorridorSurfaceBoundary (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CorridorSurfaceBoundary
    {
        internal CorridorSurfaceBoundary(string name) { Name = name ?? string.Empty; }

        public string Name { get; }
    }
}
