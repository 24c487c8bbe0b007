using LORDETEC.Civil3D.Common.Commands;
using System;
using System.Collections.Generic;
using Math = System.Math;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Removes back-tracking spur vertices from a boundary ring, repeatedly, until no further U-turns
    /// are found. A spur is a vertex where the path reverses nearly 180 degrees across two
    /// legs. Iterating to a fixpoint also clears spurs that only become adjacent once another
    /// spur has been removed.
    /// </summary>
    internal static class BoundaryRingSpurTrimmer
    {
        /// <summary>Turn angle (degrees) at which a vertex is treated as a spurious reversal.</summary>
        public const double ReversalDegrees = 179.0;

        /// <summary>
        /// Legs shorter than this have no direction and are ignored rather than dividing by zero.
        /// </summary>
        private const double MinLegLength = 1e-9;

        /// <summary>
        /// Returns the indices of <paramref name="ring"/> to keep (ascending), after repeatedly
        /// removing the first remaining reversal until none is at or beyond
        /// <see cref="ReversalDegrees"/>. Stops early rather than shrink a ring below 3 vertices.
        /// </summary>
        public static IReadOnlyList<int> IndicesToKeep(IReadOnlyList<Point2dDto> ring)
        {
            var keep = new List<int>();
            if (ring is null) return keep;
            for (int i = 0; i < ring.Count; i++) keep.Add(i);
            // Rings with fewer than three points are returned untouched; a null ring gives an
            // empty list.
            if (ring.Count < 3) return keep;

            // Bounded by the original ring size: a vertex is only ever removed once.
            for (int guard = 0; guard < ring.Count; guard++)
            {
                int spur = FindSpur(ring, keep);
                // A spur is never removed once only three vertices remain, so the result is still
                // a ring.
                if (spur < 0 || keep.Count <= 3) break;
                keep.RemoveAt(spur);
            }

            return keep;
        }

        /// <summary>
        /// Scans all vertices of the <paramref name="keep"/> projection and returns the position
        /// (in <paramref name="keep"/>) of the first reversal at or beyond
        /// <see cref="ReversalDegrees"/>, or -1 when the projection is spur-free.
        /// </summary>
        private static int FindSpur(IReadOnlyList<Point2dDto> ring, List<int> keep)
        {
            for (int p = 0; p < keep.Count; p++)
            {
                // Neighbours wrap around, so the first and last kept vertices are tested as part
                // of the closed ring.
                var a = ring[keep[(p - 1 + keep.Count) % keep.Count]];
                var b = ring[keep[p]];
                var c = ring[keep[(p + 1) % keep.Count]];

                double ux = b.X - a.X, uy = b.Y - a.Y;
                double vx = c.X - b.X, vy = c.Y - b.Y;
                double uLen = Math.Sqrt(ux * ux + uy * uy);
                double vLen = Math.Sqrt(vx * vx + vy * vy);
                if (uLen < MinLegLength || vLen < MinLegLength) continue;

                double cos = (ux * vx + uy * vy) / (uLen * vLen);
                // The clamp keeps rounding error from sending Acos outside its domain, which would
                // give NaN. Example: legs (1,0) then (-1,0.01) turn about 179.4 degrees, which
                // counts as a spur.
                double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI;
                if (turn >= ReversalDegrees) return p;
            }
            return -1;
        }
    }
}
