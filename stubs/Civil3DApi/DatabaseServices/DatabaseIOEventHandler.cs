// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.DatabaseIOEventHandler), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);
}
