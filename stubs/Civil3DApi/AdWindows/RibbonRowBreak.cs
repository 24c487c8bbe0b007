// Stand-in for Autodesk.Windows.RibbonRowBreak, written for this project.
namespace Autodesk.Windows
{
    public class RibbonRowBreak : RibbonItem
    {
    }
}
