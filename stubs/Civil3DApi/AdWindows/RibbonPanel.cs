// Stand-in for Autodesk.Windows.RibbonPanel, written for this project.
namespace Autodesk.Windows
{
    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }
}
