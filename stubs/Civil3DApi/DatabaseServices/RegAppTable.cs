// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.RegAppTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class RegAppTable : SymbolTable
    {
    }
}
