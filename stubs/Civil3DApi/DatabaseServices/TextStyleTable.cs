// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.TextStyleTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class TextStyleTable : SymbolTable
    {
    }
}
