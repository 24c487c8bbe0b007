// Stand-in for Autodesk.Windows.RibbonPanelSource, written for this project.
namespace Autodesk.Windows
{
    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
