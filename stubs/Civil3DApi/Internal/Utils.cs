// Stand-in for the host's API (Autodesk.AutoCAD.Internal.Utils), written for this project.
// The plug-in names this namespace in a using directive and calls nothing in it; this type makes it exist.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
    }
}
