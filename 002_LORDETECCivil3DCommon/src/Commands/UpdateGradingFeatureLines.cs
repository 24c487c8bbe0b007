/*
 * Runs a grading CAD export in two stages. Execute reconciles the grading site's feature lines
 * against the lot payload inside one transaction, then subscribes to AutoCAD's idle event so the
 * CAD write runs later in OnIdleCreateSurface. Every exit path of either stage hands an
 * ExportResult to CompleteExport, which the terminal guard can turn away after the first call.
 * CompleteExport restores or discards the rollback snapshot, disarms cancellation, records timings
 * and sends a succeeded, cancelled or failed WebSocket event. The stages share state through
 * GradingStateManager's static collections, and ExportCancelledException from any checkpoint
 * becomes a Cancelled result that triggers the rollback.
 */
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Commands.Production;
using Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// When Execute returns with IsExportScheduled false, CompleteExport has already been called on
    /// that path; when it is true, the result arrives later from the idle handler.
    /// </summary>
    public class UpdateGradingFeatureLines : IExecuteCommand
    {
        private BlockLots _blockLots;
        private SiteModel _gradingSite;
        /// <summary>
        /// A caller-supplied stopwatch lets the reported total elapsed time include work done
        /// before this object was built.
        /// </summary>
        private readonly Stopwatch _exportStopwatch;
        private readonly DateTime _startedAtUtc;
        private readonly int _messageCharacters;
        /// <summary>
        /// Reported as the duration of the payload_deserialized phase and passed into the counter
        /// summary with every phase.
        /// </summary>
        private readonly long _deserializationMs;
        /// <summary>
        /// When set, Execute completes with this result before arming cancellation or touching the
        /// drawing.
        /// </summary>
        private readonly ExportResult _initialFailure;
        /// <summary>
        /// Holds the last duration recorded for each phase name, so a repeated name overwrites the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, long> _phaseTimings = new();
        private readonly ExportTerminalGuard _terminalGuard = new();
        private readonly ReconciliationCounters _counters = new();
        private readonly CivilReconciliationGateway _gateway = new();
        /// <summary>
        /// Snapshot taken after scope validation; FinishRollback nulls it so it is either restored
        /// or disposed once.
        /// </summary>
        private CadExportRollback _rollback;
        /// <summary>
        /// Lets CompleteExport disarm only when Execute got far enough to arm; the initial-failure
        /// path returns before arming.
        /// </summary>
        private bool _cancellationArmed;
        /// <summary>
        /// Stays zero unless ExportManager.ExportToCAD returns normally in the idle handler.
        /// </summary>
        private int _exportFeatureLineCount;
        /// <summary>
        /// Guards SendRestoring, which both the cancellation service's Stopping hook and
        /// FinishRollback may call.
        /// </summary>
        private bool _restoringSent;

        public bool IsExportScheduled { get; private set; }
        public ExportResult ImmediateResult { get; private set; }

        public UpdateGradingFeatureLines(
            BlockLots blockLots,
            SiteModel gradingSite,
            Stopwatch exportStopwatch = null,
            DateTime? startedAtUtc = null,
            int messageCharacters = 0,
            long deserializationMs = 0,
            ExportResult initialFailure = null)
        {
            _blockLots = blockLots;
            _gradingSite = gradingSite;
            // Without a caller stopwatch, timing starts at construction.
            _exportStopwatch = exportStopwatch ?? Stopwatch.StartNew();
            _startedAtUtc = startedAtUtc ?? DateTime.UtcNow;
            _messageCharacters = messageCharacters;
            _deserializationMs = deserializationMs;
            _initialFailure = initialFailure;
        }

        /// <summary>
        /// Leaves the payload and grading site null.
        /// </summary>
        public UpdateGradingFeatureLines()
        {
            _exportStopwatch = Stopwatch.StartNew();
            _startedAtUtc = DateTime.UtcNow;
        }

        #region IExecuteCommand
        public void Execute()
        {
            // The started event is sent before the initial-failure check, so even that path emits
            // a started event followed by a terminal event.
            SendStartedEvent();
            // An explicit elapsedMs of zero pins request_received at the start instead of the
            // stopwatch's current reading.
            RecordPhase("request_received", elapsedMs: 0);
            RecordPhase("payload_deserialized", _deserializationMs);

            if (_initialFailure != null)
            {
                CompleteExport(_initialFailure);
                return;
            }

            // Cancellation is keyed by the payload uuid and export session id, and the Stopping
            // hook lets the restoring event go out as soon as a stop begins.
            CadExportCancellationService.Arm(_blockLots?.Uuid, _blockLots?.ExportSessionId);
            CadExportCancellationService.Stopping = SendRestoring;
            _cancellationArmed = true;

            try
            {
                // Validation runs before the rollback begins, so a scope failure reaches
                // CompleteExport with no snapshot and FinishRollback returns null.
                ExportResult scopeFailure = ExportScopePolicy.Validate(
                    _blockLots,
                    _gradingSite?.Name,
                    DocumentManager.ActiveDocument != null);
                if (scopeFailure != null)
                {
                    CompleteExport(scopeFailure);
                    return;
                }

                // The snapshot must exist before any drawing mutation so that a cancel at any
                // later checkpoint can restore the drawing.
                _rollback = CadExportRollback.Begin(DocumentManager.ActiveDocument);

                // These static collections can still hold entries from an earlier export, so they
                // are emptied before reconciliation fills them again.
                GradingStateManager.SurfaceElevationLabelPoints.Clear();
                GradingStateManager.ReconciledFeatureLineIds.Clear();
                GradingStateManager.UnresolvedElevationFeatureLineIds.Clear();

                using var profiler = new WorkflowProfiler("CadExportPreparation", ProcessType.Grading);
                var featureLineDiscoveryTimer = Stopwatch.StartNew();
                List<FeatureLineRef> featureLineRefsInTN;
                using (profiler.StartOperation("FeatureLineDiscovery"))
                {
                    // A null return means the site was not found; the count below records zero for
                    // that case before the failure is reported.
                    featureLineRefsInTN = _gateway.GetSiteFeatureLines(_gradingSite.Name);
                }
                featureLineDiscoveryTimer.Stop();
                _counters.SourceFeatureLineCount = featureLineRefsInTN?.Count ?? 0;
                RecordPhase("feature_lines_discovered", featureLineDiscoveryTimer.ElapsedMilliseconds);

                if (featureLineRefsInTN == null)
                {
                    CompleteExport(ExportResult.ValidationFailed(
                        "grading_site_not_found",
                        $"Grading site '{_gradingSite.Name}' was not found."));
                    return;
                }

                using (profiler.StartOperation("FeatureLineStyleSetup"))
                {
                    FeatureLineUtils.CreateFeatureLineStyle();
                }

                // reconciliationTimer spans the whole reconciliation including the commit, while
                // commitTimer runs only from Complete until the using block's disposal finishes.
                var reconciliationTimer = Stopwatch.StartNew();
                var commitTimer = new Stopwatch();
                using (profiler.StartOperation("FeatureLineReconciliation"))
                using (EdgeEventMonitor.SuspendProcessing("UpdateGradingFeatureLines.UpdateFeatureLines"))
                using (var reconciliationTransaction = global::LORDETEC.Civil3D.Common.Managers.TransactionContext.StartTransaction(
                    global::LORDETEC.Civil3D.Common.Managers.DocumentManager.ActiveDocument,
                    "FeatureLineReconciliation"))
                {
                    // The per-lot mutation run is its own class against the
                    // reconciliation gateway.
                    try
                    {
                        // The run mutates feature lines through the same gateway whose
                        // cancellation check follows, sharing the counters and the shared
                        // inserted-point ledger.
                        new FeatureLineReconciliationRun(
                            _gateway,
                            new EditorOutputAdapter(),
                            new GradingFeatureLinesDebugLog(),
                            _counters,
                            InsertedPointLedger.Shared).Run(
                                _blockLots,
                                featureLineRefsInTN,
                                new WorkflowReconciliationProfiler(profiler));
                    }
                    finally
                    {
                        // Runs even when the run throws, so the profiler still records the edit
                        // dependents and UI pump descriptions of a failed or cancelled pass.
                        profiler.Mark(_gateway.DescribeEditDependents(featureLineRefsInTN.Count));
                        profiler.Mark(_gateway.DescribeUiPumps());
                    }

                    // Check between the mutation run and the commit, so a
                    // cancel here rolls the pass back through its scope.
                    _gateway.ThrowIfCancelled();

                    // Reached only when nothing above threw; otherwise the transaction is disposed
                    // without Complete.
                    reconciliationTransaction.Complete();
                    commitTimer.Start();
                }
                commitTimer.Stop();
                profiler.Mark($"TIMING FeatureLineReconciliation.Commit commitMs={commitTimer.ElapsedMilliseconds}");
                reconciliationTimer.Stop();

                // Zone-like boundaries elevate adjacent lot lines, so the
                // reconciliation-only selection is dropped for them. Every
                // other source keeps it.
                if (ExportScopePolicy.IsZoneLikeExportElevatingAdjacentLotLines(_blockLots))
                {
                    // With FeatureLineIds null, the idle handler starts from an empty list, so the
                    // export rests on limit-of-grade lines and zone data.
                    GradingStateManager.FeatureLineIds = null;
                }
                RecordPhase("feature_lines_reconciled", reconciliationTimer.ElapsedMilliseconds);
                RecordProfilerCounts(profiler);
            }
            catch (ExportCancelledException exception)
            {
                // The drawing is restored because CompleteExport passes a Cancelled result on to
                // FinishRollback.
                CompleteExport(ExportResult.Cancelled(exception.Stage));
                return;
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                // The filter lets critical exceptions propagate; other failures end the export
                // with the reconciliation stage named.
                CompleteExport(ExportResult.Failed(
                    "feature_line_reconciliation_failed",
                    exception.Message,
                    "feature_line_reconciliation",
                    exception));
                return;
            }

            try
            {
                // Last checkpoint before scheduling; reconciliation is already committed at this
                // point, so a cancel here relies on the rollback to undo it.
                CadExportCancellationService.ThrowIfRequested("feature_line_reconciliation");
                // The handler removes itself on its first call, so the CAD write runs once per
                // scheduling.
                Application.Idle += OnIdleCreateSurface;
                IsExportScheduled = true;
            }
            catch (ExportCancelledException exception)
            {
                CompleteExport(ExportResult.Cancelled(exception.Stage));
            }
        }

        #region Idle Handler

        /// <summary>
        /// Every return in the try still passes through finally, which guarantees one RecordPhase
        /// and one CompleteExport per invocation.
        /// </summary>
        private void OnIdleCreateSurface(object sender, EventArgs e)
        {
            // Unsubscribing first keeps later idle events from running the write again, even if
            // this call throws.
            Application.Idle -= OnIdleCreateSurface;
            var cadWriteStopwatch = Stopwatch.StartNew();
            ExportResult exportResult = null;

            try
            {
                var doc = DocumentManager.ActiveDocument;
                if (doc == null)
                {
                    exportResult = ExportResult.Failed(
                        "active_document_unavailable",
                        "The active AutoCAD document is unavailable.",
                        "cad_write");
                    return;
                }

                CadExportCancellationService.ThrowIfRequested("cad_write");

                using (DocumentLock docLock = doc.LockDocument())
                using (EdgeEventMonitor.SuspendProcessing("UpdateGradingFeatureLines.ExportToCAD"))
                {
                    // FeatureLineIds is null after a zone-like export or when nothing set it, and
                    // is treated as an empty list.
                    var featureLineIdsForExport = GradingStateManager.FeatureLineIds
                        ?? new List<ObjectId>();

                    // A zone-only export carries its boundaries as payload
                    // data. Proceed when the JSON carries zones.
                    bool hasZoneData = LotZoneBoundaryExtractor
                        .ExtractZoneBoundaries(_blockLots).Count > 0;

                    // Limit-of-grade lines are skipped only when the list is empty and zones
                    // exist; for example, zero ids with two zones skips them, and zero ids with no
                    // zones adds them.
                    if (featureLineIdsForExport.Count > 0 || !hasZoneData)
                        AddLimitOfGradeFeatureLines(featureLineIdsForExport);

                    // Checked after the limit-of-grade lines were added, so an export with only
                    // limit-of-grade handles can still proceed.
                    if (featureLineIdsForExport.Count <= 0 && !hasZoneData)
                    {
                        exportResult = ExportResult.ValidationFailed(
                            "no_export_geometry",
                            "No feature lines or zone data are available for CAD export.");
                    }
                    else
                    {
                        exportResult = ExportManager.ExportToCAD(featureLineIdsForExport, _blockLots);
                        _exportFeatureLineCount = featureLineIdsForExport.Count;
                    }
                }
            }
            catch (ExportCancelledException exception)
            {
                exportResult = ExportResult.Cancelled(exception.Stage);
                return;
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                exportResult = ExportResult.Failed(
                    "cad_write_exception",
                    exception.Message,
                    "cad_write",
                    exception);
                return;
            }
            finally
            {
                cadWriteStopwatch.Stop();
                // Covers any path that left no result, so CompleteExport always receives one.
                exportResult ??= ExportResult.Failed(
                    "cad_write_not_completed",
                    "CAD export ended without a result.",
                    "cad_write");
                // Recorded before CompleteExport, so the cad_write_completed phase appears in the
                // diagnostics that CompleteExport builds.
                RecordPhase("cad_write_completed", cadWriteStopwatch.ElapsedMilliseconds, exportResult);
                CompleteExport(exportResult);
            }
        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Appends each payload limit-of-grade handle that resolves to an ObjectId; unresolved
        /// handles are logged and skipped, and ids already present are not added twice.
        /// </summary>
        private void AddLimitOfGradeFeatureLines(List<ObjectId> featureLineIdsForExport)
        {
            var limitOfGradeHandles = _blockLots?.LimitOfGradeHandles;
            if (limitOfGradeHandles == null || limitOfGradeHandles.Count == 0)
                return;

            foreach (var handle in limitOfGradeHandles)
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId objId))
                {
                    GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Could not resolve handle {handle} to a valid feature line.\n");
                    continue;
                }

                if (!featureLineIdsForExport.Contains(objId))
                {
                    featureLineIdsForExport.Add(objId);
                    GradingFeatureLinesLogger.Debug($"\n[LIMIT_OF_GRADE] Added feature line handle {handle} ({objId}) to export list.\n");
                }
            }
        }

        private void SendStartedEvent()
        {
            // Sent without a result, so the context describes only the payload.
            TrySendProgress(global::Core.WebSocketTask.ExportToCadStarted.Name, ExportManager.BuildExportProgressContext(_blockLots));
        }

        private void CompleteExport(ExportResult result)
        {
            // A call after the first completion returns here, so the terminal event, rollback and
            // disarm happen once.
            if (!_terminalGuard.TryComplete()) return;

            #region reconcile-and-export cancel instrumentation

            // On a cancel, log how long the export took to stop after the
            // request and, when a checkpoint was reached, how long it waited
            // for it and how long it spent unwinding afterwards.
            long? cancelLatencyMs = null;
            long? cancelCheckpointWaitMs = null;
            long? cancelUnwindMs = null;
            var requestedAtUtc = CadExportCancellationService.RequestedAtUtc;
            var checkpointReachedAtUtc = CadExportCancellationService.CheckpointReachedAtUtc;
            // Example: a request at time t, a checkpoint at t+120ms and completion at t+300ms give
            // a latency of 300, a checkpoint wait of 120 and an unwind of 180 milliseconds.
            if (result.Status == ExportStatus.Cancelled && requestedAtUtc.HasValue)
            {
                var completedAtUtc = DateTime.UtcNow;
                cancelLatencyMs = (long)(completedAtUtc - requestedAtUtc.Value).TotalMilliseconds;
                var checkpointNote = string.Empty;
                if (checkpointReachedAtUtc.HasValue)
                {
                    cancelCheckpointWaitMs =
                        (long)(checkpointReachedAtUtc.Value - requestedAtUtc.Value).TotalMilliseconds;
                    cancelUnwindMs = (long)(completedAtUtc - checkpointReachedAtUtc.Value).TotalMilliseconds;
                    checkpointNote =
                        $" (checkpoint {CadExportCancellationService.CheckpointStage} reached after " +
                        $"{cancelCheckpointWaitMs}ms, then {cancelUnwindMs}ms unwinding)";
                }
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][cancel] Stopped at {result.ErrorStage ?? "unknown"} " +
                    $"{cancelLatencyMs}ms after the cancel request{checkpointNote}.");
            }
            #endregion

            // The rollback finishes before the terminal event is built, so the event can carry the
            // rollback report.
            var rollbackReport = FinishRollback(result);

            if (_cancellationArmed)
            {
                CadExportCancellationService.Disarm(_blockLots?.Uuid, _blockLots?.ExportSessionId);
                CadExportCancellationService.Stopping = null;
            }

            // Set on every completed path, including exports finished later from the idle handler.
            ImmediateResult = result;
            _exportStopwatch.Stop();
            // No duration is passed, so the completed phase records zero in the phase timings.
            RecordPhase("completed", result: result);
            var diagnostics = BuildDiagnostics();

            BenchmarkCadExportReporter.Default.QueueReport(
                DocumentManager.ActiveDocument,
                _blockLots,
                result.Outcome,
                _exportFeatureLineCount,
                _startedAtUtc,
                DateTime.UtcNow,
                result,
                diagnostics);

            // Any status other than succeeded or cancelled is reported as a failure.
            var taskName = result.Status switch
            {
                ExportStatus.Succeeded => global::Core.WebSocketTask.ExportToCadSucceeded.Name,
                ExportStatus.Cancelled => global::Core.WebSocketTask.ExportToCadCancelled.Name,
                _ => global::Core.WebSocketTask.ExportToCadFailed.Name
            };

            var context = ExportManager.BuildExportProgressContext(_blockLots, result);
            // Non-null only for a cancelled export that had a snapshot.
            if (rollbackReport != null)
            {
                // Exactly what the rollback found.
                context["rollbackClean"] = rollbackReport.IsClean;
                context["rollbackErasedCount"] = rollbackReport.ErasedCount;
                context["rollbackRestoredCount"] = rollbackReport.RestoredCount;
                context["rollbackFeatureLinesRestored"] = rollbackReport.FeatureLinesRestored;
                context["rollbackResidueCount"] = rollbackReport.ResidueCount;
                context["rollbackFailure"] = rollbackReport.FailureMessage;
                context["rollbackMs"] = rollbackReport.ElapsedMs;
                // The phases in order, so the event records where the
                // rollback spent its time rather than only how long it took.
                context["rollbackTimings"] = rollbackReport.DescribeTimings();
            }
            if (cancelLatencyMs.HasValue)
            {
                context["cancelLatencyMs"] = cancelLatencyMs.Value;
            }
            if (cancelCheckpointWaitMs.HasValue)
            {
                context["cancelCheckpointWaitMs"] = cancelCheckpointWaitMs.Value;
                // The unwind time is always set together with the checkpoint wait, so reading
                // Value here cannot fail.
                context["cancelUnwindMs"] = cancelUnwindMs.Value;
            }
            // Diagnostics go in last and overwrite any context entry with the same key.
            foreach (var entry in diagnostics)
            {
                context[entry.Key] = entry.Value;
            }

            // The terminal event is the only one sent with 100 percent.
            TrySendProgress(taskName, context, 100);
        }

        /// <summary>
        /// Restores the drawing when — and only when — the export
        /// was cancelled. Otherwise the export persists and the
        /// rollback is discarded.
        /// </summary>
        private CadExportRollbackReport FinishRollback(ExportResult result)
        {
            // Taking and clearing the field means no later call can restore or dispose the same
            // snapshot.
            var rollback = _rollback;
            _rollback = null;
            if (rollback == null) return null;

            if (result.Status != ExportStatus.Cancelled)
            {
                // Success and failure both keep the export's changes; only the snapshot is
                // released.
                rollback.Dispose();
                return null;
            }

            // If the Stopping hook already sent the restoring event, this call does nothing.
            SendRestoring();

            var timer = Stopwatch.StartNew();
            var report = rollback.Restore(DocumentManager.ActiveDocument);
            timer.Stop();

            // The exact findings, not just the count.
            var logger = WebView2InitLogger.Instance;
            logger.LogMessage(
                $"[CAD Export][cancel] rollback export={_blockLots?.Uuid ?? "unknown"} " +
                $"erased={report.ErasedCount} restored={report.RestoredCount} " +
                $"featureLines={report.FeatureLinesRestored} residue={report.ResidueCount} " +
                $"failure={report.FailureMessage ?? "none"} ms={timer.ElapsedMilliseconds}");

            // The phase's duration is the time taken by Restore alone.
            RecordPhase("cancel_rollback", timer.ElapsedMilliseconds, result);
            return report;
        }

        private void SendRestoring()
        {
            // Both the cancellation service and the rollback call this;
            // the event is sent only once.
            if (_restoringSent) return;
            _restoringSent = true;

            var context = ExportManager.BuildExportProgressContext(_blockLots);
            // The context is built on the calling thread and the send runs on a pool thread, so
            // the caller does not wait for the socket.
            System.Threading.Tasks.Task.Run(() => TrySendProgress(
                global::Core.WebSocketTask.ExportToCadRestoring.Name, context));
        }

        /// <summary>
        /// Swallows non-critical send failures and logs them, so a missing server or a socket error
        /// never interrupts the export or its rollback.
        /// </summary>
        private static void TrySendProgress(
            string task,
            Dictionary<string, object> context,
            int? percentage = null)
        {
            try
            {
                var server = WebSocketServerManager.Server;
                if (server == null)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        $"[CAD Export] WebSocket server unavailable while sending {task}.");
                    return;
                }

                server.SendProgress(task, percentage, context);
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export] Failed to send WebSocket event {task}.",
                    exception);
            }
        }

        private void RecordPhase(
            string phase,
            long durationMs = 0,
            ExportResult result = null,
            long? elapsedMs = null)
        {
            // Keeps the duration locally for BuildDiagnostics and also reports it with the current
            // counters; elapsedMs defaults to the stopwatch reading.
            _phaseTimings[phase] = durationMs;
            ExportManager.RecordExportPhase(
                phase,
                DocumentManager.ActiveDocument,
                _blockLots,
                result,
                durationMs,
                elapsedMs ?? _exportStopwatch.ElapsedMilliseconds,
                _counters.SourceFeatureLineCount,
                BuildSummaryCounts());
        }

        private Dictionary<string, object> BuildSummaryCounts()
        {
            return _counters.ToSummary(_messageCharacters, _deserializationMs);
        }

        private Dictionary<string, object> BuildDiagnostics()
        {
            // message_characters is passed into the summary and also written here under its own
            // key.
            var diagnostics = BuildSummaryCounts();
            diagnostics["message_characters"] = _messageCharacters;
            diagnostics["total_elapsed_ms"] = _exportStopwatch.ElapsedMilliseconds;
            diagnostics["export_feature_line_count"] = _exportFeatureLineCount;
            // A copy, so phases recorded after this call do not change the diagnostics already
            // handed out.
            diagnostics["phase_timings_ms"] = new Dictionary<string, long>(_phaseTimings);
            return diagnostics;
        }

        /// <summary>
        /// Called only after reconciliation succeeds, so failed or cancelled passes record no
        /// profiler counts.
        /// </summary>
        private void RecordProfilerCounts(WorkflowProfiler profiler)
        {
            profiler.RecordCount("CadExport.SourceFeatureLines", _counters.SourceFeatureLineCount);
            profiler.RecordCount("CadExport.ProcessedFeatureLines", _counters.ProcessedFeatureLineCount);
            profiler.RecordCount("CadExport.JsonNodes", _counters.JsonNodeCount);
            profiler.RecordCount("CadExport.ExistingPoints", _counters.ExistingPointCount);
            profiler.RecordCount("CadExport.InsertedPoints", _counters.InsertedPointCount);
            profiler.RecordCount("CadExport.DeletedPoints", _counters.DeletedPointCount);
            profiler.RecordCount("CadExport.SkippedPoints", _counters.SkippedPointCount);
        }

        #endregion
    }
}
