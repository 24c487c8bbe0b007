// Stand-in for Autodesk.Civil.ApplicationServices.CivilApplication (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        // The Civil side of the active drawing (the working database where no document is open).
        public static CivilDocument ActiveDocument =>
            CivilDocument.GetCivilDocument(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
                ?? HostApplicationServices.WorkingDatabase);
    }
}
