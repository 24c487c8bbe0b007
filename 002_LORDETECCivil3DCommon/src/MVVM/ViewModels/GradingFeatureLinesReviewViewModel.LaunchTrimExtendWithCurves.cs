/*
 * Runs one trim/extend autofix for a hanging grading issue from two pre-selected curves. The
 * command and curve count are checked, and the issue's edge and naked-tip reference point are
 * resolved. The promote-and-trim/extend service then runs inside a database transaction paired
 * with an xref undo capture. Edge endpoints read before and after that call feed
 * TrimExtendResolutionVerdict, and a resolved verdict drives issue-state updates, attribute and
 * label refreshes and flag removal inside the same transaction. Autofocus and the UI refresh wait
 * until the transaction is disposed, and the in-progress flag and WebView publish suppression are
 * raised before the try and released in finally.
 */
#nullable disable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Autofix;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Returns an AutofixExecutionResult rather than letting errors escape. After the service runs
    /// it returns Success with outcome "resolved" or "not_resolved". When the input gate rejects
    /// the call it returns Success with "input_validation_failed", and when the try block throws it
    /// returns Fault with "faulted". Nothing in the body is awaited, so the whole run happens on
    /// the calling thread before the returned task completes.
    /// </summary>
    private async System.Threading.Tasks.Task<AutofixExecutionResult> LaunchTrimExtendWithCurvesAsync(
        System.Collections.Generic.List<ObjectId> curveIds, 
        string command, 
        GradingElementPreparationStatus issue,
        string traceSessionId = null)
    {
        // Logged before any state is touched; a null curveIds list is recorded here as a count of
        // 0 instead of failing.
        _logger.LogOperation(
            nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
            "=== STARTING TRIM/EXTEND OPERATION WITH PRE-SELECTED CURVES ===",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["Command"] = command,
                ["CurveCount"] = curveIds?.Count ?? 0,
                ["IssueId"] = issue?.IssueId ?? "null",
                ["IssueType"] = issue?.LotLineIssueType ?? "null",
                ["Description"] = issue?.Description ?? "null"
            });

        // Both values are filled by BeginAutofixDiagnosticScope and handed back unchanged to
        // CompleteAutofixDiagnosticScope in finally, which ties the completion report to this
        // launch.
        int autofixLaunchGeneration = 0;
        Stopwatch autofixLaunchEvent = null;
        // The returned scope is disposed in finally just before CompleteAutofixDiagnosticScope
        // runs, and the 0 passed here is repeated in that later call.
        var autofixDiagnosticScope = BeginAutofixDiagnosticScope(
            nameof(LaunchTrimExtendWithCurvesAsync),
            issue,
            0,
            out autofixLaunchGeneration,
            out autofixLaunchEvent);
        // Stays "Completed" unless the input gate fails ("InputValidationFailed") or the try block
        // throws ("Faulted"); finally passes whichever value is final to the diagnostic completion
        // and to the unwind trace events.
        var diagnosticOutcome = "Completed";
        // Raised before the try and cleared only near the end of finally, so it covers the
        // geometry change and all post-command work; trace fields report it under the name
        // on_edge_modified_refresh_suppressed.
        _trimExtendAutofixInProgress = true;
        MarkAutofixActivity();
        // Must stay paired with ExitWebViewPublishSuppression in finally; the suppression depth
        // read by the unwind trace events includes this entry until that exit runs.
        EnterWebViewPublishSuppression(nameof(LaunchTrimExtendWithCurvesAsync), traceSessionId);
        try
        {
            // IsTrimCommand also counts "_.TRIM", but the gate below accepts only the exact
            // strings "_TRIM" and "_EXTEND", so "_.TRIM" ends on the input-validation path.
            _logger.LogOperation(
                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                "STEP 1: Validating input parameters",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["IssueId"] = issue.IssueId,
                    ["Command"] = command,
                    ["IsTrimCommand"] = (command == "_TRIM" || command == "_.TRIM"),
                    ["CurveIdsNull"] = curveIds == null,
                    ["CurveCount"] = curveIds?.Count ?? 0,
                    ["CurveHandles"] = curveIds != null ? string.Join(", ", curveIds.Select(id => id.Handle.ToString())) : "null"
                });
            
            // Ordinal, case-sensitive comparison: "_trim", "TRIM" or "_.EXTEND" all skip straight
            // to the validation-failure return at the end of the try.
            if (command == "_TRIM" || command == "_EXTEND")
            {
                // Exactly two curves are required; a null list, one curve or three curves all fall
                // through to the validation-failure return. The two entries are later read by
                // index 0 and 1 for logging.
                if (curveIds != null && curveIds.Count == 2)
                {
                    _logger.LogOperation(
                        nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                        "STEP 2: Input validation passed - finding associated edge",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["LineId"] = issue.LineId,
                            ["GradingLotLinesCount"] = _gradingLotLines?.Count ?? 0
                        });
                    
                    // May return null; the rest of the method copes with that by skipping endpoint
                    // reads and the attribute update, and passes null on to the autofix service.
                    var associatedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);
                    
                    _logger.LogOperation(
                        nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                        "STEP 3: Associated edge lookup result",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["AssociatedEdgeFound"] = associatedEdge != null,
                            ["AssociatedEdgeHandleId"] = associatedEdge?.HandleId ?? "null",
                            ["AssociatedEdgeObjectId"] = associatedEdge?.ObjectId.Handle.ToString() ?? "null"
                        });

                    // Yields an optional WCS reference point for the hanging node and, through the
                    // out parameter, the issue line length measured now, before any geometry
                    // changes; that length later becomes OriginalHangDistance for the verdict.
                    var hangNodeReferenceWcs = TryResolveHangNodeReferenceWcs(
                        issue,
                        associatedEdge,
                        out var issueLineLengthForValidation);

                    // Caches the naked tip once per flag: the first resolved point for a FlagId
                    // wins, and later runs for the same flag leave it unchanged. Nothing is cached
                    // without a point or with a null or empty FlagId.
                    if (hangNodeReferenceWcs.HasValue &&
                        !string.IsNullOrEmpty(issue.FlagId) &&
                        !_flaggedNakedTipByFlagId.ContainsKey(issue.FlagId))
                    {
                        var nakedTipWcs = hangNodeReferenceWcs.Value;
                        // Stored as a Point3dWrapper built from the three coordinates rather than
                        // as the Point3d value itself.
                        _flaggedNakedTipByFlagId[issue.FlagId] = new Point3dWrapper(
                            nakedTipWcs.X,
                            nakedTipWcs.Y,
                            nakedTipWcs.Z);
                    }

                    _logger.LogOperation(
                        nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                        "STEP 4: Preparing combined curve promotion and trim/extend transaction",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["ActiveDocumentExists"] = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != null
                        });
                    
                    // These four values are set inside the transaction block but acted on only
                    // after it is disposed, which keeps autofocus and the UI refresh outside the
                    // open transaction.
                    bool shouldUpdateUI = false;
                    string uiRefreshReason = null;
                    bool autofocusToNextIssueNeeded = false;
                    string autofocusAnchorIssueId = null;
                    
                    _logger.LogOperation(
                        nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                        "STEP 5: Launching combined promotion and trim/extend transaction",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["CurveCount"] = curveIds.Count,
                            ["DescriptionLower"] = (issue.Description ?? "").ToLowerInvariant()
                        });
                    
                    // Determine operation type from description
                    _logger.LogOperation(
                        nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                        "STEP 6: Analyzing description for operation type",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["DescriptionLower"] = (issue.Description ?? "").ToLowerInvariant(),
                            ["ContainsOverhang"] = (issue.Description ?? "").ToLowerInvariant().Contains("overhang"),
                            ["ContainsUnderhang"] = (issue.Description ?? "").ToLowerInvariant().Contains("underhang"),
                            ["ContainsShorthand"] = (issue.Description ?? "").ToLowerInvariant().Contains("shorthand")
                        });
                    
                    // A case-insensitive "overhang" substring selects shortening; anything else,
                    // including "underhang" or an empty description, selects extension. Example:
                    // "Feature line overhang at lot corner" gives "Curve shortening".
                    string operationType = (issue.Description ?? "").ToLowerInvariant().Contains("overhang") ? 
                        "Curve shortening" : "Curve extension";
                    
                    // Execute the combined promotion and trim/extend transaction.
                    var description = (issue.Description ?? "").ToLowerInvariant();
                    // Baseline endpoints captured before the service call. With no edge, or when
                    // the read fails, startedWithCurrentEdge is false and every before/after
                    // comparison below is skipped.
                    Point3dWrapper currentStart = null;
                    Point3dWrapper currentEnd = null;
                    var startedWithCurrentEdge = associatedEdge != null &&
                        TryReadCurrentEdgeEndpoints(associatedEdge, out currentStart, out currentEnd);
                    // Defaults describe a run that resolved nothing; they are declared outside the
                    // using block because trace events and the returned metadata read them after
                    // the transaction is disposed.
                    var endpointChanged = false;
                    var endpointInspectionSkipped = true;
                    var operationSuccessful = false;
                    string successReason = null;
                    var cleanupPath = "no_op";
                    // Started before the transaction opens, so the geometry_command_complete
                    // duration includes transaction and undo-capture setup as well as the service
                    // call.
                    var geometryTraceWatch = Stopwatch.StartNew();
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "geometry_command_start",
                        "geometry_command",
                        null,
                        "started",
                        null,
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["command"] = command,
                            ["curve_count"] = curveIds.Count
                        },
                        false);

                    // The transaction and the xref undo capture are completed only when the
                    // service reports Success, as checked at the end of this block; any other
                    // outcome, or an exception, disposes them without Complete or Commit.
                    using (var dbTransaction = TransactionContext.StartTransaction(
                        DocumentManager.ActiveDocument,
                        "AutofixTrimExtend"))
                    using (var xrefUndoCapture = XrefAutofixUndoJournal.BeginCapture(
                        DocumentManager.ActiveDocument))
                    {
                        // Receives every grading lot line that is an EdgeWrapperBase (null when
                        // the list itself is null), the possibly null edge, the optional reference
                        // point and the lowercased description.
                        var result = HangingIssueAutofixService.RunPromoteAndTrimExtend(
                            curveIds,
                            _gradingLotLines?.OfType<EdgeWrapperBase>(),
                            associatedEdge,
                            hangNodeReferenceWcs,
                            description);

                        _logger.LogOperation(
                            nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                            "STEP 7 COMPLETE: Combined trim/extend autofix completed",
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["Success"] = result.Success,
                                ["Status"] = result.Status.ToString(),
                                ["IssueId"] = issue.IssueId,
                                ["ErrorMessage"] = result.ErrorMessage ?? "none",
                                ["AssociatedEdgeFound"] = associatedEdge != null,
                                ["Curve1Handle"] = curveIds[0].Handle.ToString(),
                                ["Curve2Handle"] = curveIds[1].Handle.ToString()
                            });
                        geometryTraceWatch.Stop();
                        // "success" here needs a non-null result, Success and PromptStatus.OK
                        // together; the same test is repeated as commandReportedSuccess below.
                        RecordAutofixTraceEvent(
                            traceSessionId,
                            "geometry_command_complete",
                            "geometry_command",
                            geometryTraceWatch.ElapsedMilliseconds,
                            status: result != null && result.Success && result.Status == PromptStatus.OK ? "success" : "not_ok",
                            fields: new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["command"] = command,
                                ["command_status"] = result?.Status.ToString() ?? "null",
                                ["command_success"] = result?.Success ?? false,
                                ["command_error"] = result?.ErrorMessage ?? string.Empty
                            });

                        _logger.LogOperation(
                            nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                            "STEP 7D: Geometry transaction completed - continuing post-command resolution without an open transaction",
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["CommandSuccess"] = result?.Success ?? false,
                                ["CommandStatus"] = result?.Status.ToString() ?? "null"
                            });

                        _logger.LogOperation(
                            nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                            "STEP 8: Command launched - waiting for user to complete operation",
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["Success"] = result.Success,
                                ["Status"] = result.Status.ToString(),
                                ["StatusOK"] = (result.Status == PromptStatus.OK),
                                ["ErrorMessage"] = result.ErrorMessage ?? "none"
                            });
                        
                        // Gates every post-command read: when false, new endpoints are never read,
                        // endpoint moves and the nearest distance become NaN, and EndsMatched is
                        // passed to the verdict as null.
                        var commandReportedSuccess = result != null &&
                                                     result.Success &&
                                                     result.Status == PromptStatus.OK;
                        Point3dWrapper newStart = null;
                        Point3dWrapper newEnd = null;
                        // Short-circuit order matters: the edge is read only after a reported
                        // success and only when one was found, so otherwise newStart and newEnd
                        // stay null.
                        var canInspectResolvedEdge = commandReportedSuccess &&
                                                     associatedEdge != null &&
                                                     TryReadCurrentEdgeEndpoints(associatedEdge, out newStart, out newEnd);
                        // Needs readings from both before and after the call, and is true when
                        // either endpoint moved according to HasPointChanged. Like
                        // endpointInspectionSkipped, it feeds logs, trace fields and return
                        // metadata only; the verdict works from the distances below.
                        endpointChanged = startedWithCurrentEdge &&
                                          canInspectResolvedEdge &&
                                          (HasPointChanged(currentStart, newStart) ||
                                           HasPointChanged(currentEnd, newEnd));
                        endpointInspectionSkipped = !startedWithCurrentEdge || !canInspectResolvedEdge;

                        // Distance from the naked tip to whichever new endpoint is closer.
                        // Example: a new start 0.0004 away and a new end 48.2 away give 0.0004.
                        // Without a reference point or an after-reading the value is NaN and
                        // NakedNodeKnown is false.
                        var referenceDistanceKnown = hangNodeReferenceWcs.HasValue && canInspectResolvedEdge;
                        var newNearestDistance = referenceDistanceKnown
                            ? Math.Min(
                                DistanceFromWrapperToPoint(newStart, hangNodeReferenceWcs.Value),
                                DistanceFromWrapperToPoint(newEnd, hangNodeReferenceWcs.Value))
                            : double.NaN;

                        // Per-endpoint movement, each measured from its own old position. Example:
                        // a start moved from (10,0,0) to (10,2.5,0) gives 2.5 while an untouched
                        // end gives 0. Both are NaN when either reading is missing.
                        var hasEndpointMovementData = startedWithCurrentEdge && canInspectResolvedEdge;
                        var startEndpointMove = hasEndpointMovementData
                            ? DistanceBetweenWrappers(currentStart, newStart)
                            : double.NaN;
                        var endEndpointMove = hasEndpointMovementData
                            ? DistanceBetweenWrappers(currentEnd, newEnd)
                            : double.NaN;

                        // EndsMatched is forwarded only after a reported success. The equal-point
                        // tolerance comes from the document manager's global setting, while the
                        // very-small-issue length is fixed at 0.001 drawing units.
                        var verdict = TrimExtendResolutionVerdict.Decide(new TrimExtendVerdictInput
                        {
                            CommandSuccessful = commandReportedSuccess,
                            EndsMatched = commandReportedSuccess ? result.EndsMatched : null,
                            NakedNodeKnown = referenceDistanceKnown,
                            NearestEndpointToNakedNode = newNearestDistance,
                            // Remembered from before the command ran, so this survives
                            // no matter how badly the command moved the endpoints.
                            OriginalHangDistance = issueLineLengthForValidation,
                            StartEndpointMove = startEndpointMove,
                            EndEndpointMove = endEndpointMove,
                            EqualPointTolerance = Managers.DocumentManager.GlobalEqualPointTolerance,
                            VerySmallNodeIssueLength = 0.001
                        });

                        // cleanupPath is provisional: on the resolved branch it is overwritten
                        // with "flag_cleanup_in_autofix_step" or "already_gone" before anything
                        // reads it for the return.
                        operationSuccessful = verdict.Resolved;
                        successReason = verdict.Reason;
                        cleanupPath = operationSuccessful
                            ? "flag_manager_cleanup"
                            : "no_op";
                        
                        _logger.LogOperation(
                            nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                            "STEP 10B: Operation success check",
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["ResultSuccess"] = result?.Success ?? false,
                                ["ResultStatus"] = result?.Status.ToString() ?? "null",
                                ["CommandSuccessful"] = commandReportedSuccess,
                                ["OperationSuccessful"] = operationSuccessful,
                                ["EndpointChanged"] = endpointChanged,
                                ["EndpointInspectionSkipped"] = endpointInspectionSkipped,
                                ["OriginalStart"] = FormatPoint(currentStart),
                                ["NewStart"] = FormatPoint(newStart),
                                ["OriginalEnd"] = FormatPoint(currentEnd),
                                ["NewEnd"] = FormatPoint(newEnd),
                                ["SuccessReason"] = successReason
                            });

                        // Labelled "resolved_candidate" because the issue-state transition further
                        // down can still fail after the verdict resolved.
                        RecordAutofixTraceEvent(
                            traceSessionId,
                            "endpoint_check_complete",
                            "post_command_evaluation",
                            status: operationSuccessful ? "resolved_candidate" : "not_resolved",
                            fields: new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["endpoint_changed"] = endpointChanged,
                                ["endpoint_inspection_skipped"] = endpointInspectionSkipped,
                                ["command_successful"] = commandReportedSuccess,
                                ["operation_successful"] = operationSuccessful,
                                ["issue_resolution_path"] = operationSuccessful ? successReason : "none",
                                ["original_start"] = FormatPoint(currentStart),
                                ["new_start"] = FormatPoint(newStart),
                                ["original_end"] = FormatPoint(currentEnd),
                                ["new_end"] = FormatPoint(newEnd),
                                ["on_edge_modified_refresh_suppressed"] = _trimExtendAutofixInProgress
                            });

                        if (operationSuccessful)
                        {
                            // Command status is keyed by line id, flag id and issue type; the
                            // unresolved branch writes "Error" under the same key.
                            _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success");
                            // Recomputes the same value from the same description as the earlier
                            // assignment, so operationType does not change here.
                            operationType = (issue.Description ?? "").ToLowerInvariant().Contains("overhang") ? 
                                "Curve shortening" : "Curve extension";
                            
                            // Update UI controls
                            shouldUpdateUI = true;
                            // Becomes the RefreshUI reason and the "operation" field of the UI
                            // trace events once the transaction is disposed.
                            uiRefreshReason = (operationType == "Curve shortening") ? 
                                "Issue resolved by curve shortening" : "Issue resolved by curve extension";
                            
                            // Check if auto-focus should be triggered
                            if (_autoFocusEnabled)
                            {
                                // Only recorded here; the delayed autofocus is scheduled after the
                                // transaction is disposed, anchored on this issue's id.
                                autofocusToNextIssueNeeded = true;
                                autofocusAnchorIssueId = issue.IssueId;
                            }

                            ReleaseTrimExtendFocusTracking();

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 11: Endpoint changed - checking if issue was currently focused",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["FlagId"] = issue.FlagId
                                });

                            // Captured for the completion log only; the autofocus request above
                            // depends on _autoFocusEnabled, not on this value.
                            var wasCurrentlyFocused = IsFocusedOnIssue(issue);

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 12: Focus check result",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                                    ["FlagObjectValid"] = ObjectHelpers.TryGetObjectIdFromHandle(issue.FlagId, out var flagId)
                                });

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 13: Preparing flag cleanup for issue artifacts",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["FlagId"] = issue.FlagId
                                });

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 14: Resolving immediately and removing the flag inside the autofix transaction",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["FlagId"] = issue.FlagId,
                                    ["EndpointInspectionSkipped"] = endpointInspectionSkipped,
                                    ["ResultSuccess"] = result.Success,
                                    ["CleanupStrategy"] = "InlineWithinAutofixStep"
                                });
                            // The flag is erased below only if it still exists in the database;
                            // "already_gone" skips the erase but the run still counts as resolved.
                            cleanupPath = IsIssueFlagPresentInDatabase(issue)
                                ? "flag_cleanup_in_autofix_step"
                                : "already_gone";

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 16: Canceling active command",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId
                                });
                            // Both branches cancel any active command after the service has
                            // returned.
                            CancelActiveCommand();

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "STEP 17: Refreshing UI",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["Disposed"] = _disposed
                                });

                            // A failure to refresh label handlers is logged and swallowed, so it
                            // cannot turn a resolved run into a Fault result.
                            try
                            {
                                LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                                _logger.LogOperation(
                                    nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                                    "Label event handlers refreshed after curve modification command",
                                    new System.Collections.Generic.Dictionary<string, object>
                                    {
                                        ["IssueId"] = issue.IssueId,
                                        ["Command"] = command
                                    });
                            }
                            catch (System.Exception refreshEx)
                            {
                                _logger.LogError(
                                    nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                                    "Error refreshing label event handlers after curve modification",
                                    refreshEx);
                            }

                            // Skipped when no edge was found; the issue-state transition below
                            // still runs either way.
                            if (associatedEdge != null)
                            {
                                UpdateAttributeToValid(issue, associatedEdge);
                            }
                            // If the state manager refuses the transition, the UI refresh is
                            // cancelled and the flag is left in place, but the "Success" command
                            // status, the autofocus request and the "resolved" outcome all stand.
                            if (!TryResolveIssueInState(issue, operationType))
                            {
                                shouldUpdateUI = false;
                                uiRefreshReason = null;
                                _logger.LogWarning(
                                    nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                                    "Geometry command succeeded but issue did not transition to resolved state",
                                    new System.Collections.Generic.Dictionary<string, object>
                                    {
                                        ["IssueId"] = issue.IssueId,
                                        ["FlagId"] = issue.FlagId,
                                        ["CleanupPath"] = cleanupPath,
                                        ["Command"] = command
                                    });
                            }
                            else if (string.Equals(cleanupPath, "flag_cleanup_in_autofix_step", StringComparison.OrdinalIgnoreCase))
                            {
                                // Runs before the transaction is completed, so the flag erase and
                                // the geometry change land in one undo step.
                                EraseIssueFlagWithinAutofixStep(issue, traceSessionId);
                            }

                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "=== CURVE OPERATION COMPLETED SUCCESSFULLY - FLAG REMOVED IN THE SAME UNDO STEP ===",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["FlagId"] = issue.FlagId,
                                    ["FlagRemovedInStep"] = string.Equals(cleanupPath, "flag_cleanup_in_autofix_step", StringComparison.OrdinalIgnoreCase),
                                    ["WasCurrentlyFocused"] = wasCurrentlyFocused,
                                    ["AutoFocusTriggered"] = wasCurrentlyFocused && _autoFocusEnabled,
                                    ["Note"] = "Geometry change and flag removal are one undo step"
                                });
                        }
                        else
                        {
                            // The issue stays active with an "Error" command status;
                            // shouldUpdateUI stays false, so no refresh or highlight clear follows
                            // after the transaction.
                            _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
                            _logger.LogOperation(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                                "=== USER DID NOT COMPLETE THE OPERATION - COMMAND DID NOT REPORT SUCCESS - KEEPING ISSUE ACTIVE ===",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["IssueId"] = issue.IssueId,
                                    ["FlagId"] = issue.FlagId,
                                    ["EndpointInspectionSkipped"] = endpointInspectionSkipped,
                                    ["EndpointChanged"] = endpointChanged,
                                    ["ResultSuccess"] = result?.Success ?? false,
                                    ["ResultStatus"] = result?.Status.ToString() ?? "null"
                                });
                            CancelActiveCommand();
                        
                            // Note: No UI update needed since operation was cancelled - UI already reflects current state
                        }

                        // Only the service's Success decides the commit, so a not-OK status or an
                        // unresolved verdict still commits the geometry change. The xref capture
                        // is committed before the transaction completes.
                        if (result != null && result.Success)
                        {
                            xrefUndoCapture.Commit();
                            dbTransaction.Complete();
                        }
                    }
                    
                    // Perform auto-focus if needed (after transaction completes)
                    if (autofocusToNextIssueNeeded)
                    {
                        // Runs after both using blocks are disposed; the trace session id links
                        // the delayed autofocus to this run.
                        ScheduleDelayedAutofocusAfterTrimExtend(autofocusAnchorIssueId, traceSessionId);
                    }
                    
                    // Single consolidated UI refresh for both operation types
                    if (shouldUpdateUI && !_disposed)
                    {
                        // The stopwatch covers only the RefreshUI call; the trace marks the
                        // refresh as queued rather than finished.
                        var uiRefreshWatch = Stopwatch.StartNew();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "ui_refresh_start",
                            "post_fix_ui",
                            status: "started",
                            fields: new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["operation"] = uiRefreshReason ?? string.Empty
                            });
                        RefreshUI(
                            uiRefreshReason,
                            traceSessionId);
                        uiRefreshWatch.Stop();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "ui_refresh_dispatched",
                            "post_fix_ui",
                            uiRefreshWatch.ElapsedMilliseconds,
                            status: "queued",
                            fields: new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["operation"] = uiRefreshReason ?? string.Empty
                            });

                        var highlightClearWatch = Stopwatch.StartNew();
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "highlight_clear_start",
                            "post_fix_ui",
                            status: "started");
                        try
                        {
                            // Non-critical exceptions are traced and logged and do not stop the
                            // viewer refresh below; critical ones fail the filter and reach the
                            // outer catch, which returns a Fault.
                            ZoomHelpers.ClearReviewHighlightsSync(ObjectId.Null);
                            highlightClearWatch.Stop();

                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "highlight_clear_complete",
                                "post_fix_ui",
                                highlightClearWatch.ElapsedMilliseconds,
                                status: "completed");
                        }
                        catch (System.Exception highlightClearEx) when (!ExceptionHelper.IsCriticalException(highlightClearEx))
                        {
                            highlightClearWatch.Stop();
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "highlight_clear_fault",
                                "post_fix_ui",
                                highlightClearWatch.ElapsedMilliseconds,
                                status: "faulted",
                                exception: highlightClearEx);

                            _logger.LogError(
                                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync),
                                "Post-transaction highlight clear failed",
                                highlightClearEx);
                        }

                        // Queued whether or not autofocus was requested; the reason name marks it
                        // as the fallback when autofocus also runs.
                        QueueTrimExtendViewerRefreshAfterBatch(
                            traceSessionId,
                            autofocusToNextIssueNeeded
                                ? "trim_extend_post_fix_autofocus_fallback"
                                : "trim_extend_post_fix");

                        if (autofocusToNextIssueNeeded)
                        {
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "viewer_refresh_batch_queued_with_autofocus",
                                "post_fix_ui",
                                status: "queued",
                                fields: new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["reason"] = "autofocus_primary_with_viewer_refresh_fallback",
                                    ["anchor_issue_id"] = autofocusAnchorIssueId ?? string.Empty
                                });
                        }
                    }

                    // These unwind events read the suppression depth before finally leaves the
                    // gate, so the value still includes this call's own entry.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_completion_ready",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        fields: new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["issue_id"] = issue?.IssueId ?? string.Empty,
                            ["command"] = command ?? string.Empty,
                            ["cleanup_path"] = cleanupPath ?? string.Empty,
                            ["post_trim_extend_ui_update"] = shouldUpdateUI,
                            ["post_trim_extend_autofocus"] = autofocusToNextIssueNeeded,
                            ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                        });
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_return_ready",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        fields: new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["issue_id"] = issue?.IssueId ?? string.Empty,
                            ["command"] = command ?? string.Empty,
                            ["cleanup_path"] = cleanupPath ?? string.Empty,
                            ["post_trim_extend_ui_update"] = shouldUpdateUI,
                            ["post_trim_extend_autofocus"] = autofocusToNextIssueNeeded,
                            ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                        });

                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "trim_extend_return_prepare",
                        "autofix_unwind",
                        status: operationSuccessful ? "resolved" : "not_resolved",
                        fields: new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["issue_id"] = issue?.IssueId ?? string.Empty,
                            ["command"] = command ?? string.Empty,
                            ["cleanup_path"] = cleanupPath ?? string.Empty
                        });

                    // Success is returned whether or not the issue resolved, so callers must read
                    // the outcome. trim_extend_autofocus_suppressed is always false on this path.
                    var autofixCompletionResult = AutofixExecutionResult.Success(
                        outcome: operationSuccessful ? "resolved" : "not_resolved",
                        metadata: new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["command"] = command,
                            ["endpoint_changed"] = endpointChanged,
                            ["endpoint_inspection_skipped"] = endpointInspectionSkipped,
                            ["cleanup_path"] = cleanupPath,
                            ["issue_resolution_path"] = operationSuccessful ? successReason : "none",
                            ["trim_extend_autofocus_suppressed"] = false,
                            ["on_edge_modified_refresh_suppressed"] = _trimExtendAutofixInProgress
                        });

                    return autofixCompletionResult;
                }
            }
            
            
            // Reached when the command is not exactly "_TRIM" or "_EXTEND" or the curve count is
            // not two; no geometry, transaction or issue state has been touched at this point.
            diagnosticOutcome = "InputValidationFailed";

            ReportAutofixCommandFailure(
                issue,
                $"Trim/extend input validation failed (command={command}, curveCount={curveIds?.Count ?? 0})");

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_return_ready",
                "autofix_unwind",
                status: "input_validation_failed",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["curve_count"] = curveIds?.Count ?? 0,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });

            // Returned as Success rather than Fault, so callers tell a rejected input apart only
            // by the "input_validation_failed" outcome.
            return AutofixExecutionResult.Success(
                outcome: "input_validation_failed",
                metadata: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["command"] = command,
                    ["curve_count"] = curveIds?.Count ?? 0
                });
        }
        catch (System.Exception ex)
        {
            // An exception from the edge lookup, transaction, service or post-command steps lands
            // here; it sets the command status to "Error", is logged with its stack trace and is
            // turned into a Fault result.
            diagnosticOutcome = "Faulted";
            _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error");
            _logger.LogError(
                nameof(GradingFeatureLinesReviewViewModel) + "." + nameof(LaunchTrimExtendWithCurvesAsync), 
                "=== ERROR LAUNCHING TRIM/EXTEND COMMAND WITH PRE-SELECTED CURVES ===",
                ex,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Command"] = command,
                    ["IssueId"] = issue?.IssueId ?? "null",
                    ["CurveCount"] = curveIds?.Count ?? 0,
                    ["ExceptionMessage"] = ex.Message,
                    ["ExceptionType"] = ex.GetType().Name,
                    ["StackTrace"] = ex.StackTrace
                });

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_return_ready",
                "autofix_unwind",
                status: "faulted",
                exception: ex,
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["curve_count"] = curveIds?.Count ?? 0,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });

            // finally runs after this return value is produced, so the unwind trace events below
            // follow the "faulted" trace.
            return AutofixExecutionResult.Fault(
                ex,
                outcome: "faulted",
                metadata: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["command"] = command
                });
        }
        finally
        {
            // Teardown order is fixed: dispose the diagnostic scope, complete the diagnostic
            // report, clear the in-progress flag, then leave the publish gate. Each step is
            // bracketed by a trace event, so an interrupted unwind shows where it stopped.
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_enter",
                "autofix_unwind",
                status: "entered",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["diagnostic_outcome"] = diagnosticOutcome ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                    ["trim_extend_in_progress"] = _trimExtendAutofixInProgress
                });

            // Disposed before CompleteAutofixDiagnosticScope reports the outcome.
            autofixDiagnosticScope.Dispose();
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_after_diagnostic_scope_dispose",
                "autofix_unwind",
                status: "completed",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });

            // Receives the generation and stopwatch from the begin call together with the final
            // diagnosticOutcome.
            CompleteAutofixDiagnosticScope(
                nameof(LaunchTrimExtendWithCurvesAsync),
                issue,
                0,
                autofixLaunchGeneration,
                autofixLaunchEvent,
                diagnosticOutcome);
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_after_diagnostic_complete",
                "autofix_unwind",
                status: diagnosticOutcome ?? "completed",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_before_inprogress_reset",
                "autofix_unwind",
                status: "pending",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                    ["trim_extend_in_progress"] = _trimExtendAutofixInProgress
                });
            // Cleared only after the diagnostic scope is done, so trace events up to here still
            // report the trim/extend as in progress.
            _trimExtendAutofixInProgress = false;
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_after_inprogress_reset",
                "autofix_unwind",
                status: "completed",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth),
                    ["trim_extend_in_progress"] = _trimExtendAutofixInProgress
                });

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_before_publish_gate_exit",
                "autofix_unwind",
                status: "pending",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });
            // Left last, so every step above still runs under publish suppression; it must match
            // the enter call made before the try.
            ExitWebViewPublishSuppression(nameof(LaunchTrimExtendWithCurvesAsync), traceSessionId);
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "trim_extend_finally_after_publish_gate_exit",
                "autofix_unwind",
                status: "completed",
                fields: new System.Collections.Generic.Dictionary<string, object>
                {
                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                    ["command"] = command ?? string.Empty,
                    ["suppression_depth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                });
        }
    }
}
