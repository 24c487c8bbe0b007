// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DimStyleTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class DimStyleTable : SymbolTable
    {
    }
}
