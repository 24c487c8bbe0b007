/*
 * Checks an export request before any work starts and picks the lots whose FeatureLines get
 * elevations. Validate runs its checks in a fixed order and returns the first failure, or null
 * when the request may proceed. LotsForFeatureLineElevation streams the payload's own lots
 * followed by its adjacent-elevation lots. IsZoneLikeExportElevatingAdjacentLotLines tells whether
 * those adjacent lots should be elevated for this export type.
 */
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

internal static class ExportScopePolicy
{
    /// <summary>
    /// A null result means the request passed. Only the first failing check is reported, so a
    /// payload with null blockLots and a blank site yields just "missing_block_lots".
    /// </summary>
    internal static ExportResult Validate(BlockLots? blockLots, string? gradingSiteName, bool hasActiveDocument)
    {
        if (blockLots is null)
            return ExportResult.ValidationFailed("missing_block_lots", "The lot-set export payload is missing.");

        if (string.IsNullOrWhiteSpace(gradingSiteName))
            return ExportResult.ValidationFailed("missing_grading_site", "The grading site is missing.");

        if (blockLots.ExportSettings is null)
            return ExportResult.ValidationFailed("missing_export_settings", "The lot-set export settings are missing.");

        if (string.IsNullOrWhiteSpace(blockLots.Uuid))
            return ExportResult.ValidationFailed("missing_block_lots_uuid", "The lot-set UUID is missing.");

        // A missing active document goes through ExportResult.Failed with the extra
        // "request_validation" argument, not through ValidationFailed.
        return hasActiveDocument
            ? null
            : ExportResult.Failed(
                "active_document_unavailable",
                "The active AutoCAD document is unavailable.",
                "request_validation");
    }

    /// <summary>
    /// The sequence is lazy and runs only when enumerated. A null payload or null list adds
    /// nothing, and a lot in both lists is yielded twice.
    /// </summary>
    internal static IEnumerable<Lot> LotsForFeatureLineElevation(BlockLots? blockLots)
    {
        if (blockLots?.Lots != null)
            foreach (var lot in blockLots.Lots)
                yield return lot;

        if (blockLots?.AdjacentLotElevationLots != null)
            foreach (var lot in blockLots.AdjacentLotElevationLots)
                yield return lot;
    }

    /// <summary>
    /// True when <paramref name="blockLots"/> is an export that elevates
    /// FeatureLines belonging to <b>other</b> lots — a zone (phase boundary),
    /// pond or exclusion area, which enumerates the elevated lot's neighbours.
    /// </summary>
    internal static bool IsZoneLikeExportElevatingAdjacentLotLines(BlockLots? blockLots)
    {
        if (blockLots?.AdjacentLotElevationLots == null || blockLots.AdjacentLotElevationLots.Count == 0)
            return false;

        var type = blockLots.ExportItemType;
        // When adjacent lots exist but no type is given, the export is treated as zone-like.
        if (string.IsNullOrWhiteSpace(type))
            return true;

        // The type is compared without case to the enum member names, so "Pond" or "ZONE" match.
        return string.Equals(type, nameof(ExportableBlockLotSelectionType.zone), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, nameof(ExportableBlockLotSelectionType.pond), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(type, nameof(ExportableBlockLotSelectionType.exclusion), StringComparison.OrdinalIgnoreCase);
    }
}
