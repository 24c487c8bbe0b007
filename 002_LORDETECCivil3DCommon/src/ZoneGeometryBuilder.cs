using System;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Helper class for building zone geometry from block lots data.
/// Consolidates common geometry logic used by multiple surface strategies.
/// </summary>
public static class ZoneGeometryBuilder
{
    /// <summary>
    /// How close two XY positions must be to count as coincident.
    /// </summary>
    private const double CoincidenceTolerance = 0.1;

    /// <summary>
    /// Whether a point lies on any of the given polylines, in plan (X/Y) only. Elevation is
    /// ignored.
    /// </summary>
    public static bool IsOnAnyBoundary(ZonePoint point, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> polylines)
    {
        if (point == null || polylines == null) return false;
        foreach (var line in polylines)
        {
            if (line == null || line.Count == 0) continue;
            // A single-point line counts as a hit only within CoincidenceTolerance of that point.
            if (line.Count == 1) { if (Distance2D(point, line[0]) <= CoincidenceTolerance) return true; continue; }
            for (int i = 0; i < line.Count - 1; i++)
                if (IsPointOnSegment2D(point, line[i], line[i + 1])) return true;
        }
        return false;
    }

    /// <summary>
    /// Breaks a closed ring at the corners where it overlaps <paramref name="referenceLines"/>,
    /// returning the stretches that do NOT overlap, each open, start to end. Each stretch runs
    /// from the on-line vertex before it to the on-line vertex after it.
    /// </summary>
    /// <remarks>
    /// Nothing found overlapping returns the ring whole and closed; everything overlapping
    /// returns nothing.
    /// </remarks>
    public static System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> SplitExcludingOverlap(
        System.Collections.Generic.IReadOnlyList<ZonePoint> ring,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> referenceLines)
    {
        var core = StripClosingDuplicate(ring);
        int n = core.Count;
        if (n < 2) return new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();

        bool haveReferences = referenceLines != null && referenceLines.Count > 0;
        var onReference = new bool[n];
        if (haveReferences)
            for (int i = 0; i < n; i++)
                onReference[i] = IsOnAnyBoundary(core[i], referenceLines);

        // A ring with no references, or with no vertex on any reference, comes back as one closed
        // piece.
        if (!haveReferences || !onReference.Contains(true))
            return new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> { CloseRing(core) };
        // When every vertex lies on a reference, the whole ring is covered and no stretch remains.
        if (!onReference.Contains(false))
            return new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();

        // Start at an off-line vertex that follows an on-line one, so no off-line run is ever
        // split across two pieces by a wraparound.
        int start = 0;
        // At least one on-line and one off-line vertex exist here, so this loop always finds a
        // start. Example: flags F,T,F,F give start 2, and the walk reads F,F,F,T.
        for (int i = 0; i < n; i++)
        {
            if (!onReference[i] && onReference[(i - 1 + n) % n]) { start = i; break; }
        }

        var pts = new ZonePoint[n];
        var flags = new bool[n];
        for (int k = 0; k < n; k++)
        {
            pts[k] = core[(start + k) % n];
            flags[k] = onReference[(start + k) % n];
        }

        var pieces = new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();
        int i2 = 0;
        while (i2 < n)
        {
            if (flags[i2]) { i2++; continue; }
            // Lead in with the on-line vertex before the run and end with the one after it.
            var run = new System.Collections.Generic.List<ZonePoint> { pts[(i2 - 1 + n) % n] };
            while (i2 < n && !flags[i2]) { run.Add(pts[i2]); i2++; }
            // When the run reaches the end of the array, i2 % n wraps to index 0, which is on-line
            // because the walk began just after an on-line vertex.
            run.Add(pts[i2 % n]);
            if (run.Count >= 2) pieces.Add(run);
        }
        return pieces;
    }

    /// <summary>
    /// Whether <paramref name="p"/> lies on segment AB, in plan, within <see cref="CoincidenceTolerance"/>.
    /// </summary>
    private static bool IsPointOnSegment2D(ZonePoint p, ZonePoint a, ZonePoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A degenerate segment reduces to a test of distance to a single point.
        if (len2 <= 1e-12) return Distance2D(p, a) <= CoincidenceTolerance;
        double px = p.X - a.X, py = p.Y - a.Y;
        double t = (px * dx + py * dy) / len2;
        // Coincidence is a distance test, not an exact-arithmetic one: a point lying 0.1 ft past an
        // end still counts.
        double pad = CoincidenceTolerance / Math.Sqrt(len2);
        if (t < -pad || t > 1.0 + pad) return false;
        double clamped = Math.Max(0.0, Math.Min(1.0, t));
        double cx = a.X + clamped * dx, cy = a.Y + clamped * dy;
        double ex = p.X - cx, ey = p.Y - cy;
        return Math.Sqrt(ex * ex + ey * ey) <= CoincidenceTolerance;
    }

