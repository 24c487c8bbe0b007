using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Plausibility gate for the lot lines of neighbouring lots (side channel) that the zone export
/// would re-elevate: a line is accepted only when it has geometry, every point carries a
/// resolved elevation, and it touches the block's own zone boundary (an end on or inside one of
/// the closed rings). Without zone rings nothing can be judged against them, so lines with
/// geometry and elevations are accepted.
/// </summary>
internal static class AdjacentLotElevationGate
{
    internal const double TouchTolerance = 0.01;

    internal enum Verdict
    {
        Accepted,
        NoGeometry,
        NoElevation,
        OutsideZone
    }

    internal sealed class Decision
    {
        internal Decision(SegmentModel segment, Verdict verdict, string detail)
        {
            Segment = segment;
            Verdict = verdict;
            Detail = detail;
        }

        internal SegmentModel Segment { get; }
        internal Verdict Verdict { get; }
        internal string Detail { get; }
        internal bool Accepted => Verdict == Verdict.Accepted;
        internal string FeatureLineHandle => Segment?.FeatureLineReferenceHandleId;
    }

    internal static List<Decision> Evaluate(IEnumerable<SegmentModel> candidates, IReadOnlyList<IReadOnlyList<ZonePoint>> zoneRings)
    {
        var rings = (zoneRings ?? new List<IReadOnlyList<ZonePoint>>())
            .Where(r => r != null && r.Count >= 3)
            .Select(r => (IReadOnlyList<(double X, double Y)>)r.Select(p => (p.X, p.Y)).ToList())
            .ToList();
        return (candidates ?? Enumerable.Empty<SegmentModel>())
            .Where(s => s != null)
            .Select(s => Judge(s, rings))
            .ToList();
    }

    private static Decision Judge(SegmentModel segment, List<IReadOnlyList<(double X, double Y)>> rings)
    {
        var points = (segment.Segment ?? new List<List<double>>()).Where(p => p != null && p.Count >= 2).ToList();
        if (points.Count < 2)
            return new Decision(segment, Verdict.NoGeometry, $"points={points.Count}");

        int unresolved = points.Count(p => p.Count < 3 || !ElevationResolutionPolicy.HasResolvedElevation(p[2]));
        if (unresolved > 0)
            return new Decision(segment, Verdict.NoElevation, $"unresolved={unresolved}/{points.Count}");

        if (rings.Count > 0)
        {
            var ends = new[] { points[0], points[points.Count - 1] };
            bool touches = ends.Any(p => rings.Any(r => PlanPolygonContainment.Contains(r, p[0], p[1], TouchTolerance)));
            if (!touches)
                return new Decision(segment, Verdict.OutsideZone,
                    $"start=({points[0][0]:0.###},{points[0][1]:0.###}) end=({points[points.Count - 1][0]:0.###},{points[points.Count - 1][1]:0.###})");
        }

        return new Decision(segment, Verdict.Accepted, string.Empty);
    }
}
