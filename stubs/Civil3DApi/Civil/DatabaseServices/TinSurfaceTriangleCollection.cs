// Stand-in for Autodesk.Civil.DatabaseServices.TinSurfaceTriangleCollection (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    public sealed class TinSurfaceTriangleCollection
    {
        internal TinSurfaceTriangleCollection(int count) { Count = count; }

        public int Count { get; }
    }
}
