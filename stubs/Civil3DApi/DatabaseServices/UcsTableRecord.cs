// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.UcsTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class UcsTableRecord : SymbolTableRecord
    {
    }
}
