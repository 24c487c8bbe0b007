/*
 * Collects the distinct vertices of a set of lot lines as PlanPoint values. For each line it takes
 * every sub-segment's vertices first, then the first two points of the line's own Segment.
 * Duplicates are judged within the tolerance against every point already kept, either in plan (X
 * and Y) or in 3D. The first occurrence wins, and the list keeps the order in which points first
 * appear.
 */
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

internal static class PayloadPointExtractor
{
    internal static System.Collections.Generic.List<PlanPoint> Extract(
        System.Collections.Generic.IEnumerable<SegmentModel> lotLines,
        bool dedupeInPlan,
        double tolerance)
    {
        var points = new System.Collections.Generic.List<PlanPoint>();
        // Chosen once, before the loops. With dedupeInPlan, two points with equal X and Y but
        // different Z count as one, and the first Z is kept.
        System.Func<PlanPoint, bool> alreadyPresent = dedupeInPlan
            ? candidate => System.Linq.Enumerable.Any(
                points,
                p => FeatureLineGeometry.SamePlan(
                    candidate.X,
                    candidate.Y,
                    p.X,
                    p.Y,
                    tolerance))
            : candidate => System.Linq.Enumerable.Any(
                points,
                p => FeatureLineGeometry.Same3d(
                    candidate,
                    p,
                    tolerance));
        foreach (var line in lotLines)
        {
            foreach (var subSegment in line.SubSegments
                     ?? new System.Collections.Generic.List<SubSegment>())
            {
                foreach (var vertex in subSegment.Segment
                         ?? new System.Collections.Generic.List<System.Collections.Generic.List<double>>())
                {
                    // Each vertex list must hold at least three values, read as X, Y and Z.
                    Add(new PlanPoint(vertex[0], vertex[1], vertex[2]), points, alreadyPresent);
                }
            }
            // A Segment with fewer than two points adds nothing, and any points after the second
            // are ignored.
            if (line.Segment != null && line.Segment.Count >= 2)
            {
                Add(new PlanPoint(
                    line.Segment[0][0],
                    line.Segment[0][1],
                    line.Segment[0][2]),
                    points,
                    alreadyPresent);
                Add(new PlanPoint(
                    line.Segment[1][0],
                    line.Segment[1][1],
                    line.Segment[1][2]),
                    points,
                    alreadyPresent);
            }
        }
        return points;
    }

    private static void Add(
        PlanPoint point,
        System.Collections.Generic.List<PlanPoint> points,
        System.Func<PlanPoint, bool> alreadyPresent)
    {
        if (!alreadyPresent(point))
        {
            points.Add(point);
        }
    }
}
