using System;
using System.Linq;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Enhanced feature lines implementation for zone surface preparation.
/// Feature lines are boundaries as breaklines (TIN edges = boundary lines from the wrapper).
/// </summary>
public class FeatureLineZoneStrategy : IZonePreparationStrategy
{
    private readonly ISurfaceAdapter _surface;
    private readonly string _exportName;
    private readonly bool _useHighCentralPoints;
    private readonly bool _addCogoPoints;
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? _gradingLimitBoundaries;
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? _adjacentLotLineBoundaries;
    private readonly ISurfaceLogger? _log;
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? _elevationDonors;

    /// <summary>
    /// How close a breakline vertex must lie to a donor vertex, in X/Y, to take its elevation.
    /// </summary>
    private const double JunctionSearchRadius = 1.0;

    /// <summary>
    /// How far a donor vertex may lie from a breakline segment, in X/Y, and still be taken into it.
    /// </summary>
    private const double DonorSearchRadius = 1.0;

    /// <summary>
    /// Creates a new feature-line strategy for a single zone.
    /// </summary>
    /// <param name="surface">The zone's surface.</param>
    /// <param name="exportName">The zone's export name (for the sample-adequacy check).</param>
    /// <param name="useHighCentralPoints">Whether to add high central points.</param>
    /// <param name="addCogoPoints">Whether to add COGO points.</param>
    /// <param name="gradingLimitBoundaries">Grading limit lines whose stretches are removed from this zone's breaklines.</param>
    /// <param name="adjacentLotLineBoundaries">Adjacent lot lines whose stretches are removed from this zone's breaklines.</param>
    /// <param name="log">Optional logger for surface steps.</param>
    /// <param name="elevationDonors">Lines whose vertices supply the elevations this zone's breaklines are lifted onto.</param>
    public FeatureLineZoneStrategy(
        ISurfaceAdapter surface,
        string exportName,
        bool useHighCentralPoints = false,
        bool addCogoPoints = false,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? gradingLimitBoundaries = null,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? adjacentLotLineBoundaries = null,
        ISurfaceLogger? log = null,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? elevationDonors = null)
    {
        _surface = surface ?? throw new System.ArgumentNullException(nameof(surface));
        _exportName = exportName ?? throw new System.ArgumentNullException(nameof(exportName));
        _useHighCentralPoints = useHighCentralPoints;
        _addCogoPoints = addCogoPoints;
        _gradingLimitBoundaries = gradingLimitBoundaries;
        _adjacentLotLineBoundaries = adjacentLotLineBoundaries;
        _log = log;
        _elevationDonors = elevationDonors;
    }

    /// <inheritdoc />
    public System.Collections.Generic.List<FeatureLineHandle> Execute(BlockLots blockLots)
    {
        if (blockLots == null)
            throw new System.ArgumentNullException(nameof(blockLots));

        // The rings come back closed, with the first point repeated at the end; the split strips
        // that repeat before working on each ring.
        var boundaries = ZoneGeometryBuilder.GetClosedBoundaries(blockLots);

        // Break this zone's own ring at the corners that lie on a grading limit or an adjacent
        // lot line, keeping only the stretches that do not overlap them.
        var references = CombineReferences(_gradingLimitBoundaries, _adjacentLotLineBoundaries);

        var ownChains = new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();
        foreach (var point in boundaries)
        {
            var split = ZoneGeometryBuilder.SplitExcludingOverlap(point, references);
            ownChains.AddRange(split);
        }

        // The breaklines are this zone's own boundary LESS every stretch a reference line covers.
        // Each vertex is lifted onto its donor line's elevation BEFORE AddBreaklines, so the
        // surface is built on the lifted coordinates, and vertices the bridge rejects are dropped.
        var allChains = BridgeImplausibleVertices(LiftOntoDonors(ownChains));
        // Breaklines must be added before the boundaries and the chains must already be lifted,
        // because the surface is built on whatever coordinates it receives here.
        _surface.AddBreaklines(allChains);
        LogReclaimedChains(allChains, references);
        // The zone AREAS stay unbroken.
        _surface.AddBoundaries(boundaries);

        // These are the unlifted ring points, without each ring's closing duplicate, so every
        // start vertex appears once.
        var allPoints = new System.Collections.Generic.List<ZonePoint>(
            boundaries.SelectMany(b => b.Take(b.Count() - 1)));
            
        if (_addCogoPoints)
        {
            _surface.AddCogoPointsOnly(allPoints);
        }

        var highCentralPoints = _useHighCentralPoints
            ? ZoneGeometryBuilder.GetHighCentralPoints(blockLots)
            : new System.Collections.Generic.List<ZonePoint>();
            
        if (_useHighCentralPoints)
        {
            _surface.AddPoints(highCentralPoints);
        }

        var cogoPoints = new System.Collections.Generic.List<ZonePoint>();
        if (_addCogoPoints)
            cogoPoints.AddRange(allPoints);
        if (_useHighCentralPoints)
            cogoPoints.AddRange(highCentralPoints);

        // Points accumulate under the export name across calls rather than replacing the earlier
        // list, so running Execute twice for one zone stores its points twice.
        if (!ZoneStateManager.ZoneCogoPoints.TryGetValue(_exportName, out var existing))
        {
            existing = new System.Collections.Generic.List<ZonePoint>();
            ZoneStateManager.ZoneCogoPoints[_exportName] = existing;
        }
        existing.AddRange(cogoPoints);

        // This strategy creates no feature-line objects, so the list it returns is always empty.
        return new System.Collections.Generic.List<FeatureLineHandle>();
    }

