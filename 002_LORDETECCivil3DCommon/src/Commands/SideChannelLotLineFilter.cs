using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Consults the adjacent-lot elevation plausibility gate with the block's
/// own zone boundary and rejects implausible side-channel lot lines.
/// </summary>
internal static class SideChannelLotLineFilter
{
    /// <summary>
    /// Returns the side-channel lot lines the plausibility gate declined, for the planner to
    /// exclude; empty when there are no such lots or candidate lines.
    /// </summary>
    internal static HashSet<SegmentModel> Reject(
        BlockLots blockLots,
        IEditorOutput editor,
        IDebugLog log)
    {
        var rejected = new HashSet<SegmentModel>();
        var sideChannelLots = blockLots?.AdjacentLotElevationLots;
        if (sideChannelLots == null || sideChannelLots.Count == 0)
        {
            return rejected;
        }

        // Lots without Elements contribute nothing, and null segments are dropped before the gate
        // sees them.
        var candidates = sideChannelLots
            .Where(lot => lot?.Elements != null)
            .SelectMany(lot => (lot.Elements.LotLinesSide ?? new List<LotLineSide>())
                .Cast<SegmentModel>()
                .Concat(lot.Elements.LotLinesCentral ?? new List<SegmentModel>()))
            .Where(segment => segment != null)
            .ToList();
        if (candidates.Count == 0)
        {
            return rejected;
        }

        // Reconciliation runs before the export fills ZoneBoundaries, so the block's own zone
        // boundaries are read from its lots here, as the export reads them. Any ring that is not an
        // IReadOnlyList of ZonePoint becomes null in this list rather than being removed.
        var zone = ZoneGeometryBuilder.GetClosedBoundaries(new BlockLots { ZoneBoundaries = LotZoneBoundaryExtractor.ExtractZoneBoundaries(blockLots) })
            .Select(ring => ring as System.Collections.Generic.IReadOnlyList<ZonePoint>)
            .ToList();
        var decisions = AdjacentLotElevationGate.Evaluate(candidates, zone);
        foreach (var decision in decisions.Where(d => !d.Accepted))
        {
            // Rejection is tracked by segment object, so the planner must hold the same instances.
            rejected.Add(decision.Segment);
            log.Debug(
                $"\n[ZONE-ADJACENT-ELEV] rejected fl={decision.FeatureLineHandle} " +
                $"reason={decision.Verdict} {decision.Detail}\n");
        }
        // The editor warning is only written when something was rejected; per-decision detail goes
        // to the debug log regardless.
        if (rejected.Count == 0)
        {
            return rejected;
        }

        // Verdicts are listed most frequent first, and handles are distinct and sorted
        // case-insensitively, with blank handles left out.
        var breakdown = string.Join(", ", decisions.Where(d => !d.Accepted)
            .GroupBy(d => d.Verdict)
            .OrderByDescending(group => group.Count())
            .Select(group => $"{group.Key}={group.Count()}"));
        var handles = string.Join(", ", decisions.Where(d => !d.Accepted
                && !string.IsNullOrWhiteSpace(d.FeatureLineHandle))
            .Select(d => d.FeatureLineHandle)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(handle => handle, System.StringComparer.OrdinalIgnoreCase));
        editor.WriteMessage(
            $"\nWARNING: zone export declined to re-elevate {rejected.Count} of {candidates.Count} " +
            $"adjacent lot-line segment(s) -- implausible neighbour data " +
            $"({breakdown}). FeatureLines: {handles}.\n");

        return rejected;
    }
}
