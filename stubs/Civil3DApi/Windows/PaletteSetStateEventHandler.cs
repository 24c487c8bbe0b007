// Stand-in for Autodesk.AutoCAD.Windows.PaletteSetStateEventHandler, written for this project.
namespace Autodesk.AutoCAD.Windows
{
    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);
}
