// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.OpenMode), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }
}
