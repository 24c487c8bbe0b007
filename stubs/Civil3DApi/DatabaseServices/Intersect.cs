// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Intersect), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect
    {
        OnBothOperands = 0,
        ExtendThis = 1,
        ExtendArgument = 2,
        ExtendBoth = 3,
    }
}
