// Stand-in for the host's API (Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode), written for this project.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode
    {
        DirectShortTerm = 0,
        Highlight = 1,
        DirectTopmost = 2,
        Main = 3,
        Contrast = 4,
    }
}
