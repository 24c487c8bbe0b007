// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DimStyleTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DimStyleTableRecord : SymbolTableRecord
    {
    }
}
