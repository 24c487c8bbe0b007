// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RegAppTableRecord : SymbolTableRecord
    {
    }
}
