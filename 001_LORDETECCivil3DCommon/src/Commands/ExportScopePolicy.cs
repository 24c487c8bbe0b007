using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Path-free policy for export scope decisions. The CLI adapter injects document
/// state as a boolean; this module owns deciding whether that state is usable.
/// </summary>
internal static class ExportScopePolicy
{
    /// <summary>
    /// Checks the export request before any document work starts. Returns the
    /// failure to report, or null when the request is usable.
    /// </summary>
    internal static ExportResult? Validate(BlockLots? blockLots, string gradingSiteName, bool hasActiveDocument)
    {
        // Checks run in a fixed order, so the first missing piece wins; an absent payload is
        // reported before a blank grading site, and so on down to the document check.
        if (blockLots is null)
        {
            return ExportResult.ValidationFailed(
                "missing_block_lots",
                "The lot-set export payload is missing.",
                null);
        }

        if (string.IsNullOrWhiteSpace(gradingSiteName))
        {
            return ExportResult.ValidationFailed(
                "missing_grading_site",
                "The grading site is missing.",
                null);
        }

        if (blockLots.ExportSettings is null)
        {
            return ExportResult.ValidationFailed(
                "missing_export_settings",
                "The lot-set export settings are missing.",
                null);
        }

        if (string.IsNullOrWhiteSpace(blockLots.Uuid))
        {
            return ExportResult.ValidationFailed(
                "missing_block_lots_uuid",
                "The lot-set UUID is missing.",
                null);
        }

        // Only this failure uses the general Failed result with a "request_validation" stage; the
        // payload checks above report as validation failures.
        if (!hasActiveDocument)
        {
            return ExportResult.Failed(
                "active_document_unavailable",
                "The active AutoCAD document is unavailable.",
                "request_validation",
                null,
                null);
        }

        return null;
    }

    /// <summary>
    /// Every lot whose underlying polylines then need to be (re-)located on a
    /// feature line and given the JSON elevation: the ordinary <see cref="Lot"/>
    /// output plus the <see cref="BlockLots.AdjacentLotElevationLots"/> supplement.
    /// </summary>
    internal static IEnumerable<Lot> LotsForFeatureLineElevation(BlockLots? blockLots)
    {
        if (blockLots is null)
        {
            yield break;
        }

        // Null lot lists are treated as empty, so either list may be absent without ending the
        // enumeration.
        if (blockLots.Lots is { } lots)
        {
            foreach (var lot in lots)
            {
                yield return lot;
            }
        }

        // Adjacent lots are yielded after the ordinary lots, so callers see the lot set's own lots
        // first.
        if (blockLots.AdjacentLotElevationLots is { } adjacent)
        {
            foreach (var lot in adjacent)
            {
                yield return lot;
            }
        }
    }

    /// <summary>
    /// True when the exported payload's own in-scene boundary (the zone/pond/
    /// exclusion BRL-001 polygon) is the surface boundary being elevated — only
    /// this scope opts in to <see cref="BlockLots.AdjacentLotElevationLots"/>.
    /// A pad/tabular lot export never does, even though a pad block also clips
    /// the long cut-slope/ditch breaklines of an overlapping zone surface: its
    /// reported outline is clipped to the lot itself and must not dig/raise that
    /// neighbouring surface to the pad elevation.
    /// </summary>
    internal static bool IsZoneLikeExportElevatingAdjacentLotLines(BlockLots? blockLots)
    {
        var supplement = blockLots?.AdjacentLotElevationLots;
        // An empty supplement opts out the same as a missing one, whatever the declared item type.
        if (supplement is null || supplement.Count == 0)
        {
            return false;
        }

        var itemType = blockLots!.ExportItemType;
        if (string.IsNullOrWhiteSpace(itemType))
        {
            // No declared scope (e.g. a legacy caller): keep the feature
            // reachable. New clients always declare it.
            return true;
        }

        // Any declared type other than these three, including pad or tabular, returns false; the
        // match ignores case.
        return string.Equals(itemType, "zone", StringComparison.OrdinalIgnoreCase)
            || string.Equals(itemType, "pond", StringComparison.OrdinalIgnoreCase)
            || string.Equals(itemType, "exclusion", StringComparison.OrdinalIgnoreCase);
    }
}
