// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ViewTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class ViewTable : SymbolTable
    {
    }
}
