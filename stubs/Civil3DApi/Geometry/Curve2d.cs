// Stand-in for Autodesk.AutoCAD.Geometry.Curve2d (the host's API), written for this project.
namespace Autodesk.AutoCAD.Geometry
{
    // Bounded curves only: each one is a map from its interval to points.
    public abstract class Curve2d : Entity2d
    {
        public abstract Interval GetInterval();
        public abstract Point2d EvaluatePoint(double parameter);
        // Parameter of the point of this curve nearest to point.
        internal abstract double ClosestParameter(Point2d point);
        public abstract double GetLength(double fromParameter, double toParameter);

        public Point2d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public Point2d EndPoint => EvaluatePoint(GetInterval().UpperBound);

        public PointOnCurve2d GetClosestPointTo(Point2d point) => new PointOnCurve2d(this, ClosestParameter(point));
        public double GetDistanceTo(Point2d point) => EvaluatePoint(ClosestParameter(point)).GetDistanceTo(point);
    }
}
