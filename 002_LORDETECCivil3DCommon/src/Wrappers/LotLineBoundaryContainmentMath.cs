using System;
using System.Collections.Generic;
using System.Linq;

using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryOverlapMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Plan tests of a point against closed boundary rings (each ring closes from its last point
    /// back to its first).
    /// </summary>
    public static class LotLineBoundaryContainmentMath
    {
        /// <summary>
        /// The plan distance from the point to the nearest edge of any ring; double.MaxValue when
        /// there is no edge.
        /// </summary>
        public static double DistanceToNearestRingEdge(PlanPoint point, IEnumerable<IReadOnlyList<PlanPoint>> rings)
        {
            double nearest = double.MaxValue;
            if (rings == null) return nearest;

            foreach (IReadOnlyList<PlanPoint> ring in rings)
            {
                if (ring == null || ring.Count < 2) continue;
                for (int i = 0; i < ring.Count; i++)
                {
                    PlanPoint a = ring[i];
                    PlanPoint b = ring[(i + 1) % ring.Count];
                    nearest = Math.Min(nearest, DistanceToSegment(point, a, b));
                }
            }

            return nearest;
        }

        /// <summary>
        /// True when the point lies inside at least one ring, or within tolerance of its edge
        /// (see <see cref="PlanPolygonContainment.Contains"/>).
        /// </summary>
        public static bool IsInsideAnyRing(PlanPoint point, IEnumerable<IReadOnlyList<PlanPoint>> rings, double tolerance)
        {
            if (rings == null) return false;

            return rings.Any(ring => ring != null &&
                PlanPolygonContainment.Contains(ring.Select(p => (p.X, p.Y)).ToList(), point.X, point.Y, tolerance));
        }

        private static double DistanceToSegment(PlanPoint p, PlanPoint a, PlanPoint b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double lengthSquared = vx * vx + vy * vy;
            // A zero-length edge is a single point.
            double t = lengthSquared <= 0.0
                ? 0.0
                : Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lengthSquared));
            double dx = p.X - (a.X + t * vx);
            double dy = p.Y - (a.Y + t * vy);
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
