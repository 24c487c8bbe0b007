// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DataTable), written for this project.
// The plug-in names it only in a using alias and calls none of its members.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DataTable : DBObject
    {
    }
}
