using System;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Plan geometry of circular arcs: building one from its centre, ends and a point it passes
    /// through, and locating points along it.
    /// </summary>
    public static class PlanArcMath
    {
        private const double TwoPi = 2 * Math.PI;

        /// <summary>
        /// Builds the arc of the circle (cx, cy, radius) that runs from the start point to the end
        /// point through the third point; the third point decides the direction. Returns false when
        /// any of the three points lies off the circle by more than the tolerance, when the
        /// start and end coincide, or when the values are not finite.
        /// </summary>
        public static bool TryCreate(
            double centerX, double centerY, double radius,
            double startX, double startY,
            double endX, double endY,
            double throughX, double throughY,
            double tolerance,
            out PlanArc arc)
        {
            arc = default;
            if (!IsFinite(centerX) || !IsFinite(centerY) || !IsFinite(radius) || radius <= 0 ||
                !IsFinite(startX) || !IsFinite(startY) || !IsFinite(endX) || !IsFinite(endY) ||
                !IsFinite(throughX) || !IsFinite(throughY))
            {
                return false;
            }

            if (!OnCircle(centerX, centerY, radius, startX, startY, tolerance) ||
                !OnCircle(centerX, centerY, radius, endX, endY, tolerance) ||
                !OnCircle(centerX, centerY, radius, throughX, throughY, tolerance))
            {
                return false;
            }

            double startAngle = Angle(centerX, centerY, startX, startY);
            double ccwSweep = Normalize(Angle(centerX, centerY, endX, endY) - startAngle);
            if (ccwSweep <= 1e-12)
            {
                return false;
            }

            // The through point lies on the counter-clockwise run from start to end, or else the
            // arc runs clockwise the other way round.
            double ccwToThrough = Normalize(Angle(centerX, centerY, throughX, throughY) - startAngle);
            double sweep = ccwToThrough <= ccwSweep ? ccwSweep : -(TwoPi - ccwSweep);

            arc = new PlanArc(centerX, centerY, radius, startAngle, sweep);
            return true;
        }

        /// <summary>
        /// Angle in [0, 2π) of the point seen from the centre.
        /// </summary>
        public static double Angle(double centerX, double centerY, double x, double y)
        {
            return Normalize(Math.Atan2(y - centerY, x - centerX));
        }

        /// <summary>
        /// The angle brought into [0, 2π).
        /// </summary>
        public static double Normalize(double angle)
        {
            double a = angle % TwoPi;
            if (a < 0)
            {
                a += TwoPi;
            }

            return a >= TwoPi ? 0 : a;
        }

        /// <summary>
        /// How far along the arc the point's direction from the centre lies, 0 at the start and 1
        /// at the end; null when that direction is outside the arc or the point is the centre.
        /// </summary>
        public static double? FractionAt(PlanArc arc, double x, double y)
        {
            double dx = x - arc.CenterX;
            double dy = y - arc.CenterY;
            double sweep = Math.Abs(arc.Sweep);
            if (dx * dx + dy * dy <= 0 || sweep <= 0)
            {
                return null;
            }

            double angle = Angle(arc.CenterX, arc.CenterY, x, y);
            double travelled = arc.IsCounterClockwise
                ? Normalize(angle - arc.StartAngle)
                : Normalize(arc.StartAngle - angle);
            if (travelled > sweep + 1e-9)
            {
                return null;
            }

            return Math.Min(1.0, travelled / sweep);
        }

        /// <summary>
        /// The point at the given fraction of the sweep, 0 giving the start and 1 the end.
        /// </summary>
        public static void PointAt(PlanArc arc, double fraction, out double x, out double y)
        {
            double angle = arc.StartAngle + fraction * arc.Sweep;
            x = arc.CenterX + arc.Radius * Math.Cos(angle);
            y = arc.CenterY + arc.Radius * Math.Sin(angle);
        }

        /// <summary>
        /// Plan distance from the point to the arc: to the circle where the point's direction falls
        /// within the arc, otherwise to the nearer end.
        /// </summary>
        public static double DistanceTo(PlanArc arc, double x, double y)
        {
            if (FractionAt(arc, x, y).HasValue)
            {
                double dx = x - arc.CenterX;
                double dy = y - arc.CenterY;
                return Math.Abs(Math.Sqrt(dx * dx + dy * dy) - arc.Radius);
            }

            PointAt(arc, 0, out double startX, out double startY);
            PointAt(arc, 1, out double endX, out double endY);
            return Math.Min(Distance(x, y, startX, startY), Distance(x, y, endX, endY));
        }

        private static bool OnCircle(double centerX, double centerY, double radius, double x, double y, double tolerance)
        {
            return Math.Abs(Distance(centerX, centerY, x, y) - radius) <= Math.Max(tolerance, 0);
        }

        private static double Distance(double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0;
            double dy = y1 - y0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
