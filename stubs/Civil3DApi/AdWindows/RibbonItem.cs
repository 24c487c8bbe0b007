// Stand-in for Autodesk.Windows.RibbonItem, written for this project.
namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public bool IsVisible { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }
}
