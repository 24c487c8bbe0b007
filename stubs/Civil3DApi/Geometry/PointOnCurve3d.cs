// Stand-in for Autodesk.AutoCAD.Geometry.PointOnCurve3d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    public class PointOnCurve3d : Entity3d
    {
        public PointOnCurve3d(Curve3d curve, double parameter)
        {
            Curve = curve;
            Parameter = parameter;
        }

        public Curve3d Curve { get; }
        public double Parameter { get; }
        public Point3d Point => Curve.EvaluatePoint(Parameter);
    }
}
