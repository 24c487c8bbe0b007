// Stand-in for Autodesk.Windows.RibbonRowPanel, written for this project.
namespace Autodesk.Windows
{
    public class RibbonRowPanel : RibbonItem
    {
        public bool IsTopJustified { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
