// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ViewTableRecord : AbstractViewTableRecord
    {
    }
}
