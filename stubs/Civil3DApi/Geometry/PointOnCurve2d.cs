// Stand-in for Autodesk.AutoCAD.Geometry.PointOnCurve2d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    public class PointOnCurve2d : Entity2d
    {
        public PointOnCurve2d(Curve2d curve, double parameter)
        {
            Curve = curve;
            Parameter = parameter;
        }

        public Curve2d Curve { get; }
        public double Parameter { get; }
        public Point2d Point => Curve.EvaluatePoint(Parameter);
    }
}
