// Stand-in for Autodesk.AutoCAD.Windows.PaletteSetStyles, written for this project.
using System;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        NameEditable = 1,
        ShowPropertiesMenu = 2,
        ShowAutoHideButton = 4,
        ShowCloseButton = 8,
        Snappable = 32,
        ShowTabForSingle = 64,
        UsePaletteNameAsTitleForSingle = 128,
        SingleRowDock = 512,
        NoTitleBar = 32768
    }
}
