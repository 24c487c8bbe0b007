// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Poly3dType), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType
    {
        SimplePoly = 0,
        QuadSplinePoly = 1,
        CubicSplinePoly = 2,
    }
}
