/*
 * Turns a block's lots into one work item per referenced site feature line. Lot lines from the
 * export-scope lots are grouped by their feature-line reference handle. Groups are dropped when
 * they name a protected limit-of-grade boundary, have an unknown handle, or hold no usable lot
 * line. Side-channel lot lines rejected by SideChannelLotLineFilter are removed before grouping. A
 * side-channel group can also resolve its feature line through the gateway when it is not among
 * the site feature lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Immutable 3D coordinate used as the point value throughout reconciliation.
/// </summary>
internal readonly struct PlanPoint
{
    internal PlanPoint(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }
    internal double X { get; }
    internal double Y { get; }
    internal double Z { get; }
}

internal sealed class FeatureLineRef
{
    internal FeatureLineRef(FeatureLineHandle line, string handleText, long handleValue)
    {
        Line = line;
        HandleText = handleText;
        HandleValue = handleValue;
    }
    internal FeatureLineHandle Line { get; }
    internal string HandleText { get; }
    internal long HandleValue { get; }
}

internal sealed class FeatureLineWorkItem
{
    internal FeatureLineWorkItem(FeatureLineRef featureLine,
        IReadOnlyList<SegmentModel> lotLines, string lotIds, bool isBorrowed,
        bool fromSideChannel)
    {
        FeatureLine = featureLine;
        LotLines = lotLines;
        LotIds = lotIds;
        IsBorrowed = isBorrowed;
        FromSideChannel = fromSideChannel;
    }
    internal FeatureLineRef FeatureLine { get; }
    internal IReadOnlyList<SegmentModel> LotLines { get; }
    internal string LotIds { get; }
    /// <summary>
    /// True when every lot line in the item came from the adjacent-lot elevation side channel.
    /// </summary>
    internal bool IsBorrowed { get; }
    /// <summary>
    /// True when at least one lot line came from the side channel, so it is also true whenever
    /// IsBorrowed is.
    /// </summary>
    internal bool FromSideChannel { get; }
}

internal static class ReconciliationPlanner
{
    /// <summary>
    /// This is an iterator. Nothing here runs until the result is enumerated, including the
    /// filter's editor warning and the gateway calls, and it all runs again on each enumeration.
    /// </summary>
    internal static IEnumerable<FeatureLineWorkItem> Plan(
        BlockLots blockLots,
        IReadOnlyList<FeatureLineRef> siteFeatureLines,
        IReconciliationGateway gateway,
        IEditorOutput editor,
        IDebugLog log)
    {
        var protectedLimitOfGradeHandles = new HashSet<string>(
            blockLots.LimitOfGradeHandles ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        protectedLimitOfGradeHandles.RemoveWhere(string.IsNullOrWhiteSpace);
        // Throws if two site feature lines share a handle text that differs only in case.
        var featureLinesByHandle = siteFeatureLines.ToDictionary(
            featureLine => featureLine.HandleText,
            StringComparer.OrdinalIgnoreCase);
        var elevationSideChannelLots = new HashSet<Lot>(
            blockLots.AdjacentLotElevationLots ?? new List<Lot>());
        var rejectedSideChannelLines = SideChannelLotLineFilter.Reject(
            blockLots, editor, log);
        // Primary lot lines always pass this filter, so only side-channel lines can be dropped
        // here.
        var groupedByHandle = ExportScopePolicy.LotsForFeatureLineElevation(blockLots)
            .Where(lot => lot != null)
            .SelectMany(lot => (lot.Elements?.LotLinesSide ?? new List<LotLineSide>())
                .Cast<SegmentModel>()
                .Concat(lot.Elements?.LotLinesCentral ?? new List<SegmentModel>())
                .Where(lotLine => lotLine != null)
                .Select(lotLine => new
                {
                    LotId = $"{lot.Id}",
                    LotLine = lotLine,
                    FromElevationSideChannel = elevationSideChannelLots.Contains(lot)
                }))
            .Where(entry => !entry.FromElevationSideChannel
                || !rejectedSideChannelLines.Contains(entry.LotLine))
            .GroupBy(entry => entry.LotLine.FeatureLineReferenceHandleId, StringComparer.OrdinalIgnoreCase);

        foreach (var group in groupedByHandle)
        {
            if (protectedLimitOfGradeHandles.Contains(group.Key))
            {
                log.Debug(
                    $"\n[LIMIT_OF_GRADE] Skipping source boundary {group.Key} during lot feature-line reconciliation.\n");
                continue;
            }
            var explicitlyKnown = group.Any(entry => entry.FromElevationSideChannel);
            // IsNullOrWhiteSpace is tested first, so the dictionary lookup never gets a null key.
            // The gateway is tried only when the site list misses and the group has at least one
            // side-channel entry.
            if (string.IsNullOrWhiteSpace(group.Key)
                || (!featureLinesByHandle.TryGetValue(group.Key, out var featureLine)
                    && (!explicitlyKnown
                        || !gateway.TryResolveDrawingFeatureLine(group.Key, out featureLine))))
            {
                log.Debug($"\nFeatureLineReferenceHandleId mismatch: {group.Key}\n");
                continue;
            }

            var lotLines = new List<SegmentModel>();
            var lotIds = new HashSet<string>();
            var anySideChannel = false;
            var anyPrimary = false;
            foreach (var entry in group)
            {
                // Side-channel entries are taken as they are; all other
                // entries must already resolve to a drawing handle.
                if (!entry.FromElevationSideChannel
                    && !gateway.IsResolvableHandle(entry.LotLine.HandleId))
                {
                    continue;
                }
                lotLines.Add(entry.LotLine);
                lotIds.Add(entry.LotId);
                if (entry.FromElevationSideChannel)
                {
                    anySideChannel = true;
                }
                else
                {
                    anyPrimary = true;
                }
            }
            // Happens when every entry was primary and none of their handles resolved.
            if (lotLines.Count == 0)
            {
                continue;
            }

            // Lot ids come from a HashSet, so duplicates collapse but their joined order is not
            // guaranteed. For example, two side-channel entries and no primary entry give
            // IsBorrowed true and FromSideChannel true, and adding one primary entry makes
            // IsBorrowed false.
            yield return new FeatureLineWorkItem(
                featureLine,
                lotLines,
                string.Join(",", lotIds),
                anySideChannel && !anyPrimary,
                anySideChannel);
        }
    }
}
