/*
 * Turns off every layer outside a requested set and later restores the earlier on/off state,
 * tracked per drawing Database. IsolateLayers records each layer's visibility only the first time
 * it runs for a database, so repeated isolation keeps the original snapshot. UnisolateLayer
 * replays that snapshot and then discards it, and IsIsolated reports whether a snapshot is held.
 * Both write through WithoutUndoRecording and SetLayerOff inside a transaction, regenerate the
 * editor and record an event with Civil3dE2EEventSink.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Manages isolation and restoration of layer visibility states.
    /// </summary>
    internal static class LayerIsolationManager
    {
        /// <summary>
        /// Maps each database to a table of layer names and whether each layer was on before the
        /// first isolation. An entry exists only between IsolateLayers and UnisolateLayer for that
        /// database.
        /// </summary>
        private static Dictionary<Database, Dictionary<string, bool>> _docLayerStates = new Dictionary<Database, Dictionary<string, bool>>();

        /// <summary>
        /// Isolates specific layers by turning off all others.
        /// </summary>
        internal static void IsolateLayers(Document doc, IEnumerable<string> layerNames)
        {
            if (doc == null || layerNames == null)
                return;

            // Names are trimmed, blank ones dropped, and duplicates that differ only in case
            // collapsed to the first one seen, so "Grading " and "grading" become the single entry
            // Grading.
            var targetLayers = layerNames
                .Where(layerName => !string.IsNullOrWhiteSpace(layerName))
                .Select(layerName => layerName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (targetLayers.Count == 0)
                return;

            var targetSet = new HashSet<string>(targetLayers, StringComparer.OrdinalIgnoreCase);
            var matchedLayers = new List<string>();
            var hiddenLayerCount = 0;

            var db = doc.Database;
            var ed = doc.Editor;

            WithoutUndoRecording(db, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                    // Runs before the snapshot and the on/off pass, so the plan and model display
                    // layers of feature lines on a requested layer join the set and stay visible.
                    IncludeFeatureLineDisplayLayers(db, tr, targetSet);

                    // The snapshot is taken only when none exists. A second isolation before
                    // restoring leaves the first snapshot in place, so restoring returns to the
                    // state before the first call.
                    if (!_docLayerStates.ContainsKey(db))
                    {
                        _docLayerStates[db] = new Dictionary<string, bool>();
                        foreach (ObjectId layerId in layerTable)
                        {
                            var layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                            _docLayerStates[db][layer.Name] = !layer.IsOff;
                        }
                    }

                    foreach (ObjectId layerId in layerTable)
                    {
                        var layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                        // Membership is case-insensitive because the set uses OrdinalIgnoreCase;
                        // matched names are recorded as the layer table spells them.
                        var shouldBeOn = targetSet.Contains(layer.Name);
                        SetLayerOff(layer, !shouldBeOn);
                        if (shouldBeOn)
                        {
                            matchedLayers.Add(layer.Name);
                        }
                        else
                        {
                            hiddenLayerCount++;
                        }
                    }
                    tr.Commit();
                }
            });

            // Regen redraws the drawing so the changed layer visibility shows on screen.
            ed.Regen();

            GradingFeatureLinesLogger.Debug($"\nLayers isolated: {string.Join(", ", targetLayers)}");
            Civil3dE2EEventSink.Record("layer-isolation-applied", doc, new Dictionary<string, object>
            {
                { "requestedLayers", targetLayers },
                { "matchedLayers", matchedLayers },
                { "missingLayers", targetLayers.Where(layer => !matchedLayers.Contains(layer, StringComparer.OrdinalIgnoreCase)).ToList() },
                { "hiddenLayerCount", hiddenLayerCount }
            });
        }

        internal static bool IsIsolated(Document doc)
        {
            return doc != null && _docLayerStates.ContainsKey(doc.Database);
        }

        private static void WithoutUndoRecording(Database db, Action write)
        {
            // Undo recording is switched off only if it was on, and the finally block switches it
            // back even when the write throws, so the layer toggles are not recorded for undo.
            var undoWasEnabled = db.UndoRecording;
            if (undoWasEnabled)
            {
                db.DisableUndoRecording(true);
            }

            try
            {
                write();
            }
            finally
            {
                if (undoWasEnabled)
                {
                    db.DisableUndoRecording(false);
                }
            }
        }

        private static void SetLayerOff(LayerTableRecord layer, bool isOff)
        {
            // Layers already in the wanted state stay open for read; only an actual change
            // upgrades the record to write.
            if (layer.IsOff == isOff)
                return;

            layer.UpgradeOpen();
            layer.IsOff = isOff;
        }

        private static void IncludeFeatureLineDisplayLayers(Database db, Transaction tr, HashSet<string> targetLayers)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId objectId in modelSpace)
            {
                // Only model space is scanned; entities that are not feature lines come back null
                // from the cast and are skipped.
                var featureLine = tr.GetObject(objectId, OpenMode.ForRead, false) as FeatureLine;
                if (featureLine == null || !targetLayers.Contains(featureLine.Layer))
                    continue;

                if (featureLine.StyleId.IsNull)
                    continue;

                var style = tr.GetObject(featureLine.StyleId, OpenMode.ForRead, false) as FeatureLineStyle;
                if (style == null)
                    continue;

                AddDisplayLayer(style.GetFeatureLineDisplayStylePlan(), targetLayers);
                AddDisplayLayer(style.GetFeatureLineDisplayStyleModel(), targetLayers);
            }
        }

        private static void AddDisplayLayer(DisplayStyle displayStyle, HashSet<string> targetLayers)
        {
            if (displayStyle != null && !string.IsNullOrWhiteSpace(displayStyle.Layer))
            {
                targetLayers.Add(displayStyle.Layer.Trim());
            }
        }

        /// <summary>
        /// Restores layers to their previous visibility state and regenerates the drawing.
        /// </summary>
        internal static void UnisolateLayer(Document doc)
        {
            if (doc == null || !_docLayerStates.ContainsKey(doc.Database))
                return;

            var db = doc.Database;
            var ed = doc.Editor;

            WithoutUndoRecording(db, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var savedState = _docLayerStates[db];
                    // Only layers present in the snapshot are touched, so layers created after
                    // isolation keep whatever state they have.
                    foreach (ObjectId layerId in layerTable)
                    {
                        var layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                        if (savedState.TryGetValue(layer.Name, out var wasOn))
                        {
                            SetLayerOff(layer, !wasOn);
                        }
                    }
                    tr.Commit();
                }
            });

            ed.Regen();

            GradingFeatureLinesLogger.Debug("\nLayers restored to previous state.");
            Civil3dE2EEventSink.Record("layer-isolation-restored", doc, new Dictionary<string, object>
            {
                { "restoredLayerCount", _docLayerStates[db].Count }
            });

            // Removed last, after the event has read the snapshot size; this makes IsIsolated
            // false again for this database.
            _docLayerStates.Remove(db);
        }
    }
}
