// Stand-in for the namespace Autodesk.Layout, written for this project: the plug-in imports it and calls nothing in it.
namespace Autodesk.Layout
{
    internal static class LayoutNamespace
    {
    }
}
