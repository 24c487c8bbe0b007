// Stand-in for Autodesk.Windows.RibbonButton, written for this project: it holds what the plug-in puts in it.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}
