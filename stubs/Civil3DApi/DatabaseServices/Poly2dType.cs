// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Poly2dType), written for this project.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly2dType
    {
        SimplePoly = 0,
        FitCurvePoly = 1,
        QuadSplinePoly = 2,
        CubicSplinePoly = 3,
    }
}
