// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.FileOpenMode), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode
    {
        OpenTryForReadShare = 1,
        OpenForReadAndWriteNoShare = 2,
        OpenForReadAndReadShare = 3,
        OpenForReadAndAllShare = 4,
    }
}
