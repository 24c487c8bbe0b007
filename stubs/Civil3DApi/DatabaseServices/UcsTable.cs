// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.UcsTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class UcsTable : SymbolTable
    {
    }
}
