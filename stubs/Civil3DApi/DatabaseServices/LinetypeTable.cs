// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.LinetypeTable), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class LinetypeTable : SymbolTable
    {
    }
}
