/*
 * Creates an export's surface and labels inside one drawing transaction, and keeps a record in the
 * drawing of which project owns which surfaces. CreateSurfaceAndApplyLabels first calls
 * SurfaceExportManifest.Reconcile to erase surfaces recorded for the project whose owner GUID is
 * no longer among the active exports. It then passes the request to SurfaceManagerCore through a
 * CivilSurfaceGateway, calls Record to rewrite the project's manifest entries, and may rebuild
 * zone surfaces before completing the transaction. The manifest methods work through the
 * database's top transaction, so they run while that transaction is open. Progress text goes
 * through EditorLogger to the command line, the WebView2InitLogger, the debug log and, when
 * enabled, a WebSocket trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using ApplicationObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Entry point that wraps the core surface build in a drawing transaction, manifest
    /// bookkeeping, tracking breadcrumbs and user-facing warnings.
    /// </summary>
    internal static class SurfaceManager
    {
        /// <summary>
        /// Returns the main surface's ObjectId, or ObjectId.Null when creation did not succeed or
        /// any exception other than ExportCancelledException was thrown. Cancellation passes
        /// through to the caller unchanged.
        /// </summary>
        internal static ApplicationObjectId CreateSurfaceAndApplyLabels(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            BlockLots blockLots,
            ApplicationObjectId idSite,
            string surfaceStyleName = "lordetec_Surface_Style",
            string spotLabelStyleName = "lordetec_Spot_Style",
            string markerStyleName = "lordetec_Marker_Style",
            string drainageMarkerStyleName = "lordetec_Drainage_Marker_Style",
            string slopeLabelStyleName = "lordetec_Slope_Style",
            bool labelZoneSurfaces = false,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false,
            IReadOnlyList<ApplicationObjectId> roadSurfaceObjectIds = null)
        {
            try
            {
                Document dwg = DocumentManager.ActiveDocument;
                ApplicationObjectId surfaceId;
                IReadOnlyCollection<SurfaceBreaklineSkip> skippedBreaklines;
                IReadOnlyList<string> holeFailures;
                // One logger instance is shared by the manifest calls, the gateway and the core,
                // so every step's message carries the same export name and lot set.
                var editorLogger = new EditorLogger(exportName, blockLots);
                // The start is recorded before the transaction opens, so a crash inside the
                // transaction still leaves a "transaction-start" marker with no matching
                // "transaction-complete".
                PluginActivityTracker.RecordOperation("surface-export", "transaction-start", dwg?.Name);
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "transaction-start"
                }, dwg?.Name);

                using (TransactionContext transaction = TransactionContext.StartTransaction(dwg, "CreateSurfaceAndApplyLabels"))
                {
                    CivilDocument civilDocument = CivilApplication.ActiveDocument;
                    // Runs before any surface is created, so the only surfaces it can erase are
                    // ones that already existed. blockLots is dereferenced null-safely here, but a
                    // null blockLots throws at the ExportSettings access below and ends in the
                    // outer catch.
                    SurfaceExportManifest.Reconcile(
                        dwg?.Database,
                        civilDocument,
                        blockLots?.ProjectId,
                        blockLots?.ActiveProjectExportIds,
                        editorLogger);

                    var surfaceGateway = new CivilSurfaceGateway(
                        civilDocument,
                        idSite,
                        editorLogger);
                    SurfaceCreationResult creation = SurfaceManagerCore.CreateSurfaceAndApplyLabels(
                        new SurfaceCreationRequest(
                            exportName,
                            featureLines,
                            blockLots,
                            new StyleNames(
                                surfaceStyleName,
                                spotLabelStyleName,
                                markerStyleName,
                                drainageMarkerStyleName,
                                slopeLabelStyleName),
                            new LabelSettings(
                                blockLots.ExportSettings.SurfaceElevationPoints,
                                blockLots.ExportSettings.DrainageLabels,
                                blockLots.ExportSettings.SurfaceSlopeLabels),
                            "lordetec_surface_" + blockLots.Uuid,
                            "lordetec_zonesurface_" + blockLots.Uuid,
                            new JArrayRingSource(blockLots.LotSetPolygon),
                            labelZoneSurfaces,
                            useZoneHighCentralPoints,
                            addZoneCogoPoints,
                            (roadSurfaceObjectIds ?? new List<ApplicationObjectId>())
                                .Where(id => !id.IsNull)
                                .Select(id => id.Handle.ToString())
                                .ToList()),
                        surfaceGateway,
                        editorLogger);
                    // Runs after creation, so surfaces created by this export are included in the
                    // project's recorded inventory.
                    SurfaceExportManifest.Record(
                        dwg?.Database,
                        civilDocument,
                        blockLots.ProjectId,
                        blockLots.ActiveProjectExportIds,
                        editorLogger);
                    // A failure while rebuilding zone surfaces is caught and logged, so it never
                    // prevents transaction.Complete() from being reached.
                    try
                    {
                        // Zone surfaces are rebuilt only when the grading step reported at least
                        // one feature line whose elevation changed in this export.
                        if (global::Commands.Production.GradingStateManager.ReconciledFeatureLineIds.Count == 0)
                        {
                            editorLogger.Info("\nSurface step: zone-surfaces-rebuild-skipped. No feature line changed elevation in this export.");
                        }
                        else
                        {
                            List<SurfaceHandle> zones;
                            SurfaceExportManifest.RebuildZoneSurfaces(
                                dwg?.Database,
                                civilDocument,
                                blockLots.ProjectId,
                                ZoneStateManager.ZoneSurfaces.TryGetValue(exportName, out zones)
                                    ? zones.Select(CivilSurfaceGateway.UnwrapSurface).ToList()
                                    : new List<ApplicationObjectId>(),
                                editorLogger);
                        }
                    }
                    catch (Exception ex)
                    {
                        editorLogger.Info("\nSurface step: zone-surfaces-rebuild-failed. " + ex.GetType().Name + ": " + ex.Message);
                    }
                    // The surface id, skipped breaklines and hole failures are copied into locals
                    // here, so the reporting after the using block does not depend on objects from
                    // inside the transaction.
                    surfaceId = creation.IsSuccess
                        ? CivilSurfaceGateway.UnwrapSurface(creation.MainSurface)
                        : ApplicationObjectId.Null;
                    skippedBreaklines = surfaceGateway.SkippedBreaklines.ToList();
                    holeFailures = creation.HoleFailures;
                    // Reached only when every step above succeeded. An exception skips it and
                    // leaves the using block without completion.
                    transaction.Complete();
                }
                PluginActivityTracker.RecordOperation("surface-export", "transaction-complete", dwg?.Name);
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "transaction-complete"
                }, dwg?.Name);
                editorLogger.Info("\nSurface step: transaction-complete.");

                try
                {
                    editorLogger.Info("\nSurface step: regen-start.");
                    // Regen runs after the transaction has ended, so the redrawn view reflects the
                    // committed changes. A regen failure is only logged and does not change the
                    // returned id.
                    dwg?.Editor?.Regen();
                    editorLogger.Info("\nSurface step: regen-complete.");
                }
                catch (Exception regenEx)
                {
                    GradingFeatureLinesLogger.Debug($"\nRegen after surface creation failed: {regenEx.Message}");
                    editorLogger.Info($"\nSurface step: regen-failed. Error: {regenEx.Message}");
                }

                if (skippedBreaklines.Count > 0)
                {
                    // The noun follows the count: 1 gives "1 skipped surface breakline", and 3
                    // gives "3 skipped surface breaklines".
                    string noun = skippedBreaklines.Count == 1 ? "breakline" : "breaklines";
                    string details = string.Join("; ", skippedBreaklines.Select(skipped =>
                        $"{skipped.Name} ({skipped.Handle}, {skipped.Reason})"));
                    editorLogger.Info($"\nWARNING: CAD export completed with {skippedBreaklines.Count} skipped surface {noun}: {details}.\n");
                }

                // Hole failures are reported as an ERROR but do not alter the result. The surface
                // id is still returned.
                if (holeFailures.Count > 0)
                {
                    string noun = holeFailures.Count == 1 ? "hole was" : "holes were";
                    editorLogger.Info($"\nERROR: {holeFailures.Count} pond/exclusion {noun} not cut into the surface: " +
                        $"{string.Join("; ", holeFailures)}.\n");
                }

                return surfaceId;
            }
            catch (Exception ex) when (!(ex is Cancellation.Export.ExportCancelledException))
            {
                PluginActivityTracker.RecordOperation("surface-export", "failed");
                // This failure breadcrumb carries no document name, unlike the start and
                // completion breadcrumbs.
                Civil3dE2EEventSink.RecordCrashBreadcrumb("plugin-operation", new Dictionary<string, object>
                {
                    ["operation"] = "surface-export",
                    ["stage"] = "failed",
                    ["message"] = ex.Message
                });
                GradingFeatureLinesLogger.Debug($"\nError in CreateSurfaceAndApplyLabels: {ex.Message}");
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][surface] export={exportName ?? "unknown"} failed",
                    ex);
                return ApplicationObjectId.Null;
            }
        }

        /// <summary>
        /// Adapter that sends surface progress text to the AutoCAD command line and the logs,
        /// tagged with this export's name and lot set.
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

            /// <summary>
            /// The message is trimmed for the prefix test and for the structured logs, but the
            /// editor receives it untrimmed, so leading newlines still separate command-line
            /// output.
            /// </summary>
            public void Info(string message)
            {
                string normalized = message?.Trim() ?? string.Empty;
                // Routine batch markers are hidden from the editor and the WebView2 log but still
                // reach the debug log and the trace. For example, "\nSurface step:
                // breaklines-batch-2" starts with the prefix once it is trimmed.
                bool suppressRoutineBatchMarker =
                    normalized.StartsWith("Surface step: breaklines-batch-", StringComparison.Ordinal);
                if (!suppressRoutineBatchMarker)
                {
                    DocumentManager.ActiveDocument?.Editor?.WriteMessage(message);

                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export][surface] export={_exportName ?? "unknown"} lotSet={_blockLots?.LotSetId ?? "unknown"} {normalized}");
                }
                GradingFeatureLinesLogger.Debug(message);

                // The WebSocket trace is sent only when the environment variable is exactly "1"
                // and a server instance exists. Otherwise the method returns after the debug log.
                if (Environment.GetEnvironmentVariable("CFB_E2E_CAD_EXPORT_TRACE") != "1")
                {
                    return;
                }

                var server = global::Core.WebSocketServerManager.Server;
                if (server == null)
                {
                    return;
                }

                // Each message becomes one ExportToCadTrace progress event. Missing lot-set values
                // are sent as null, and a missing lot list reports lotCount 0.
                server.SendProgress(
                    "ExportToCadTrace",
                    null,
                    new Dictionary<string, object>
                    {
                        ["step"] = "surface:" + normalized,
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

    /// <summary>
    /// Records in the drawing which project owns each exported surface, and uses
    /// that record to remove stale surfaces and rebuild zone surfaces.
    /// </summary>
    internal static class SurfaceExportManifest
    {
        /// <summary>
        /// The manifest is stored as an Xrecord at NamedObjectsDictionary → "LORDETEC" →
        /// "SurfaceExportManifest".
        /// </summary>
        private const string LordetecKey = "LORDETEC";
        private const string ManifestKey = "SurfaceExportManifest";

        /// <summary>
        /// The name must be "lordetec_surface_" or "lordetec_zonesurface_" followed by a version
        /// 1–5 GUID, optionally with "_suffix". The match ignores case.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex CanonicalSurfaceName =
            new System.Text.RegularExpressions.Regex(
                @"^lordetec_(?:zone)?surface_(?<id>[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12})(?:_.+)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
                    | System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns the GUID from a canonical surface name, keeping the name's casing, or null for a
        /// null or non-matching name. For example,
        /// "lordetec_zonesurface_aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa_north" yields
        /// "aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa".
        /// </summary>
        internal static string TryGetOwnerId(string surfaceName)
        {
            var match = CanonicalSurfaceName.Match(surfaceName ?? string.Empty);
            return match.Success ? match.Groups["id"].Value : null;
        }

        /// <summary>
        /// Rebuilds only zone surfaces owned by this project, skipping the surfaces
        /// built in this run.
        /// </summary>
        internal static int RebuildZoneSurfaces(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<ApplicationObjectId> builtThisRun,
            ISurfaceLogger log)
        {
            // A project id that is not a GUID, or a missing database or document, makes the method
            // a no-op returning 0.
            string normalizedProjectId = NormalizeGuid(projectId);
            if (database == null || civilDocument == null || normalizedProjectId == null)
            {
                return 0;
            }

            // Unlike Reconcile, a missing top transaction here is not an error. The method simply
            // rebuilds nothing.
            Transaction transaction = database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                return 0;
            }

            // The owned set comes from the stored manifest entries for this project. With no
            // entries recorded for the project, nothing is rebuilt.
            HashSet<string> ownedSurfaceIds = SurfaceManagerCore.GetOwnedSurfaceIds(
                normalizedProjectId,
                ReadManifestEntries(database, transaction));
            if (ownedSurfaceIds.Count == 0)
            {
                return 0;
            }

            var excluded = new HashSet<ApplicationObjectId>(
                builtThisRun ?? Enumerable.Empty<ApplicationObjectId>());
            int rebuilt = 0;
            int failed = 0;
            foreach (ApplicationObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                // Ids built in this run and objects that are not TIN surfaces are skipped. Erased
                // objects are not opened, because GetObject is called with openErased false.
                if (excluded.Contains(surfaceId) ||
                    !(transaction.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                // A surface qualifies only if its name is canonical, its owner GUID is in the
                // project's owned set, and the name contains "_zonesurface_". Main surfaces with
                // the same owner are never rebuilt here.
                if (ownerId == null ||
                    !ownedSurfaceIds.Contains(ownerId) ||
                    surface.Name.IndexOf("_zonesurface_", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Each surface is upgraded to write mode and rebuilt on its own. A failure is
                // counted and logged, and the loop moves on to the next surface.
                try
                {
                    surface.UpgradeOpen();
                    surface.Rebuild();
                    rebuilt++;
                }
                catch (Exception ex)
                {
                    failed++;
                    log?.Info(
                        "\nSurface step: zone-surface-rebuild-failed. Name: " +
                        surface.Name + ", " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The summary is logged only when at least one rebuild was attempted. The return value
            // counts successes only.
            if (rebuilt > 0 || failed > 0)
            {
                log?.Info($"\nSurface step: zone-surfaces-rebuilt. Rebuilt: {rebuilt}, Failed: {failed}.");
            }
            return rebuilt;
        }

        /// <summary>
        /// Removes only previously recorded surfaces for this project that were not
        /// in this export.
        /// </summary>
        internal static int Reconcile(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            // Active export ids are kept only if they parse as GUIDs and are compared without
            // regard to case. An empty result skips reconciliation, so an export with no valid
            // active ids never erases anything.
            string normalizedProjectId = NormalizeGuid(projectId);
            HashSet<string> activeIds = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>()).Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            if (database == null || civilDocument == null || normalizedProjectId == null || activeIds.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: missing project or active export inventory.");
                return 0;
            }

            // Here a missing transaction throws rather than returning, because Erase below needs
            // an open transaction.
            Transaction transaction = database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                throw new InvalidOperationException("Surface reconciliation requires the active export transaction.");
            }

            HashSet<string> ownedSurfaceIds = SurfaceManagerCore.GetOwnedSurfaceIds(
                normalizedProjectId,
                ReadManifestEntries(database, transaction));
            if (ownedSurfaceIds.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: no surfaces recorded for this project.");
                return 0;
            }

            var removed = new List<string>();
            foreach (ApplicationObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                if (!(transaction.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                // A surface is erased only when its owner GUID is recorded for this project and is
                // not active. For example, with owned {A, B} and active {A}, a B surface is
                // erased, an A surface is kept, and a surface owned by C from another project is
                // kept.
                if (ownerId == null || activeIds.Contains(ownerId) || !ownedSurfaceIds.Contains(ownerId))
                {
                    continue;
                }

                // The name is captured before Erase so it can still be logged and added to the
                // removed list afterwards.
                string surfaceName = surface.Name;
                surface.UpgradeOpen();
                surface.Erase();
                removed.Add($"{surfaceName}|{surfaceId.Handle}|{ownerId}");
                log?.Info($"\nSurface step: reconciliation-removed. Name: {surfaceName}, Owner: {ownerId}.");
            }

            // The completion line is logged even when nothing was removed, so the trace always
            // shows that reconciliation ran.
            log?.Info(
                $"\nSurface step: reconciliation-complete. ActiveIds: {activeIds.Count}, " +
                $"Removed: {removed.Count}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb("surface-reconciliation", new Dictionary<string, object>
            {
                ["projectId"] = projectId ?? string.Empty,
                ["activeExportIdCount"] = activeIds.Count,
                ["removedCount"] = removed.Count,
                ["removedSurfaces"] = removed
            });
            // The breadcrumb lists each removed surface as "name|handle|owner", and the method
            // returns how many were erased.
            return removed.Count;
        }

        /// <summary>
        /// Records the drawing's surfaces from the active exports as owned by the project,
        /// replacing that project's previous entries and keeping those of other projects.
        /// </summary>
        internal static void Record(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            // Without a transaction, a document, a GUID project id or at least one GUID-valued
            // active export id, the method returns without touching the manifest.
            Transaction transaction = database?.TransactionManager?.TopTransaction;
            string projectKey = NormalizeGuid(projectId);
            HashSet<string> activeIds = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>()).Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            if (transaction == null || civilDocument == null || projectKey == null || activeIds.Count == 0)
            {
                return;
            }

            // The named-objects dictionary is opened for write before it is known whether the
            // LORDETEC entry exists, because it may have to be added.
            var namedObjects = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary lordetecDictionary;
            if (namedObjects.Contains(LordetecKey))
            {
                lordetecDictionary = (DBDictionary)transaction.GetObject(
                    namedObjects.GetAt(LordetecKey), OpenMode.ForWrite);
            }
            else
            {
                // The new dictionary is added to the transaction only after SetAt succeeds. If
                // either call throws, the object is disposed before the exception is rethrown.
                var created = new DBDictionary();
                try
                {
                    namedObjects.SetAt(LordetecKey, created);
                    transaction.AddNewlyCreatedDBObject(created, true);
                    lordetecDictionary = created;
                }
                catch
                {
                    created.Dispose();
                    throw;
                }
            }

            var mergedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Xrecord manifest;
            if (lordetecDictionary.Contains(ManifestKey))
            {
                manifest = (Xrecord)transaction.GetObject(
                    lordetecDictionary.GetAt(ManifestKey), OpenMode.ForWrite);
                // Existing entries are carried over only if they parse and belong to another
                // project. This project's old entries and any entry that fails to parse are
                // dropped, and they disappear when Data is replaced below.
                foreach (string entry in ReadManifestEntries(manifest).Where(entry =>
                    SurfaceManagerCore.TryParseSurfaceManifestEntry(entry, out string ownerProjectId, out _) &&
                    !ownerProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase)))
                {
                    // Preserve every project's exact surface ownership, but remove the
                    // selected project's previous inventory because exports can change.
                    mergedEntries.Add(entry);
                }
            }
            else
            {
                // Same create-then-register pattern as the dictionary above, with the new Xrecord
                // disposed if registration fails.
                var created = new Xrecord();
                try
                {
                    lordetecDictionary.SetAt(ManifestKey, created);
                    transaction.AddNewlyCreatedDBObject(created, true);
                    manifest = created;
                }
                catch
                {
                    created.Dispose();
                    throw;
                }
            }

            int recorded = 0;
            var surfaceEntries = new List<string>();
            foreach (ApplicationObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                // Any surface in the drawing whose canonical owner GUID is active is recorded,
                // regardless of which call created it.
                if (!(transaction.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                if (ownerId == null || !activeIds.Contains(ownerId))
                {
                    continue;
                }

                string entry = $"{surface.Name}|{surfaceId.Handle}|{ownerId}";
                // The stored entry is "projectKey|ownerGuid", both parts in "D" form. Example:
                // project 1111…, surface "lordetec_surface_AAAA…_x" stores "1111…|aaaa…". The full
                // name|handle|owner string goes only into the breadcrumb list. A project that owns
                // several surfaces from one export still stores a single entry, because the set
                // removes duplicates without regard to case.
                mergedEntries.Add(projectKey + "|" + NormalizeGuid(ownerId));
                surfaceEntries.Add(entry);
                // recorded counts surfaces, not stored entries, so it can exceed the number of
                // entries added for the project.
                recorded++;
            }

            // Data is replaced as a whole. The final record is the other projects' surviving
            // entries plus this project's new entries, each stored as a text value.
            manifest.Data = new ResultBuffer(
                mergedEntries.Select(entry => new TypedValue((int)DxfCode.Text, entry)).ToArray());
            log?.Info($"\nSurface step: manifest-recorded. Project: {projectId ?? "unknown"}, " +
                $"Surfaces: {recorded}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb("surface-inventory", new Dictionary<string, object>
            {
                ["projectId"] = projectId ?? string.Empty,
                ["surfaceCount"] = recorded,
                ["surfaces"] = surfaceEntries
            });
        }

        /// <summary>
        /// Returns no entries when the named-objects dictionary, the "LORDETEC" dictionary or the
        /// manifest key is missing, or when an object has an unexpected type. The chain stops at
        /// the first failed check.
        /// </summary>
        private static IEnumerable<string> ReadManifestEntries(
            Database database,
            Transaction transaction)
        {
            if (!(transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead) is DBDictionary namedObjects) ||
                !namedObjects.Contains(LordetecKey) ||
                !(transaction.GetObject(namedObjects.GetAt(LordetecKey), OpenMode.ForRead) is DBDictionary lordetecDictionary) ||
                !lordetecDictionary.Contains(ManifestKey))
            {
                return Enumerable.Empty<string>();
            }

            return ReadManifestEntries(transaction.GetObject(
                lordetecDictionary.GetAt(ManifestKey), OpenMode.ForRead) as Xrecord);
        }

        /// <summary>
        /// Only non-blank text values are returned. The array is read immediately, but the
        /// filtering is deferred until the caller enumerates the result.
        /// </summary>
        private static IEnumerable<string> ReadManifestEntries(Xrecord record)
        {
            return (record?.Data?.AsArray() ?? new TypedValue[0])
                .Where(value => value.TypeCode == (int)DxfCode.Text)
                .Select(value => value.Value as string)
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Returns the GUID in lowercase hyphenated "D" form, or null if the value does not parse.
        /// For example, "{AAAAAAAA-AAAA-4AAA-8AAA-AAAAAAAAAAAA}" becomes
        /// "aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa".
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            return Guid.TryParse(value, out Guid guid) ? guid.ToString("D") : null;
        }
    }
}
