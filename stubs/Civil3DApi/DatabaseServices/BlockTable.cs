// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.BlockTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class BlockTable : SymbolTable
    {
    }
}
