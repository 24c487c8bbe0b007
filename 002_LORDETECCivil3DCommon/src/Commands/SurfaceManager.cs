using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Configuration;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// A static class that handles the creation of surfaces in a Civil 3D drawing and applying labels to those surfaces.
    /// It provides methods to create a surface from feature lines and apply various labels, such as elevation points and drainage points.
    /// </summary>
    internal static class SurfaceManager
    {
        /// <summary>
        /// Creates a surface from feature lines and applies labels such as elevation points and drainage points.
        /// </summary>
        /// <param name="exportName">The surface name.</param>
        /// <param name="featureLines">The list of feature lines to use for surface creation.</param>
        /// <param name="blockLots">The block lots containing grading configuration.</param>
        /// <param name="idSite">The ObjectId of the site to add the surface to.</param>
        /// <param name="surfaceStyleName">Optional surface style name. Defaults to "lordetec_Surface_Style".</param>
        /// <param name="spotLabelStyleName">Optional spot label style name. Defaults to "lordetec_Spot_Style".</param>
        /// <param name="markerStyleName">Optional marker style name. Defaults to "lordetec_Marker_Style".</param>
        /// <param name="drainageMarkerStyleName">Optional drainage marker style name. Defaults to "lordetec_Drainage_Marker_Style".</param>
        /// <param name="slopeLabelStyleName">Optional slope label style name. Defaults to "lordetec_Slope_Style".</param>
        /// <param name="labelZoneSurfaces">Whether to label individual zone surfaces.</param>
        /// <param name="useZoneHighCentralPoints">Whether to generate the advanced high-central CoGo-point slope contour source for zone surfaces.</param>
        /// <param name="addZoneCogoPoints">Whether to also show the raw high-central CoGo points as an advanced diagnostic cleanup layer.</param>
        /// <param name="roadSurfaceObjectIds">Optional existing road surface ObjectIds. When supplied, their grading is densified into a derived ITIN lot-grading source (no new TIN surfaces are created).</param>
        /// <returns>The ObjectId of the created surface.</returns>
        internal static ObjectId CreateSurfaceAndApplyLabels(string exportName,
                                               IReadOnlyList<FeatureLineHandle> featureLines,
                                               BlockLots blockLots,
                                               ObjectId idSite,
                                               string surfaceStyleName = "lordetec_Surface_Style",
                                               string spotLabelStyleName = "lordetec_Spot_Style",
                                               string markerStyleName = "lordetec_Marker_Style",
                                               string drainageMarkerStyleName = "lordetec_Drainage_Marker_Style",
                                               string slopeLabelStyleName = "lordetec_Slope_Style",
                                               bool labelZoneSurfaces = false,
                                               bool useZoneHighCentralPoints = false,
                                               bool addZoneCogoPoints = false,
                                               IReadOnlyList<ObjectId> roadSurfaceObjectIds = null)
        {
            // Every failure other than a cancellation is logged and turned into ObjectId.Null, so
            // callers must treat a null id as "no surface" rather than expect an exception.
            // ExportCancelledException is rethrown so cancellation still unwinds the export.
            try
            {
                Document doc = DocumentManager.ActiveDocument;

                // Capture surface result and skipped breaklines from inside the transaction.
                ObjectId result;
                // These are assigned inside the transaction and read after it, so the warnings
                // below are reported only once the transaction has been disposed.
                IReadOnlyCollection<SurfaceBreaklineSkip> skippedBreaklines;
                IReadOnlyList<string> holeFailures;

                // Use an editor-visible logger for the CAD plugin-process surface path.
                var surfaceLogger = new EditorLogger(exportName, blockLots);

                PluginActivityTracker.RecordOperation("surface-export", "transaction-start", doc?.Name);
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "transaction-start"
                }, doc?.Name);
                // Reconcile, surface creation, manifest recording and the zone rebuild all share
                // this one transaction. The manifest helpers read TopTransaction, and Reconcile
                // throws when no transaction is open.
                using (TransactionContext context = TransactionContext.StartTransaction(doc, nameof(CreateSurfaceAndApplyLabels)))
                {
                    CivilDocument civilDocument = CivilApplication.ActiveDocument;
                    // Reconcile runs before any new surface exists. It erases this project's
                    // earlier surfaces whose owner id is no longer in ActiveProjectExportIds, and
                    // the surface about to be built is kept only if its own id is in that list.
                    SurfaceExportManifest.Reconcile(doc?.Database, civilDocument, blockLots?.ProjectId, blockLots?.ActiveProjectExportIds, surfaceLogger);
                    var gateway = new CivilSurfaceGateway(civilDocument, idSite, surfaceLogger);
                    // The surface names are "lordetec_surface_" or "lordetec_zonesurface_"
                    // followed by blockLots.Uuid. The manifest's name pattern only recognises them
                    // when Uuid is a canonical GUID, so a surface with any other Uuid is never
                    // recorded or reconciled. Null road ids are dropped and the rest are passed as
                    // handle strings.
                    SurfaceCreationResult surfaceResult = SurfaceManagerCore.CreateSurfaceAndApplyLabels(new SurfaceCreationRequest(
                        exportName,
                        featureLines,
                        blockLots,
                        new StyleNames(surfaceStyleName, spotLabelStyleName, markerStyleName, drainageMarkerStyleName, slopeLabelStyleName),
                        new LabelSettings(blockLots.ExportSettings.SurfaceElevationPoints, blockLots.ExportSettings.DrainageLabels, blockLots.ExportSettings.SurfaceSlopeLabels),
                        "lordetec_surface_" + blockLots.Uuid,
                        "lordetec_zonesurface_" + blockLots.Uuid,
                        new JArrayRingSource(blockLots.LotSetPolygon),
                        labelZoneSurfaces,
                        useZoneHighCentralPoints,
                        addZoneCogoPoints,
                        (roadSurfaceObjectIds ?? new List<ObjectId>()).Where(id => !id.IsNull).Select(id => id.Handle.ToString()).ToList()),
                        gateway,
                        surfaceLogger);
                    // Record runs after creation so the surfaces built by this export appear in
                    // the manifest. It replaces this project's entries with the owners of the
                    // surfaces that still exist, and it leaves other projects' entries alone.
                    SurfaceExportManifest.Record(doc?.Database, civilDocument, blockLots.ProjectId, blockLots.ActiveProjectExportIds, surfaceLogger);
                    // A failed zone rebuild is only logged. It does not undo the main surface or
                    // the manifest written above, because Complete() is still reached.
                    try
                    {
                        // The rebuild is skipped when no feature line elevation was reconciled in
                        // this export. Zone surfaces built in this run are passed in as
                        // builtThisRun so they are not rebuilt a second time.
                        if (global::Commands.Production.GradingStateManager.ReconciledFeatureLineIds.Count == 0)
                        {
                            surfaceLogger.Info("\nSurface step: zone-surfaces-rebuild-skipped. No feature line changed elevation in this export.");
                        }
                        else
                        {
                        SurfaceExportManifest.RebuildZoneSurfaces(
                            doc?.Database,
                            civilDocument,
                            blockLots.ProjectId,
                            ZoneStateManager.ZoneSurfaces.TryGetValue(exportName, out var customZoneSurfaces)
                                ? customZoneSurfaces.Select(CivilSurfaceGateway.UnwrapSurface).ToList()
                                : new List<ObjectId>(),
                            surfaceLogger);
                        }
                    }
                    catch (Exception ex)
                    {
                        surfaceLogger.Info($"\nSurface step: zone-surfaces-rebuild-failed. {ex.GetType().Name}: {ex.Message}");
                    }

                    // A failed result still commits the transaction, so the manifest and any
                    // reconciliation removals persist even when no main surface is returned.
                    result = surfaceResult.IsSuccess ? CivilSurfaceGateway.UnwrapSurface(surfaceResult.MainSurface) : ObjectId.Null;
                    // This copies the skip list now, while the gateway is still in scope inside
                    // the transaction.
                    skippedBreaklines = gateway.SkippedBreaklines.ToList();
                    holeFailures = surfaceResult.HoleFailures;
                    context.Complete();
                }
                PluginActivityTracker.RecordOperation("surface-export", "transaction-complete", doc?.Name);
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "transaction-complete"
                }, doc?.Name);
                surfaceLogger.Info("\nSurface step: transaction-complete.");

                // Regenerate the editor once after the surface transaction has committed.
                try
                {
                    surfaceLogger.Info("\nSurface step: regen-start.");
                    // The regen runs after commit so the editor draws the committed surfaces. Its
                    // failure is logged and does not fail the export.
                    doc?.Editor?.Regen();
                    surfaceLogger.Info("\nSurface step: regen-complete.");
                }
                catch (Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nRegen after surface creation failed: {ex.Message}");
                    surfaceLogger.Info($"\nSurface step: regen-failed. Error: {ex.Message}");
                }

                // Skipped breaklines are only warnings. Uncut holes are reported as errors, yet
                // the surface id is still returned.
                if (skippedBreaklines.Count > 0)
                {
                    string noun = skippedBreaklines.Count == 1 ? "breakline" : "breaklines";
                    string details = string.Join("; ", skippedBreaklines.Select(skipped => $"{skipped.Name} ({skipped.Handle}, {skipped.Reason})"));
                    surfaceLogger.Info($"\nWARNING: CAD export completed with {skippedBreaklines.Count} skipped surface {noun}: {details}.\n");
                }

                if (holeFailures.Count > 0)
                {
                    string holeNoun = holeFailures.Count == 1 ? "hole was" : "holes were";
                    surfaceLogger.Info($"\nERROR: {holeFailures.Count} pond/exclusion {holeNoun} not cut into the surface: {string.Join("; ", holeFailures)}.\n");
                }

                return result;
            }
            catch (ExportCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginActivityTracker.RecordOperation("surface-export", "failed");
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "failed",
                    ["message"] = ex.Message
                });
                GradingFeatureLinesLogger.Debug($"\nError in CreateSurfaceAndApplyLabels: {ex.Message}");
                WebView2InitLogger.Instance.LogMessage($"[CAD Export][surface] export={exportName ?? "unknown"} failed", ex);
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// This logger sends milestone messages to the editor command line and the web log, and
        /// sends every message to the debug file log. A trace event is also pushed over the
        /// WebSocket, but only when CFB_E2E_CAD_EXPORT_TRACE is exactly "1".
        /// </summary>
        private sealed class EditorLogger : ISurfaceLogger
        {
            private readonly string _exportName;
            private readonly BlockLots _blockLots;

            public EditorLogger(string exportName, BlockLots blockLots)
            {
                _exportName = exportName;
                _blockLots = blockLots;
            }

            public void Info(string message)
            {
                // Only mirror bounded high-level milestones.
                // Per-batch progress remains in the content log.
                string normalized = message?.Trim() ?? string.Empty;
                // Per-batch breakline messages are held back from the editor and the web log so
                // that large exports do not flood the command line.
                if (!normalized.StartsWith(
                        "Surface step: breaklines-batch-",
                        StringComparison.Ordinal))
                {
                    DocumentManager.ActiveDocument?.Editor?.WriteMessage(message);

                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export][surface] export={_exportName ?? "unknown"} " +
                        $"lotSet={_blockLots?.LotSetId ?? "unknown"} {normalized}");
                }

                // Keep the verbose diagnostics in the plugin file log.
                GradingFeatureLinesLogger.Debug(message);

                if (Environment.GetEnvironmentVariable("CFB_E2E_CAD_EXPORT_TRACE") != "1")
                {
                    return;
                }

                var webSocketServer = global::Core.WebSocketServerManager.Server;
                webSocketServer?.SendProgress(
                    "ExportToCadTrace",
                    null,
                    new Dictionary<string, object>
                    {
                        ["step"] = $"surface:{normalized}",
                        ["surfaceMessage"] = normalized,
                        ["exportName"] = _exportName ?? "unknown",
                        ["blockLotsUuid"] = _blockLots?.Uuid,
                        ["lotSetId"] = _blockLots?.LotSetId,
                        ["exportSessionId"] = _blockLots?.ExportSessionId,
                        ["lotCount"] = _blockLots?.Lots?.Count ?? 0
                    });
            }
        }
    }
}
