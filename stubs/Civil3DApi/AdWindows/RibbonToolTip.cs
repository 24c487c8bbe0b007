// Stand-in for Autodesk.Windows.RibbonToolTip, written for this project.
namespace Autodesk.Windows
{
    public class RibbonToolTip
    {
        public string Command { get; set; }
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
    }
}
