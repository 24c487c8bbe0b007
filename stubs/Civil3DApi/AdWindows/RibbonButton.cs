// Stand-in for Autodesk.Windows.RibbonButton, written for this project: it holds what the plug-in puts in it.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public class RibbonButton : RibbonItem
    {
        // WPF values are kept as objects, so the class loads where WPF's assemblies do not (Mono).
        private object _orientation;
        private object _image;
        private object _largeImage;

        public Orientation Orientation
        {
            get => _orientation is Orientation orientation ? orientation : default(Orientation);
            set => _orientation = value;
        }

        public ImageSource Image
        {
            get => (ImageSource)_image;
            set => _image = value;
        }

        public ImageSource LargeImage
        {
            get => (ImageSource)_largeImage;
            set => _largeImage = value;
        }

        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }
}
