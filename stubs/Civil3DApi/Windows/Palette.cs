// Stand-in for Autodesk.AutoCAD.Windows.Palette, written for this project.
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class Palette
    {
        public Palette(string name, Control control)
        {
            Name = name;
            Control = control;
        }

        public string Name { get; set; }
        public Control Control { get; }
    }
}
