// Stand-in for Autodesk.AutoCAD.Windows.StateEventIndex, written for this project.
namespace Autodesk.AutoCAD.Windows
{
    public enum StateEventIndex
    {
        Show = 0,
        Hide = 1
    }
}
