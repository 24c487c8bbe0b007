/*
 * Gathers drawing data into a ProjectLayers snapshot: curve layer names, surface names, site
 * names, corridor feature line code names, a property line list copied from the curve list, the
 * drawing's file name and a persistent file id. Each list starts as a single empty entry and is
 * filled in its own try block. A failure is logged at Info level and leaves only that list as the
 * lone empty entry, while the other lists still fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LogLevel = LORDETEC.Civil3D.Common.Loggers.LogLevel;

namespace LORDETEC.Civil3D.Common.Services;

public static class ProjectLayersSnapshotService
{
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    public static ProjectLayers Build(Document? doc)
    {
        // --- Curve layers ---
        var curveNames = new List<string> { "" };
        try
        {
            var allLayers = LayerManager.GetAllLayerNames();
            // Curve layers are the union of all named layers, every layer listed for block
            // references, and the block-reference dictionary's keys. Duplicates are removed
            // ignoring case, and empty names are dropped.
            var set = new HashSet<string>(allLayers?.Where(n => !string.IsNullOrEmpty(n)) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            var blockLayers = LayerManager.GetBlockReferenceLayers();
            if (blockLayers != null)
            {
                foreach (var layerList in blockLayers.Values)
                    foreach (var l in layerList.Where(l => !string.IsNullOrEmpty(l)))
                        set.Add(l);
                foreach (var l in blockLayers.Keys.Where(l => !string.IsNullOrEmpty(l)))
                    set.Add(l);
            }

            // The list is replaced only here, after a case-insensitive sort, so an exception
            // earlier in the block keeps the one-entry list rather than a partial one.
            curveNames = set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).Prepend("").ToList();
        }
        catch (Exception ex)
        {
            _logger.LogMessage($"ProjectLayersSnapshotService: failed to get curve layers: {ex.Message}",
                LogLevel.Info);
        }

        // --- Surface names ---
        var surfaceNames = new List<string> { "" };
        try
        {
            var surfaces = LayerManager.GetSurfaceNames();
            if (surfaces != null)
                surfaceNames = surfaces.Prepend("").ToList();
        }
        catch (Exception ex)
        {
            _logger.LogMessage($"ProjectLayersSnapshotService: failed to get surface names: {ex.Message}",
                LogLevel.Info);
        }

        // --- Site names ---
        var siteNames = new List<string> { "" };
        try
        {
            var siteManager = new SiteManager();
            // An empty site collection leaves the single empty entry, the same as null.
            if (siteManager.SiteNames?.Any() == true)
                siteNames = siteManager.SiteNames.Prepend("").ToList();
        }
        catch (Exception ex)
        {
            _logger.LogMessage($"ProjectLayersSnapshotService: failed to get sites: {ex.Message}",
                LogLevel.Info);
        }

        // --- Corridor feature line names ---
        var corridorNames = new List<string> { "" };
        try
        {
            var names = LayerManager.GetCorridorFeatureLineCodeNames();
            if (names != null)
                corridorNames = names.Prepend("").ToList();
        }
        catch (Exception ex)
        {
            _logger.LogMessage($"ProjectLayersSnapshotService: failed to get corridor names: {ex.Message}",
                LogLevel.Info);
        }

        // --- Property line feature line names (same layers as curves, excluding corridors) ---
        var propertyNames = new List<string>(curveNames);

        // With no document the name falls back to "drawing"; a name such as "plan.dwg" becomes
        // "plan".
        var drawingFilename = Path.GetFileNameWithoutExtension(doc?.Name ?? "drawing");
        var persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(doc);
        // This is read after the get-or-create call and is true only when GetPersistentFileId then
        // returns a non-empty id.
        var shouldSave = !string.IsNullOrEmpty(PersistentFileIdService.GetPersistentFileId(doc));

        return new ProjectLayers(
            curveNames,
            surfaceNames,
            siteNames,
            corridorNames,
            drawingFilename,
            persistentFileId,
            shouldSave,
            propertyNames);
    }
}
