// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DuplicateRecordCloning), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DuplicateRecordCloning
    {
        NotApplicable = 0,
        Ignore = 1,
        Replace = 2,
        XrefMangleName = 3,
        MangleName = 4,
        Merge = 5,
    }
}
