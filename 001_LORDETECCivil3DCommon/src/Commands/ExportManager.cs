/*
 * Runs a CAD export of block lots by turning feature line ids into handles, running a freshly
 * built ExportCore on them, and then reporting the outcome to telemetry according to the result
 * status. Feature lines that the core appends to the handle list are converted back and added to
 * the caller's id list. Every path through the export ends in a finalizer stress check of the CAD
 * transaction state, which does nothing unless an environment variable enables it. Helper methods
 * build progress and telemetry contexts and record per-phase progress to activity tracking, crash
 * breadcrumbs, a log and an event sink, swallowing non-critical errors.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Commands.Production;

namespace LORDETEC.Civil3D.Common.Commands
{
    internal class ExportManager
    {
        /// <summary>
        /// featureLineIds may be null, in which case null handles go to the core; when it is not
        /// null, the list is mutated in place by appending new ids. An exception from the core is
        /// not turned into a result here; it propagates after the finally block runs.
        /// </summary>
        internal static ExportResult ExportToCAD(List<ObjectId> featureLineIds, BlockLots blockLots)
        {
            var activeDocument = DocumentManager.ActiveDocument;
            var exportName = blockLots?.Uuid;
            var result = ExportResult.Failed("export_not_started", "Export did not start.", "export_to_cad");
            // The scope is handed a lambda rather than a built context, so the context is only
            // built when the scope asks for it, and the scope is disposed after the finally block
            // below.
            using (var telemetryScope = new PluginWorkflowTelemetryScope(
                "cad_export",
                activeDocument?.Name,
                () => BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName)))
            {
                try
                {
                    PluginTelemetry.Capture("cad_export_started", BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));
                    // The conversion is expected to preserve order, so the first
                    // featureLineIds.Count handles correspond to the ids passed in.
                    var featureLines = featureLineIds == null ? null : HandleConversions.ToHandles(featureLineIds);
                    result = BuildCore().Run(featureLines, blockLots);
                    if (featureLines != null && featureLineIds != null)
                    {
                        // Starting at the original count means only handles the core appended are
                        // converted; with 3 ids in and 5 handles back, indices 3 and 4 are
                        // converted and each is added unless it resolves to a null ObjectId.
                        for (int index = featureLineIds.Count; index < featureLines.Count; index++)
                        {
                            var featureLineId = HandleConversions.ToObjectId(featureLines[index]);
                            if (!featureLineId.IsNull)
                            {
                                featureLineIds.Add(featureLineId);
                            }
                        }
                    }
                    // Validation failures return here, before GradingStateManager.FeatureLineIds
                    // is cleared, so that state survives only on this path; the finally block
                    // still runs.
                    if (result.Status == ExportStatus.ValidationFailed)
                    {
                        var failedContext = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                        failedContext["error_stage"] = result.ErrorStage;
                        failedContext["error_code"] = result.ErrorCode;
                        failedContext["error_message"] = result.ErrorMessage;
                        PluginTelemetry.Capture("cad_export_failed", failedContext);
                        telemetryScope.Fail(result.ErrorCode, result.ErrorMessage, result.ErrorStage);
                        return result;
                    }
                    if (result.Status == ExportStatus.Cancelled)
                    {
                        var cancelledContext = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                        cancelledContext["error_stage"] = result.ErrorStage;
                        // The cancellation source is read from the cancellation service at this
                        // point and falls back to "unknown" when none was recorded.
                        cancelledContext["cancel_source"] = CadExportCancellationService.RequestSource ?? "unknown";
                        PluginTelemetry.Capture("cad_export_cancelled", cancelledContext);
                        telemetryScope.Cancel(result.ErrorStage, result.ErrorMessage);
                    }
                    else if (result.Status == ExportStatus.Succeeded)
                    {
                        PluginTelemetry.Capture("cad_export_succeeded", BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));
                        telemetryScope.Complete();
                    }
                    else
                    {
                        var failedContext = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                        failedContext["error_stage"] = result.ErrorStage;
                        failedContext["error_code"] = result.ErrorCode;
                        failedContext["error_message"] = result.ErrorMessage;
                        PluginTelemetry.Capture("cad_export_failed", failedContext);
                        // A captured exception is reported through the exception overload with
                        // stage "cad_export"; otherwise the scope is failed with the result's
                        // code, message and stage.
                        if (result.Exception != null)
                        {
                            telemetryScope.Fail(result.Exception, "cad_export");
                        }
                        else
                        {
                            telemetryScope.Fail(result.ErrorCode, result.ErrorMessage, result.ErrorStage);
                        }
                    }
                    // Reached for cancelled, succeeded and non-validation failures, clearing the
                    // grading state's feature line ids after each of them.
                    GradingStateManager.FeatureLineIds = null;
                    return result;
                }
                finally
                {
                    // Runs on every exit, including an exception from the core; if the stress
                    // check itself throws, that exception replaces any exception already
                    // propagating.
                    RunCadFinalizerStressIfEnabled(activeDocument);
                }
            }
        }

        /// <summary>
        /// Only an exact value of "1" enables the check; when enabled it throws if any CAD
        /// transaction is still open after the export.
        /// </summary>
        internal static void RunCadFinalizerStressIfEnabled(Document activeDocument)
        {
            if (Environment.GetEnvironmentVariable("CFB_E2E_CAD_FINALIZER_STRESS") != "1")
            {
                return;
            }

            // When the host undo state cannot be captured, a skipped breadcrumb is written and the
            // method returns without throwing.
            if (!DocumentManager.TryCaptureUndoDiagnosticState(
                activeDocument,
                out var undoState))
            {
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "cad-finalizer-stress-skipped",
                    new Dictionary<string, object>
                    {
                        ["hostStateUnavailable"] = true
                    });
                return;
            }

            var activeTransactions = undoState.ActiveTransactionCount;
            var topTransactionNull = !undoState.HasTopTransaction;

            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-finalizer-stress-start",
                new Dictionary<string, object>
                {
                    ["activeTransactions"] = activeTransactions,
                    ["topTransactionNull"] = topTransactionNull
                },
                undoState.DocumentName);

            // Passes only when the count is 0 and there is no top transaction; for example, a
            // count of 0 with a top transaction still present throws with "active=0,
            // topTransaction=True."
            if (activeTransactions != 0 || !topTransactionNull)
            {
                throw new InvalidOperationException(
                    "Finalizer stress requires all CAD transactions to be closed; active=" +
                    activeTransactions +
                    ", topTransaction=" +
                    (!topTransactionNull) +
                    ".");
            }

            // The values are written as constants because reaching this line proves the count was
            // 0 and the top transaction was null.
            Civil3dE2EEventSink.RecordCrashBreadcrumb(
                "cad-finalizer-stress-complete",
                new Dictionary<string, object>
                {
                    ["activeTransactions"] = 0,
                    ["topTransactionNull"] = true
                },
                undoState.DocumentName);
        }

        /// <summary>
        /// result may be null for a phase that has not produced an outcome, which yields status
        /// "started" and outcome "pending" in the log line.
        /// </summary>
        internal static void RecordExportPhase(
            string phase,
            Document activeDocument,
            BlockLots blockLots,
            ExportResult result,
            long durationMs,
            long elapsedMs,
            int featureLineCount,
            IDictionary<string, object> summaryCounts)
        {
            // Any non-critical exception in building or recording the context is swallowed so that
            // progress reporting cannot fail the export; critical exceptions are not caught by the
            // filter and propagate.
            try
            {
                var context = BuildExportProgressContext(blockLots, result);
                context["phase"] = phase;
                context["durationMs"] = durationMs;
                context["elapsedMs"] = elapsedMs;
                context["featureLineCount"] = featureLineCount;
                // The status is stored in the context before logging because the log line below
                // reads it back from the context.
                context["status"] = result?.Status.ToString() ?? "started";
                // Summary entries are written with the indexer, so a key such as "phase" or
                // "status" in summaryCounts overwrites the value set above.
                if (summaryCounts != null)
                {
                    foreach (var summary in summaryCounts)
                    {
                        context[summary.Key] = summary.Value;
                    }
                }

                PluginActivityTracker.RecordOperation("cad-export", phase, activeDocument?.Name, context);
                Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-export-phase-breadcrumb", context, activeDocument?.Name);
                // Missing block lot fields log as "unknown", a missing id list as 0, and a missing
                // result as "pending" outcome with "none" for error and message.
                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][phase] phase={phase} durationMs={durationMs} " +
                    $"export={blockLots?.Uuid ?? "unknown"} project={blockLots?.ProjectId ?? "unknown"} lotSet={blockLots?.LotSetId ?? "unknown"} " +
                    $"itemType={blockLots?.ExportItemType ?? "unknown"} activeIds={blockLots?.ActiveProjectExportIds?.Count ?? 0} " +
                    $"session={blockLots?.ExportSessionId?.ToString() ?? "unknown"} " +
                    $"status={context["status"]} outcome={result?.Outcome ?? "pending"} " +
                    $"elapsedMs={elapsedMs} error={result?.ErrorCode ?? "none"} " +
                    $"message={result?.ErrorMessage ?? "none"}");

                Civil3dE2EEventSink.Record("cad-export-phase", activeDocument, context);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
            }
        }

        /// <summary>
        /// String fields are added only when non-blank, the active export id count is always
        /// present and defaults to 0, and the session id is added only when it has a value; result
        /// fields are added only when a result is given.
        /// </summary>
        internal static Dictionary<string, object> BuildExportProgressContext(BlockLots blockLots, ExportResult result = null)
        {
            var context = new Dictionary<string, object>();

            if (!string.IsNullOrWhiteSpace(blockLots?.Uuid))
            {
                context["blockLotsUuid"] = blockLots.Uuid;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.LotSetId))
            {
                context["lotSetId"] = blockLots.LotSetId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.ProjectId))
            {
                context["projectId"] = blockLots.ProjectId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.SolutionId))
            {
                context["solutionId"] = blockLots.SolutionId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.JobId))
            {
                context["jobId"] = blockLots.JobId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.AreaId))
            {
                context["areaId"] = blockLots.AreaId;
            }

            if (!string.IsNullOrWhiteSpace(blockLots?.ExportItemType))
            {
                context["exportItemType"] = blockLots.ExportItemType;
            }

            context["activeProjectExportIdCount"] = blockLots?.ActiveProjectExportIds?.Count ?? 0;
            if (blockLots?.ExportSessionId.HasValue == true)
            {
                context["exportSessionId"] = blockLots.ExportSessionId.Value;
            }

            if (result != null)
            {
                context["outcome"] = result.Outcome;
                context["errorCode"] = result.ErrorCode;
                context["errorMessage"] = result.ErrorMessage;
                // The verification dictionary is converted to a JToken so the nested category list
                // is carried as one JSON value inside the context.
                context["verification"] = JToken.FromObject(BuildVerificationPayload(result.Verification));
            }

            return context;
        }

        private static Dictionary<string, object> BuildVerificationPayload(CadExportVerification verification)
        {
            // A null verification is replaced with a failed "missing_verification" placeholder, so
            // the payload always carries outcome, error code and message.
            verification = verification ?? new CadExportVerification("failed", "missing_verification", "Export verification was not produced.");
            return new Dictionary<string, object>
            {
                ["outcome"] = verification.Outcome,
                ["errorCode"] = verification.ErrorCode,
                ["errorMessage"] = verification.ErrorMessage,
                ["categories"] = verification.Categories.Select(category => new Dictionary<string, object>
                {
                    ["name"] = category.Name,
                    ["applicable"] = category.Applicable,
                    ["expected"] = category.Expected,
                    ["actual"] = category.Actual,
                    ["validHandles"] = category.ValidHandles,
                    ["requiresHandleEvidence"] = category.RequiresHandleEvidence,
                    ["missing"] = category.Missing
                }).ToList()
            };
        }

        /// <summary>
        /// A new core with new adapter instances is built on each export; the progress delegate
        /// sends to the WebSocket server when one exists and does nothing when Server is null.
        /// </summary>
        private static ExportCore BuildCore()
        {
            return new ExportCore(
                new ExportCadGatewayAdapter(),
                new EditorOutputAdapter(),
                new SiteProviderAdapter(),
                new ZoneStateAdapter(),
                new GradingStateAdapter(),
                new JsonMetadataReaderAdapter(),
                new ExportCleanupAdapter(),
                new CurbServiceAdapter(),
                new SetbackServiceAdapter(),
                new SwaleServiceAdapter(),
                new DrainageServiceAdapter(),
                new LotLabelServiceAdapter(),
                new WallLabelServiceAdapter(),
                new SurfaceServiceAdapter(),
            (taskName, extraData) => global::Core.WebSocketServerManager.Server?.SendProgress(taskName, extraData: extraData),
            new ExportVisualCheckAdapter(),
            new CivilExportQaReportService(),
            new ExportCancellationAdapter());
        }

        /// <summary>
        /// Counts default to 0 and settings flags to false when block lots or their export settings
        /// are missing. feature_line_count reads the list at the time of the call, so contexts
        /// built after the core ran also count the ids appended from its output.
        /// </summary>
        private static Dictionary<string, object> BuildExportTelemetryContext(
            Document activeDocument,
            List<ObjectId> featureLineIds,
            BlockLots blockLots,
            string exportName)
        {
            var context = PluginTelemetryContextFactory.Create(activeDocument);
            context["export_name"] = exportName ?? "unknown_export";
            context["feature_line_count"] = featureLineIds?.Count ?? 0;
            context["lot_count"] = blockLots?.Lots?.Count ?? 0;
            context["has_export_settings"] = blockLots?.ExportSettings != null;
            context["setbacks_in_2d"] = blockLots?.ExportSettings?.SetbacksIn2d ?? false;
            context["drainage_labels"] = blockLots?.ExportSettings?.DrainageLabels ?? false;
            context["surface_slope_labels"] = blockLots?.ExportSettings?.SurfaceSlopeLabels ?? false;
            return context;
        }
    }
}
