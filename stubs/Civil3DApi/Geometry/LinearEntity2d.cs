// Stand-in for Autodesk.AutoCAD.Geometry.LinearEntity2d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // Points are Origin + t * Span for t in the interval.
    public abstract class LinearEntity2d : Curve2d
    {
        /// <summary>
        /// Origin and Span are internal to this stub, so code outside its assembly cannot read or
        /// set them; there the line is reached only through EvaluatePoint, Direction and the other
        /// public members.
        /// </summary>
        internal Point2d Origin { get; set; }
        internal Vector2d Span { get; set; }

        public Vector2d Direction => Span.GetNormal();

        public override Point2d EvaluatePoint(double parameter) => Origin + Span * parameter;

        public override double GetLength(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * Span.Length;

        /// <summary>
        /// Internal to this stub, so it cannot be called from outside its assembly.
        /// </summary>
        internal override double ClosestParameter(Point2d point)
        {
            double l2 = Span.LengthSqrd;
            double t = l2 == 0 ? 0 : (point - Origin).DotProduct(Span) / l2;
            Interval range = GetInterval();
            return Math.Max(range.LowerBound, Math.Min(range.UpperBound, t));
        }

        public bool IsColinearTo(LinearEntity2d other) => IsColinearTo(other, Tolerance.Global);
        public bool IsColinearTo(LinearEntity2d other, Tolerance tolerance)
        {
            if (!Span.IsParallelTo(other.Span, tolerance)) return false;
            Vector2d d = Direction, w = other.Origin - Origin;
            return Math.Abs(d.X * w.Y - d.Y * w.X) <= tolerance.EqualPoint;
        }

        // The shared part of two colinear linear entities, oriented like this one; null when they don't overlap.
        public LinearEntity2d Overlap(LinearEntity2d other) => Overlap(other, Tolerance.Global);
        public LinearEntity2d Overlap(LinearEntity2d other, Tolerance tolerance)
        {
            if (!IsColinearTo(other, tolerance)) return null;
            double l2 = Span.LengthSqrd;
            if (l2 == 0) return null;
            Interval mine = GetInterval(), theirs = other.GetInterval();
            double a = (other.EvaluatePoint(theirs.LowerBound) - Origin).DotProduct(Span) / l2;
            double b = (other.EvaluatePoint(theirs.UpperBound) - Origin).DotProduct(Span) / l2;
            double lo = Math.Max(mine.LowerBound, Math.Min(a, b));
            double hi = Math.Min(mine.UpperBound, Math.Max(a, b));
            if ((hi - lo) * Math.Sqrt(l2) <= tolerance.EqualPoint) return null;
            return new LineSegment2d(EvaluatePoint(lo), EvaluatePoint(hi));
        }
    }
}
