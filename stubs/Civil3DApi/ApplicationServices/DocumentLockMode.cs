// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentLockMode, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode
    {
        Write = 4,
        Read = 32
    }
}
