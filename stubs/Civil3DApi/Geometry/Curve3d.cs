// Stand-in for Autodesk.AutoCAD.Geometry.Curve3d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    // Bounded curves only: each one is a map from its interval to points.
    public abstract class Curve3d : Entity3d
    {
        public abstract Interval GetInterval();
        public abstract Point3d EvaluatePoint(double parameter);
        // Parameter of the point of this curve nearest to point.
        internal abstract double ClosestParameter(Point3d point);
        public abstract double GetLength(double fromParameter, double toParameter);

        public Point3d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public Point3d EndPoint => EvaluatePoint(GetInterval().UpperBound);

        public PointOnCurve3d GetClosestPointTo(Point3d point) => new PointOnCurve3d(this, ClosestParameter(point));
        public double GetDistanceTo(Point3d point) => EvaluatePoint(ClosestParameter(point)).DistanceTo(point);
    }
}
