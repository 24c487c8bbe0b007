// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.XrefStatus), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum XrefStatus
    {
        NotAnXref = 0,
        Resolved = 1,
        Unloaded = 2,
        Unreferenced = 3,
        FileNotFound = 4,
        Unresolved = 5,
    }
}
