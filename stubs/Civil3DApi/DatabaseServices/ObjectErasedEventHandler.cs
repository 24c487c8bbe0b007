// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventHandler), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
}
