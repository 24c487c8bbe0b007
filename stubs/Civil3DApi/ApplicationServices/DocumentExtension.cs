// Stand-in for Autodesk.AutoCAD.ApplicationServices.DocumentExtension, written for this project: the plug-in names it and calls nothing in it.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class DocumentExtension
    {
    }
}
