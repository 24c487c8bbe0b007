// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ViewportTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class ViewportTable : SymbolTable
    {
    }
}
