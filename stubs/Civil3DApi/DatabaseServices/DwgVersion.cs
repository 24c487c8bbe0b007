// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DwgVersion), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1015 = 23,
        AC1018 = 25,
        AC1021 = 27,
        AC1024 = 29,
        AC1027 = 31,
        AC1032 = 33,
        Current = 33,
        Newest = 33,
        MC0To0 = 0,
    }
}
