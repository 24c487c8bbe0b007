// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentLockMode, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode
    {
        NotLocked = 0,
        AutoWrite = 1,
        Read = 0x20,
        ProtectedAutoWrite = 0x14,
        ExclusiveWrite = 0x40,
        Write = 4
    }
}
