// Stand-in for Autodesk.Windows.RibbonItemSize, written for this project.
namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Standard,
        Large
    }
}
