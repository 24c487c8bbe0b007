// Stand-in for Autodesk.Civil.ApplicationServices.CivilApplication (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        // The Civil side of the drawing that commands work on.
        public static CivilDocument ActiveDocument =>
            HostApplicationServices.WorkingDatabase == null ? null : CivilDocument.GetCivilDocument(HostApplicationServices.WorkingDatabase);
    }
}
