// Stand-in for Autodesk.AutoCAD.Windows.PaletteSetStyles, written for this project.
using System;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 2,
        ShowCloseButton = 8,
        Snappable = 32
    }
}
