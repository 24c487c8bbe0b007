using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>Pure planimetric/3-D point comparison helpers. Free of CAD types.</summary>
internal static class FeatureLineGeometry
{
    internal const string Point2dWrapperText = "LORDETEC.Civil3D.Common.Wrappers.Point2dWrapper";

    /// <summary>
    /// Elevation (Z) for a node at plan (x, y): planar projection onto the nearest
    /// segment of the feature line's existing straight vertex chain, interpolating
    /// Z between that segment's endpoints. Returns elevation 0 when the chain has
    /// no segment of usable length. The projection is computed here from cached
    /// plan vertices so interpolation between endpoints never needs a per-point
    /// COM round-trip.
    /// </summary>
    internal static PlanPoint ComputeZForNode(IReadOnlyList<PlanPoint> points, double x, double y)
    {
        int count = points.Count;
        double bestDistSquared = double.MaxValue;
        double computedZ = 0;
        bool onChain = false;

        // With fewer than two points the loop never runs, so the result keeps elevation 0.
        for (int segment = 0; segment < count - 1; segment++)
        {
            var p0 = points[segment];
            var p1 = points[segment + 1];
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double lengthSquared = dx * dx + dy * dy;
            // Segments shorter than 1e-6 in plan (squared length 1e-12) are skipped to avoid
            // dividing by a near-zero length.
            if (lengthSquared <= 1e-12)
            {
                continue;
            }

            // t is the projection parameter along the segment; clamping to [0,1] keeps the foot on
            // the segment. Example: p0=(0,0,10), p1=(10,0,20), node (4,3) gives t=0.4 and Z=14.
            double t = ((x - p0.X) * dx + (y - p0.Y) * dy) / lengthSquared;
            if (t < 0)
            {
                t = 0;
            }
            else if (t > 1)
            {
                t = 1;
            }

            double projX = p0.X + t * dx;
            double projY = p0.Y + t * dy;
            double distX = x - projX;
            double distY = y - projY;
            double distSquared = distX * distX + distY * distY;
            // A strict comparison keeps the earlier segment on ties, so a node equidistant from
            // two segments takes the first one's Z.
            if (distSquared < bestDistSquared)
            {
                bestDistSquared = distSquared;
                computedZ = p0.Z + t * (p1.Z - p0.Z);
                onChain = true;
            }
        }

        return new PlanPoint(x, y, onChain ? computedZ : 0);
    }

    /// <summary>
    /// True when the chain has at least one segment spanning more than the plan
    /// tolerance — a straight chain whose points are geometrically distinct.
    /// Without such a segment <see cref="ComputeZForNode"/>'s zero-length guard
    /// assigns every incoming node elevation 0, so every insert would abort.
    /// A line with no usable segment cannot accept inserted points at all —
    /// callers must skip it entirely.
    /// </summary>
    internal static bool HasUsableSegment(IReadOnlyList<PlanPoint> points)
    {
        for (int i = 0; i < points.Count - 1; i++)
        {
            double dx = points[i + 1].X - points[i].X;
            double dy = points[i + 1].Y - points[i].Y;
            // Uses the same 1e-12 squared-length threshold as ComputeZForNode, so the two stay in
            // agreement on what counts as usable.
            if (dx * dx + dy * dy > 1e-12)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool SamePlan(
        double ax,
        double ay,
        double bx,
        double by,
        double tolerance)
    {
        // The check is a per-axis box, not a circle: points differing by the tolerance on both X
        // and Y still count as the same.
        return Math.Abs(ax - bx) <= tolerance && Math.Abs(ay - by) <= tolerance;
    }

    internal static bool Same3d(PlanPoint a, PlanPoint b, double tolerance)
    {
        return SamePlan(a.X, a.Y, b.X, b.Y, tolerance)
            && Math.Abs(a.Z - b.Z) <= tolerance;
    }

    internal static string Describe(IReadOnlyList<PlanPoint> points)
    {
        var lines = new List<string>();
        for (int index = 0; index < points.Count; index++)
        {
            lines.Add($"  [{index}] ({points[index].X}, {points[index].Y}, {points[index].Z})");
        }
        return string.Join("\n", lines);
    }

    internal static string Format(PlanPoint point)
    {
        return $"({point.X:F3}, {point.Y:F3}, {point.Z:F3})";
    }
}
