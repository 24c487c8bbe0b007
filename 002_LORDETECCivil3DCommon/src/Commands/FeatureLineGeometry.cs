using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Shared geometry helpers for FeatureLine point reconciliation: plan-view (2D,
/// Z-blind) interpolation and distance tests, tolerant of Z because it operates
/// on X/Y only.
/// </summary>
internal static class FeatureLineGeometry
{
    internal const string Point2dWrapperText = "LORDETEC.Civil3D.Common.Wrappers.Point2dWrapper";

    /// <summary>
    /// Computes a node point at the given X/Y whose Z is linearly interpolated
    /// along the plan-view closest segment of the source polyline, or 0 when
    /// the polyline has no usable segment.
    /// </summary>
    internal static PlanPoint ComputeZForNode(IReadOnlyList<PlanPoint> points, double x, double y)
    {
        // Fewer than two points gives no segment, so Z falls back to 0.
        int count = points.Count;
        double bestDist = double.MaxValue;
        double bestZ = 0.0;
        bool found = false;

        for (int i = 0; i < count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // Segments shorter than 1e-6 in plan are skipped so the projection never divides by a
            // near-zero length.
            if (lenSq <= 1e-12)
                continue;

            // t is the projection parameter along a to b, clamped to the segment; e.g. a=(0,0,10),
            // b=(10,0,20), node (4,3) gives t=0.4 and Z=14.
            double t = ((x - a.X) * dx + (y - a.Y) * dy) / lenSq;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;

            double px = a.X + t * dx;
            double py = a.Y + t * dy;
            double distSq = (x - px) * (x - px) + (y - py) * (y - py);
            // Strict less-than keeps the earlier segment when two are equally close, such as at a
            // shared vertex.
            if (distSq < bestDist)
            {
                bestDist = distSq;
                bestZ = a.Z + t * (b.Z - a.Z);
                found = true;
            }
        }

        return new PlanPoint(x, y, found ? bestZ : 0.0);
    }

    /// <summary>
    /// True when the polyline has at least one segment with a meaningful
    /// (non-degenerate) length in plan view.
    /// </summary>
    internal static bool HasUsableSegment(IReadOnlyList<PlanPoint> points)
    {
        for (int i = 0; i < points.Count - 1; i++)
        {
            double dx = points[i + 1].X - points[i].X;
            double dy = points[i + 1].Y - points[i].Y;
            if (dx * dx + dy * dy > 1e-12)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tolerance is per axis (a square, not a circle), so a diagonal offset up to tolerance times
    /// root two still matches.
    /// </summary>
    internal static bool SamePlan(double ax, double ay, double bx, double by, double tolerance)
        => System.Math.Abs(ax - bx) <= tolerance && System.Math.Abs(ay - by) <= tolerance;

    internal static bool Same3d(PlanPoint a, PlanPoint b, double tolerance)
        => SamePlan(a.X, a.Y, b.X, b.Y, tolerance) && System.Math.Abs(a.Z - b.Z) <= tolerance;

    /// <summary>
    /// Renders a point set as one indexed line per point, so diagnostic logs can
    /// show the whole FeatureLine rather than a leading slice.
    /// </summary>
    internal static string Describe(IReadOnlyList<PlanPoint> points)
    {
        var lines = new List<string>();
        for (int i = 0; i < points.Count; i++)
            lines.Add($"  [{i}] ({points[i].X}, {points[i].Y}, {points[i].Z})");
        return string.Join("\n", lines);
    }

    internal static string Format(PlanPoint point)
        => $"({point.X:F3}, {point.Y:F3}, {point.Z:F3})";
}
