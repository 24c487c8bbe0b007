// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TextStyleTableRecord : SymbolTableRecord
    {
    }
}
