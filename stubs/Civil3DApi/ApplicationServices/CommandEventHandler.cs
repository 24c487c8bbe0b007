// Stand-in for Autodesk.AutoCAD.ApplicationServices.CommandEventHandler, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
}
