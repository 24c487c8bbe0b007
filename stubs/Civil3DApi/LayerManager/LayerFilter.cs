// Stand-in for the host's API (Autodesk.AutoCAD.LayerManager.LayerFilter), written for this project.
// The plug-in names this namespace in a using directive and calls nothing in it; this type makes it exist.
namespace Autodesk.AutoCAD.LayerManager
{
    public class LayerFilter
    {
    }
}
