// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ViewportTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ViewportTableRecord : AbstractViewTableRecord
    {
    }
}
