// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectEventHandler), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
}
