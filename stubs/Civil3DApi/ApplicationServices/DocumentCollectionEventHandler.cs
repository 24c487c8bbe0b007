// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventHandler, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
}
