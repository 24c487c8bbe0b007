// Stand-in for Autodesk.AutoCAD.Ribbon.RibbonPaletteSet, written for this project.
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonPaletteSet
    {
        public RibbonPaletteSet(RibbonControl ribbonControl)
        {
            RibbonControl = ribbonControl;
        }

        public RibbonControl RibbonControl { get; }
        public bool IsDisposed { get; set; }
    }
}
