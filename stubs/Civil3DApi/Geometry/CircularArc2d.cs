// Stand-in for Autodesk.AutoCAD.Geometry.CircularArc2d (the host's API), written for this project.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    // The parameter is the angle from ReferenceVector, measured clockwise when IsClockWise;
    // the arc runs from StartAngle to EndAngle (EndAngle > StartAngle).
    public class CircularArc2d : Curve2d
    {
        // bulgeFlag true: bulge is the arc's height over the chord; false: bulge is tan(sweep / 4).
        // A positive bulge turns left (counter-clockwise) from start to end, a negative one right.
        public CircularArc2d(Point2d startPoint, Point2d endPoint, double bulge, bool bulgeFlag)
        {
            double chord = startPoint.GetDistanceTo(endPoint);
            if (chord == 0 || bulge == 0) throw new ArgumentException("An arc needs two different points and a bulge.");
            double b = bulgeFlag ? 2 * bulge / chord : bulge;
            double sweep = 4 * Math.Atan(Math.Abs(b));
            Vector2d along = (endPoint - startPoint) / chord;
            Vector2d left = new Vector2d(-along.Y, along.X);
            Point2d mid = startPoint + (endPoint - startPoint) / 2;
            Center = mid + left * (chord / 2 * (1 - b * b) / (2 * b));
            Radius = chord / (2 * Math.Sin(sweep / 2));
            ReferenceVector = Vector2d.XAxis;
            IsClockWise = b < 0;
            StartAngle = AngleOf(startPoint);
            EndAngle = StartAngle + sweep;
        }

        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public Vector2d ReferenceVector { get; }
        public bool IsClockWise { get; }

        private Vector2d Perpendicular => IsClockWise ? new Vector2d(ReferenceVector.Y, -ReferenceVector.X) : new Vector2d(-ReferenceVector.Y, ReferenceVector.X);

        private static double Normalize(double angle)
        {
            double a = angle % (2 * Math.PI);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        // Angle of a point in this arc's own frame, 0..2π.
        private double AngleOf(Point2d point)
        {
            Vector2d v = point - Center;
            return Normalize(Math.Atan2(v.DotProduct(Perpendicular), v.DotProduct(ReferenceVector)));
        }

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, 0);

        public override Point2d EvaluatePoint(double parameter) =>
            Center + ReferenceVector * (Radius * Math.Cos(parameter)) + Perpendicular * (Radius * Math.Sin(parameter));

        public override double GetLength(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * Radius;

        internal override double ClosestParameter(Point2d point)
        {
            if (point.GetDistanceTo(Center) == 0) return StartAngle;
            double a = StartAngle + Normalize(AngleOf(point) - StartAngle);
            if (a <= EndAngle) return a;
            // Outside the sweep: the nearer end.
            return EvaluatePoint(StartAngle).GetDistanceTo(point) <= EvaluatePoint(EndAngle).GetDistanceTo(point) ? StartAngle : EndAngle;
        }

        // Whether a point of this arc's circle lies in its sweep, with slack measured along the arc.
        private bool WithinSweep(Point2d point, double slack)
        {
            double over = Normalize(AngleOf(point) - StartAngle);
            return over <= EndAngle - StartAngle + slack / Radius || (2 * Math.PI - over) * Radius <= slack;
        }

        // Points where the two arcs cross; null when there are none (also for arcs on one circle).
        public Point2d[] IntersectWith(CircularArc2d other) => IntersectWith(other, Tolerance.Global);
        public Point2d[] IntersectWith(CircularArc2d other, Tolerance tolerance)
        {
            var result = new List<Point2d>();
            double d = Center.GetDistanceTo(other.Center);
            double r0 = Radius, r1 = other.Radius;
            if (d <= tolerance.EqualPoint || d > r0 + r1 + tolerance.EqualPoint || d < Math.Abs(r0 - r1) - tolerance.EqualPoint) return null;
            double a = (r0 * r0 - r1 * r1 + d * d) / (2 * d);
            double h2 = r0 * r0 - a * a;
            Vector2d u = (other.Center - Center) / d;
            Point2d foot = Center + u * a;
            var candidates = new List<Point2d>();
            if (h2 <= tolerance.EqualPoint * tolerance.EqualPoint)
                candidates.Add(foot);
            else
            {
                double h = Math.Sqrt(h2);
                Vector2d n = new Vector2d(-u.Y, u.X);
                candidates.Add(foot + n * h);
                candidates.Add(foot - n * h);
            }
            foreach (var p in candidates)
                if (WithinSweep(p, tolerance.EqualPoint) && other.WithinSweep(p, tolerance.EqualPoint)) result.Add(p);
            return result.Count == 0 ? null : result.ToArray();
        }
    }
}