    /// <summary>
    /// Moves each vertex onto the elevation of the nearest donor vertex within
    /// <see cref="JunctionSearchRadius"/>, and inserts the donor vertices that lie along each
    /// segment, so this surface and the donor's share the same edge. Vertices with no donor
    /// vertex nearby are left as they are.
    /// </summary>
    private System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> LiftOntoDonors(
        System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> chains)
    {
        // Null or empty donor lines are dropped first, so with no usable donors the chains pass
        // through unchanged and nothing is logged.
        var donors = (_elevationDonors ?? new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<ZonePoint>>())
            .Where(d => d != null && d.Count > 0)
            .ToList();
        if (donors.Count == 0)
            return chains ?? new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();

        var lifted = new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();
        foreach (var chain in chains ?? new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>())
        {
            var result = new System.Collections.Generic.List<ZonePoint>();
            int liftedCount = 0;
            int bridgedCount = 0;
            double largest = 0.0;
            for (int i = 0; i < chain.Count; i++)
            {
                var point = chain[i];
                var onDonor = NearestDonorZ(point, donors);
                // Differences under 0.000001 are treated as equal, so a vertex already at the
                // donor's elevation is not counted as lifted.
                if (onDonor.HasValue && Math.Abs(onDonor.Value - point.Z) > 0.000001)
                {
                    largest = Math.Max(largest, Math.Abs(onDonor.Value - point.Z));
                    liftedCount++;
                    point = new ZonePoint(point.X, point.Y, onDonor.Value);
                }
                result.Add(point);

                // Fill the gap to the NEXT vertex with the donor line's own vertices lying
                // along it, so both surfaces end at the same edge.
                if (i == chain.Count - 1) break;
                // The bridge reads the original chain[i] and chain[i + 1], not the lifted point,
                // because only X/Y decide what lies along the segment.
                var bridge = DonorPointsBetween(chain[i], chain[i + 1], donors);
                result.AddRange(bridge);
                bridgedCount += bridge.Count;
            }
            lifted.Add(result);
            if (liftedCount > 0 || bridgedCount > 0)
                _log?.Info($"\nSurface step: zone-own-breakline-aligned. Lifted: {liftedCount} of {chain.Count} ring point(s) onto the coincident line " +
                    $"(largest correction {largest:F2} ft); took {bridgedCount} of its vertices " +
                    $"in between, so both surfaces share the same edge.");
        }
        return lifted;
    }

    /// <summary>
    /// The vertices of any donor line that lie ON a segment between two consecutive chain
    /// points, returned between them in walk order, so a line already drawn along an edge
    /// becomes part of this surface's own edge too.
    /// </summary>
    private static System.Collections.Generic.List<ZonePoint> DonorPointsBetween(
        ZonePoint from, ZonePoint to, System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<ZonePoint>> donors)
    {
        var found = new System.Collections.Generic.List<ZonePoint>();
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment has no direction to project onto, and dividing by len2 would give
        // NaN or infinity.
        if (len2 <= 1e-9) return found;
        double len = Math.Sqrt(len2);

        // Keep the donor's own interior vertices. The margin on the segment parameter keeps
        // donor vertices at either end of the segment from counting as hits.
        double edgeMargin = Math.Min(0.49, DonorSearchRadius / len);
        var hits = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, ZonePoint>>();
        foreach (var donor in donors)
        {
            foreach (var d in donor)
            {
                double t = ((d.X - from.X) * dx + (d.Y - from.Y) * dy) / len2;
                if (t <= edgeMargin || t >= 1.0 - edgeMargin) continue;
                double px = d.X - (from.X + t * dx), py = d.Y - (from.Y + t * dy);
                // The perpendicular distance is measured to the projected point on the segment;
                // the margin test above has already kept t strictly inside (0, 1).
                if (Math.Sqrt(px * px + py * py) > DonorSearchRadius) continue;
                hits.Add(new System.Collections.Generic.KeyValuePair<double, ZonePoint>(t, d));
            }
        }
        if (hits.Count == 0) return found;
        // Two donors may both carry a vertex at the same X/Y, so drop a hit that repeats the
        // one before it.
        foreach (var kvp in hits.OrderBy(e => e.Key))
        {
            var p = kvp.Value;
            var prev = found.Count > 0 ? found[found.Count - 1] : null;
            if (prev == null || Math.Abs(prev.X - p.X) >= 1e-9 || Math.Abs(prev.Y - p.Y) >= 1e-9) found.Add(p);
        }
        return found;
    }

