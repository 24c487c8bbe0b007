// Stand-in for Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventHandler, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
}
