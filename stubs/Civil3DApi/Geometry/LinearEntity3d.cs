// Stand-in for Autodesk.AutoCAD.Geometry.LinearEntity3d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // Points are Origin + t * Span for t in the interval.
    public abstract class LinearEntity3d : Curve3d
    {
        internal Point3d Origin { get; set; }
        internal Vector3d Span { get; set; }

        public Vector3d Direction => Span.GetNormal();

        public override Point3d EvaluatePoint(double parameter) => Origin + Span * parameter;

        public override double GetLength(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * Span.Length;

        internal override double ClosestParameter(Point3d point)
        {
            double l2 = Span.LengthSqrd;
            double t = l2 == 0 ? 0 : (point - Origin).DotProduct(Span) / l2;
            Interval range = GetInterval();
            return Math.Max(range.LowerBound, Math.Min(range.UpperBound, t));
        }
    }
}
