/*
 * Runs a CAD export for a list of feature lines and a BlockLots payload, and wraps the work in
 * telemetry and diagnostics. ExportToCAD turns the ObjectIds into handles and hands them to a
 * freshly built ExportCore. It then copies any handles the run appended back into the caller's
 * list, records one telemetry event for the outcome status, and clears the shared grading state
 * unless validation failed. In every case it ends with the opt-in finalizer stress check.
 * RecordExportPhase and BuildExportProgressContext build the per-phase progress records, and
 * errors in that diagnostics path are swallowed.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Civil = Autodesk.Civil;
using Newtonsoft.Json.Linq;
using ApplicationException = System.ApplicationException;
namespace LORDETEC.Civil3D.Common.Commands
{
    internal class ExportManager
    {
        internal static ExportResult ExportToCAD(
            List<ObjectId> featureLineIds,
            BlockLots blockLots)
        {
            var activeDocument = LORDETEC.Civil3D.Common.Managers.DocumentManager.ActiveDocument;
            var exportName = blockLots?.Uuid;
            var exportResult = ExportResult.Failed("export_not_started", "Export did not start.", "export_to_cad");

            // The scope builds its context lazily through the lambda. Because it is a using
            // declaration, it is disposed when the method body ends, which is after the finally
            // block below has run.
            using var telemetryScope = new LORDETEC.Civil3D.Common.Telemetry.PluginWorkflowTelemetryScope(
                "cad_export",
                activeDocument?.Name,
                () => BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));

            try
            {
                // The started event is captured before conversion, so its feature_line_count is
                // the caller's original count.
                LORDETEC.Civil3D.Common.Telemetry.PluginTelemetry.Capture(
                    "cad_export_started",
                    BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));

                // A null list stays null as it is passed into Run, and the back-copy below is
                // skipped.
                var handles = featureLineIds == null ? null : HandleConversions.ToHandles(featureLineIds);
                var outcome = BuildCore().Run(handles, blockLots);

                // The loop starts at the list's original length, so only entries Run added past it
                // are converted. For example, with 3 ids in and 5 handles out, indexes 3 and 4 are
                // converted, and any that resolve to a null ObjectId are dropped. If Run shortened
                // the list, the loop does not run.
                if (handles != null && featureLineIds != null)
                {
                    for (var i = featureLineIds.Count; i < handles.Count; i++)
                    {
                        var objectId = HandleConversions.ToObjectId(handles[i]);
                        if (!objectId.IsNull)
                        {
                            featureLineIds.Add(objectId);
                        }
                    }
                }

                // Validation failure returns at once. It does not clear
                // GradingStateManager.FeatureLineIds and does not reach Complete.
                if (outcome.Status == ExportStatus.ValidationFailed)
                {
                    // The context is rebuilt rather than reused so that feature_line_count
                    // includes ids appended by the loop above.
                    var telemetry = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                    telemetry["error_stage"] = outcome.ErrorStage;
                    telemetry["error_code"] = outcome.ErrorCode;
                    telemetry["error_message"] = outcome.ErrorMessage;
                    LORDETEC.Civil3D.Common.Telemetry.PluginTelemetry.Capture("cad_export_failed", telemetry);
                    telemetryScope.Fail(outcome.ErrorCode, outcome.ErrorMessage, outcome.ErrorStage);
                    return outcome;
                }

                // Cancellation is not returned early. It falls through to clear the grading state
                // and return the outcome like the other statuses.
                if (outcome.Status == ExportStatus.Cancelled)
                {
                    var telemetry = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                    telemetry["error_stage"] = outcome.ErrorStage;
                    // The request source comes from the static cancellation service and falls back
                    // to "unknown" when none was recorded.
                    telemetry["cancel_source"] = LORDETEC.Civil3D.Common.Cancellation.Export.CadExportCancellationService.RequestSource ?? "unknown";
                    LORDETEC.Civil3D.Common.Telemetry.PluginTelemetry.Capture("cad_export_cancelled", telemetry);
                    telemetryScope.Cancel(outcome.ErrorStage, outcome.ErrorMessage);
                }
                else if (outcome.Status == ExportStatus.Succeeded)
                {
                    LORDETEC.Civil3D.Common.Telemetry.PluginTelemetry.Capture(
                        "cad_export_succeeded",
                        BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName));
                    telemetryScope.Complete();
                }
                else
                {
                    // Any status other than validation failure, cancellation or success is
                    // reported as a failure.
                    var telemetry = BuildExportTelemetryContext(activeDocument, featureLineIds, blockLots, exportName);
                    telemetry["error_stage"] = outcome.ErrorStage;
                    telemetry["error_code"] = outcome.ErrorCode;
                    telemetry["error_message"] = outcome.ErrorMessage;
                    LORDETEC.Civil3D.Common.Telemetry.PluginTelemetry.Capture("cad_export_failed", telemetry);

                    // When the core caught an exception, the scope is failed with that exception
                    // instead of the code and message pair.
                    if (outcome.Exception != null)
                    {
                        telemetryScope.Fail(outcome.Exception, "cad_export");
                    }
                    else
                    {
                        telemetryScope.Fail(outcome.ErrorCode, outcome.ErrorMessage, outcome.ErrorStage);
                    }
                }

                // The shared feature line ids are cleared only on the paths that reach here:
                // cancelled, succeeded or other failure.
                global::Commands.Production.GradingStateManager.FeatureLineIds = null;
                return exportResult = outcome;
            }
            finally
            {
                // This runs even if Run throws. If the stress check itself throws, its exception
                // replaces the one from the try block.
                RunCadFinalizerStressIfEnabled(activeDocument);
            }
        }

        internal static void RunCadFinalizerStressIfEnabled(Autodesk.AutoCAD.ApplicationServices.Document activeDocument)
        {
            // The check is opt-in and runs only when the variable is exactly "1". Any other value,
            // or an unset variable, returns immediately.
            if (Environment.GetEnvironmentVariable("CFB_E2E_CAD_FINALIZER_STRESS") != "1")
            {
                return;
            }

            // When the undo state cannot be read, a skipped breadcrumb is written and the method
            // returns without throwing.
            if (!LORDETEC.Civil3D.Common.Managers.DocumentManager.TryCaptureUndoDiagnosticState(activeDocument, out var undoState))
            {
                Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-finalizer-stress-skipped", new Dictionary<string, object>
                {
                    ["hostStateUnavailable"] = true
                });
                return;
            }

            var activeTransactionCount = undoState.ActiveTransactionCount;
            var hasTopTransaction = undoState.HasTopTransaction;
            Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-finalizer-stress-start", new Dictionary<string, object>
            {
                ["activeTransactions"] = activeTransactionCount,
                ["topTransactionNull"] = !hasTopTransaction
            }, undoState.DocumentName);
            // Any open transaction or any top transaction makes this throw. Since it is called
            // from ExportToCAD's finally, the exception leaves ExportToCAD.
            if (activeTransactionCount != 0 || hasTopTransaction)
            {
                throw new InvalidOperationException(
                    "Finalizer stress requires all CAD transactions to be closed; active=" +
                    activeTransactionCount +
                    ", topTransaction=" +
                    hasTopTransaction +
                    ".");
            }

            // The values are written as constants because reaching this line proves there are zero
            // transactions and no top transaction.
            Civil3dE2EEventSink.RecordCrashBreadcrumb("cad-finalizer-stress-complete", new Dictionary<string, object>
            {
                ["activeTransactions"] = 0,
                ["topTransactionNull"] = true
            }, undoState.DocumentName);
        }

        internal static void RecordExportPhase(
            string phase,
            Autodesk.AutoCAD.ApplicationServices.Document activeDocument,
            BlockLots blockLots,
            ExportResult result,
            long durationMs,
            long elapsedMs,
            int featureLineCount,
            IDictionary<string, object> summaryCounts)
        {
            // Every step sits inside the try. Only exceptions that ExceptionHelper deems critical
            // escape.
            try
            {
                // The base context carries the BlockLots identifiers and, when a result is given,
                // its outcome and verification payload.
                var phaseContext = BuildExportProgressContext(blockLots, result);
                phaseContext["phase"] = phase;
                phaseContext["durationMs"] = durationMs;
                phaseContext["elapsedMs"] = elapsedMs;
                phaseContext["featureLineCount"] = featureLineCount;
                // A null result means the phase is being recorded before the export finished, so
                // the status reads "started".
                phaseContext["status"] = result?.Status.ToString() ?? "started";
                // Summary counts are written last and overwrite same-named keys. For example, a
                // "phase" entry in summaryCounts would replace the phase argument.
                if (summaryCounts != null)
                {
                    foreach (var count in summaryCounts)
                        phaseContext[count.Key] = count.Value;
                }

                PluginActivityTracker.RecordOperation(
                    "cad-export",
                    phase,
                    activeDocument?.Name,
                    phaseContext);
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    "cad-export-phase-breadcrumb",
                    phaseContext,
                    activeDocument?.Name);

                // Each missing value falls back to "unknown", "none", "pending" or 0, so the log
                // line is always complete.
                WebView2InitLogger.Instance.LogMessage(
                    "[CAD Export][phase] " +
                    $"phase={phase} durationMs={durationMs} " +
                    $"export={blockLots?.Uuid ?? "unknown"} " +
                    $"project={blockLots?.ProjectId ?? "unknown"} " +
                    $"lotSet={blockLots?.LotSetId ?? "unknown"} " +
                    $"itemType={blockLots?.ExportItemType ?? "unknown"} activeIds={blockLots?.ActiveProjectExportIds?.Count ?? 0} " +
                    $"session={blockLots?.ExportSessionId?.ToString() ?? "unknown"} " +
                    $"status={phaseContext["status"]} outcome={result?.Outcome ?? "pending"} " +
                    $"elapsedMs={elapsedMs} error={result?.ErrorCode ?? "none"} " +
                    $"message={result?.ErrorMessage ?? "none"}");

                // The same context dictionary is sent to the activity tracker, the crash
                // breadcrumb and the E2E event sink.
                Civil3dE2EEventSink.Record("cad-export-phase", activeDocument, phaseContext);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Progress diagnostics must never change the export result.
            }
        }

        /// <summary>
        /// Blank or null string fields are left out rather than written as empty. The active export
        /// id count is always present and is 0 when the list or BlockLots is null.
        /// </summary>
        internal static Dictionary<string, object> BuildExportProgressContext(BlockLots blockLots, ExportResult result = null)
        {
            var context = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(blockLots?.Uuid))
                context["blockLotsUuid"] = blockLots.Uuid;
            if (!string.IsNullOrWhiteSpace(blockLots?.LotSetId))
                context["lotSetId"] = blockLots.LotSetId;
            if (!string.IsNullOrWhiteSpace(blockLots?.ProjectId))
                context["projectId"] = blockLots.ProjectId;
            if (!string.IsNullOrWhiteSpace(blockLots?.SolutionId))
                context["solutionId"] = blockLots.SolutionId;
            if (!string.IsNullOrWhiteSpace(blockLots?.JobId))
                context["jobId"] = blockLots.JobId;
            if (!string.IsNullOrWhiteSpace(blockLots?.AreaId))
                context["areaId"] = blockLots.AreaId;
            if (!string.IsNullOrWhiteSpace(blockLots?.ExportItemType))
                context["exportItemType"] = blockLots.ExportItemType;
            context["activeProjectExportIdCount"] = blockLots?.ActiveProjectExportIds?.Count ?? 0;
            // The session id is added only when it holds an int value.
            if (blockLots?.ExportSessionId is int exportSessionId)
                context["exportSessionId"] = exportSessionId;
            if (result != null)
            {
                context["outcome"] = result.Outcome;
                context["errorCode"] = result.ErrorCode;
                context["errorMessage"] = result.ErrorMessage;
                // The verification dictionary is converted with Newtonsoft into a JToken, so
                // nested categories serialize as a JSON object.
                context["verification"] = JToken.FromObject(BuildVerificationPayload(result.Verification));
            }

            return context;
        }

        private static Dictionary<string, object> BuildVerificationPayload(CadExportVerification verification)
        {
            // A missing verification is replaced with a failed placeholder, so the payload always
            // carries outcome and error fields.
            verification ??= new CadExportVerification("failed", "missing_verification", "Export verification was not produced.");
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
        /// A new ExportCore with new adapters is built on each call, so no adapter instance is
        /// shared between exports.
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
                (taskName, extraData) =>
                {
                    // Progress is sent through the WebSocket server read at call time. When no
                    // server exists, the update is silently dropped.
                    var server = global::Core.WebSocketServerManager.Server;
                    server?.SendProgress(taskName, null, extraData);
                },
                new ExportVisualCheckAdapter(),
                new CivilExportQaReportService(),
                new ExportCancellationAdapter());
        }

        /// <summary>
        /// The factory's base context is extended with export-specific fields. A missing export
        /// name becomes "unknown_export".
        /// </summary>
        private static Dictionary<string, object> BuildExportTelemetryContext(
            Autodesk.AutoCAD.ApplicationServices.Document activeDocument,
            List<ObjectId> featureLineIds,
            BlockLots blockLots,
            string exportName)
        {
            var context = LORDETEC.Civil3D.Common.Services.PluginTelemetryContextFactory.Create(activeDocument);
            context["export_name"] = exportName ?? "unknown_export";
            // Counts default to 0 when the ids, the BlockLots or its Lots are null.
            context["feature_line_count"] = featureLineIds?.Count ?? 0;
            context["lot_count"] = blockLots?.Lots?.Count ?? 0;
            context["has_export_settings"] = blockLots?.ExportSettings != null;
            // Each export setting flag reads false when ExportSettings is absent, and
            // has_export_settings distinguishes that case from a setting that is actually off.
            context["setbacks_in_2d"] = blockLots?.ExportSettings?.SetbacksIn2d ?? false;
            context["drainage_labels"] = blockLots?.ExportSettings?.DrainageLabels ?? false;
            context["surface_slope_labels"] = blockLots?.ExportSettings?.SurfaceSlopeLabels ?? false;
            return context;
        }
    }
}
