// Stand-in for Autodesk.AutoCAD.ApplicationServices.ExecuteInApplicationContextCallback, written for this project.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void ExecuteInApplicationContextCallback(object userData);
}