    private static double Distance2D(ZonePoint a, ZonePoint b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static System.Collections.Generic.List<ZonePoint> CloseRing(System.Collections.Generic.List<ZonePoint> core)
    {
        var closed = new System.Collections.Generic.List<ZonePoint>(core);
        // Closing relies on ZonePoint.Equals, so a last point that differs only slightly from the
        // first gets a new copy of the first point added.
        if (closed.Count > 0 && !closed[0].Equals(closed[closed.Count - 1]))
            closed.Add(closed[0]);
        return closed;
    }

    private static System.Collections.Generic.List<ZonePoint> StripClosingDuplicate(System.Collections.Generic.IReadOnlyList<ZonePoint> ring)
    {
        if (ring == null || ring.Count == 0) return new System.Collections.Generic.List<ZonePoint>();
        // Only an exact repeat of the first point is stripped, so the vertex count n used for the
        // split excludes that repeat.
        if (ring.Count > 1 && ring[0].Equals(ring[ring.Count - 1]))
            return ring.Take(ring.Count - 1).ToList();
        return ring.ToList();
    }

    /// <summary>
    /// Gets the closed polylines (one per zone) from the block lots data.
    /// </summary>
    /// <param name="blockLots">The block lots data to extract boundaries from.</param>
    /// <returns>A list of closed point lists, one for each zone boundary.</returns>
    public static System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> GetClosedBoundaries(BlockLots blockLots)
    {
        var boundaries = new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();

        if (blockLots?.ZoneBoundaries == null)
            return boundaries;

        foreach (var boundary in blockLots.ZoneBoundaries)
        {
            if (boundary == null || boundary.Points.Count < 2)
                continue;

            // Vertices without an elevation are skipped.
            var zonePoints = boundary.Points
                .Where(point => point.Count >= 3)
                .Select(point => new ZonePoint(point[0], point[1], point[2]))
                .ToList();

            if (zonePoints.Count == 0)
                continue;

            // The ring is closed here even when the input was open, which is why
            // SplitExcludingOverlap has to strip the repeat again.
            if (!zonePoints.First().Equals(zonePoints.Last()))
                zonePoints.Add(zonePoints.First());

            boundaries.Add(zonePoints);
        }

        return boundaries;
    }

    /// <summary>
    /// Gets all points from zone boundaries and high central points.
    /// </summary>
    /// <param name="blockLots">The block lots data to extract points from.</param>
    /// <returns>A combined list of all zone boundary points and then high central points.</returns>
    public static System.Collections.Generic.List<ZonePoint> GetAllPoints(BlockLots blockLots)
    {
        var allPoints = new System.Collections.Generic.List<ZonePoint>();

        if (blockLots == null)
            return allPoints;

        if (blockLots.ZoneBoundaries != null)
        {
            foreach (var boundary in blockLots.ZoneBoundaries)
            {
                if (boundary != null)
                {
                    // Boundary points are kept as given, with no closing or de-duplication, so a
                    // closed input ring contributes its repeated point twice.
                    allPoints.AddRange(boundary.Points
                        .Where(point => point.Count >= 3)
                        .Select(point => new ZonePoint(point[0], point[1], point[2])));
                }
            }
        }

        if (blockLots.ZoneHighCentralPoints != null)
        {
            foreach (var point in blockLots.ZoneHighCentralPoints)
            {
                if (point?.Point != null && point.Point.Count >= 3)
                {
                    allPoints.Add(new ZonePoint(point.Point[0], point.Point[1], point.Point[2]));
                }
            }
        }

        return allPoints;
    }

    /// <summary>
    /// Gets only high central points from the block lots data.
    /// </summary>
    /// <param name="blockLots">The block lots data to extract points from.</param>
    /// <returns>A list of high central points.</returns>
    public static System.Collections.Generic.List<ZonePoint> GetHighCentralPoints(BlockLots blockLots)
    {
        var highCentralPoints = new System.Collections.Generic.List<ZonePoint>();

        if (blockLots == null)
            return highCentralPoints;

        if (blockLots.ZoneHighCentralPoints != null)
        {
            foreach (var point in blockLots.ZoneHighCentralPoints)
            {
                if (point?.Point != null && point.Point.Count >= 3)
                {
                    highCentralPoints.Add(new ZonePoint(point.Point[0], point.Point[1], point.Point[2]));
                }
            }
        }

        return highCentralPoints;
    }
}