    /// <summary>
    /// The elevation of the donor vertex nearest <paramref name="point"/> within the search
    /// radius, or null when there is none.
    /// </summary>
    private static double? NearestDonorZ(ZonePoint point, System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<ZonePoint>> donors)
    {
        double? best = null;
        // Starting at the radius means only vertices within JunctionSearchRadius count, and each
        // closer hit shrinks the window.
        double bestDistance = JunctionSearchRadius;
        foreach (var donor in donors)
        {
            foreach (var d in donor)
            {
                double dx = d.X - point.X, dy = d.Y - point.Y;
                // This per-axis check is a cheap rejection before the square root; it discards
                // nothing the distance test would keep.
                if (Math.Abs(dx) > bestDistance || Math.Abs(dy) > bestDistance) continue;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // Using > rather than >= means a later vertex at the same distance replaces the
                // earlier one, so the last donor listed wins a tie.
                if (distance > bestDistance) continue;
                bestDistance = distance;
                best = d.Z;
            }
        }
        return best;
    }

    /// <summary>
    /// Runs each chain through <see cref="ZoneChainElevationBridge"/>, which drops the vertices
    /// it cannot accept, and logs what was dropped. The surface then interpolates across the
    /// stretch.
    /// </summary>
    private System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> BridgeImplausibleVertices(
        System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> chains)
    {
        var bridged = new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>();
        foreach (var chain in chains ?? new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>())
        {
            var result = ZoneChainElevationBridge.Bridge(chain);
            bridged.Add(result.Points.ToList());
            if (result.Changed)
                _log?.Info($"\nSurface step: zone-own-breakline-bridged. Dropped: {result.Dropped.Count} " +
                    $"vertex/vertices the grading left unresolved, " +
                    $"X {result.Dropped.Min(p => p.X):F1}..{result.Dropped.Max(p => p.X):F1}, " +
                    $"Z {result.Dropped.Min(p => p.Z):F2}..{result.Dropped.Max(p => p.Z):F2}. " +
                    $"The surface now interpolates across this stretch -- it has no measured " +
                    $"elevation there.");
        }
        return bridged;
    }

    /// <summary>
    /// Logs the chains added as breaklines, with their extents and how their ends compare
    /// with the nearest reference-line vertex.
    /// </summary>
    private void LogReclaimedChains(
        System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>> chains,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> references)
    {
        // Chains with fewer than two points are skipped, which also keeps DescribeJunctions from
        // indexing into an empty chain.
        var usable = (chains ?? new System.Collections.Generic.List<System.Collections.Generic.List<ZonePoint>>())
            .Where(chain => chain != null && chain.Count >= 2)
            .ToList();
        if (_log == null || usable.Count == 0) return;
        _log.Info($"\nSurface step: zone-own-breaklines. Chains: {usable.Count}.");
        foreach (var chain in usable)
        {
            _log.Info($"\n  zone-own-breakline. Points: {chain.Count}, " +
                $"X {chain.Min(p => p.X):F1}..{chain.Max(p => p.X):F1}, " +
                $"Y {chain.Min(p => p.Y):F1}..{chain.Max(p => p.Y):F1}, " +
                $"Z {chain.Min(p => p.Z):F2}..{chain.Max(p => p.Z):F2}" +
                DescribeJunctions(chain, references) + ".");
        }
    }

    /// <summary>
    /// Elevation of this chain's two ends set against the nearest reference-line vertex.
    /// </summary>
    private static string DescribeJunctions(
        System.Collections.Generic.List<ZonePoint> chain,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> references)
    {
        var ends = new[] { ("start", chain[0]), ("end", chain[chain.Count - 1]) };
        var parts = new System.Collections.Generic.List<string>();
        foreach (var (name, point) in ends)
        {
            var responding = NearestReferenceZ(point, references);
            if (responding.HasValue)
                parts.Add($"{name} {point.Z:F2} vs FL {responding.Value:F2} " +
                    $"(step {Math.Abs(point.Z - responding.Value):F2})");
        }
        return parts.Count == 0 ? string.Empty : ", " + string.Join(", ", parts);
    }

    private static double? NearestReferenceZ(
        ZonePoint point,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> references)
    {
        double? best = null;
        // The search radius is 1.0 here as well, but it is a separate literal and does not follow
        // JunctionSearchRadius.
        double bestDistance = 1.0;
        foreach (var reference in references ?? new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<ZonePoint>>())
        {
            foreach (var shared in reference ?? new System.Collections.Generic.List<ZonePoint>())
            {
                double dx = shared.X - point.X, dy = shared.Y - point.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > bestDistance) continue;
                bestDistance = distance;
                best = shared.Z;
            }
        }
        return best;
    }

    /// <summary>
    /// This may return one input list as it is, or null when both are null; callers then treat null
    /// as having no references.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>> CombineReferences(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? gradingLimits,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<ZonePoint>>? lotLines)
    {
        if (lotLines == null || lotLines.Count == 0)
            return gradingLimits;
        if (gradingLimits == null || gradingLimits.Count == 0)
            return lotLines;
        return gradingLimits.Concat(lotLines).ToList();
    }
}
