// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.LayerTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class LayerTable : SymbolTable
    {
    }
}
