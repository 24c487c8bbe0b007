/*
 * Handles two review-panel actions and the per-item bookkeeping of bulk auto-fix. Dismiss-all
 * drops the CAD focus and erases every managed flag through a serialized cleanup call. Only after
 * that does it empty the issue state and refresh the UI. For bulk auto-fix, candidates and
 * trim/extend requests are built from issues, and each trim/extend or overlap outcome is written
 * back to the issue state manager. Resolved issues are appended to a caller-owned flag-cleanup
 * list. Each item handled here ends in RecordBulkAutofixItem, which counts it on the shared
 * progress tracker, traces it and may publish a throttled progress snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using adWin = Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CADApp = Autodesk.AutoCAD.ApplicationServices.Application;
using CIV3D = Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services.Autofix;
using LORDETEC.Civil3D.Common.Helpers;
using Dtos;
using Resolvers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for Grading Element Preparation Review UI
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Determines the appropriate AutoCAD command to use based on error type
        /// For node/overhang errors, differentiates between shorthand/underhang and overhang
        /// </summary>
        private string DetermineCommandForErrorType(GradingElementPreparationStatus issue)
        {
            // Any exception ends in the catch and yields "SELECT", including the one a null issue
            // raises on the first property read, so callers always get a non-null command string.
            try
            {
                // For node and overhang errors, differentiate between error subtypes
                if ((issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang") && !string.IsNullOrEmpty(issue.Description))
                {
                    // Only Node and Overhang issues with a non-empty description reach this point,
                    // and lower-casing once makes the keyword checks case-insensitive. The
                    // shorthand/underhang test runs first, so a description mentioning both
                    // "underhang" and "overhang" maps to _EXTEND, while "Overhang of 0.03 ft" maps
                    // to _TRIM.
                    var description = issue.Description.ToLowerInvariant();
                    
                    // Check for shorthand/underhang errors -> use EXTEND
                    if (description.Contains("shorthand") || description.Contains("underhang"))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                            "Determined EXTEND command for shorthand/underhang node error",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "Description", issue.Description },
                                { "Command", "EXTEND" }
                            });
                        // The leading underscore is AutoCAD's prefix for the language-independent
                        // command name; the SELECT results are returned without it.
                        return "_EXTEND";
                    }
                    // Check for overhang errors -> use TRIM
                    else if (description.Contains("overhang"))
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                            "Determined TRIM command for overhang node error",
                            new Dictionary<string, object>
                            {
                                { "IssueId", issue.IssueId },
                                { "Description", issue.Description },
                                { "Command", "TRIM" }
                            });
                        return "_TRIM";
                    }
                    
                    // If no specific subtype is identified, default to SELECT
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                        "Unknown node error type - defaulting to SELECT",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "Description", issue.Description },
                            { "Command", "SELECT" }
                        });
                    // A Node or Overhang issue whose description names neither subtype, e.g. "Node
                    // gap", falls back to SELECT rather than a geometry edit.
                    return "SELECT";
                }
                
                // For all other issue types, use SELECT
                _logger.LogOperation("SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                    "Non-node error type - using SELECT command",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "IssueType", issue.LotLineIssueType },
                        { "Command", "SELECT" }
                    });
                return "SELECT";
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.DetermineCommandForErrorType",
                    "Error determining command for error type",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue?.IssueId ?? "null" },
                        { "IssueType", issue?.LotLineIssueType ?? "null" }
                    });
                // Default to SELECT on error for safety
                return "SELECT";
            }
        }
        /// <summary>
        /// Ordering is the rule here: CAD flags are erased first and the state manager is cleared
        /// only after that returns, so a failure during the erase leaves every issue listed.
        /// </summary>
        private async Task OnDismissAllItems(object obj)
        {
            // The session is read before the first await and then reused as the session override
            // for the flag cleanup and in both breadcrumbs.
            var dismissSession = CadCommandGate.GetActiveSession();
            // Pending autofocus work is cancelled up front so queued focus work does not act on
            // issues that are being dismissed.
            CancelPendingAutofocusWork("OnDismissAllItems.Start", null, true);
            // Volatile reads fetch current values of the message sequence and dispatch counter for
            // the crash breadcrumb.
            CadCommandGate.RecordCrashBreadcrumb(
                "review-dismiss-all-requested",
                dismissSession,
                "review-dismiss-all",
                "requested",
                new Dictionary<string, object>
                {
                    { "payloadType", obj?.GetType().FullName ?? string.Empty },
                    { "activeIssueCount", _issueStateManager.GetActiveIssues().Count },
                    { "processType", _currentProcessType.ToString() },
                    { "autoFocusEnabled", _autoFocusEnabled },
                    { "reviewMessageSequence", Volatile.Read(ref _reviewMessageSequence) },
                    { "reviewDispatchCount", Volatile.Read(ref _reviewEventDispatchCounter) }
                });
            RecordAutofixUiTraceEvent(
                requestId: null,
                eventName: "review_dismiss_all_requested",
                source: "review_interaction",
                outcome: "started",
                force: true);
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                "=== STARTING DISMISS ALL ISSUES OPERATION ===",
                new Dictionary<string, object>
                {
                    { "InputObjectType", obj?.GetType().Name ?? "null" },
                    { "InputObjectValue", obj?.ToString() ?? "null" }
                });
            
            try
            {
                // Get all active issues before clearing
                var activeIssues = _issueStateManager.GetActiveIssues();
                // The count is taken once and reused for the early exit, the log entries and the
                // trace payloads; the list itself only feeds the ID log.
                int issueCount = activeIssues.Count;
                
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 1: Found active issues to dismiss",
                    new Dictionary<string, object>
                    {
                        { "ActiveIssuesCount", issueCount },
                        { "IssueIds", string.Join(", ", activeIssues.Select(i => i.IssueId)) }
                    });
                
                // Skip the rest if no issues
                if (issueCount == 0)
                {
                    // With nothing active the method returns before touching focus or flags. For
                    // this click only the started trace event is recorded, with no completion
                    // event.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                        "No active issues to dismiss",
                        new Dictionary<string, object>
                        {
                            { "ActiveIssuesCount", 0 }
                        });
                    return;
                }
                
                // Clear the review focus, then all managed flags from AutoCAD in one operation
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 2: Clearing review focus before flag cleanup",
                    new Dictionary<string, object>
                    {
                        { "FlagCount", issueCount },
                        { "WasCurrentlyFocused", _isHighlighted || !string.IsNullOrEmpty(_currentFocusedIssueId) }
                    });

                // Focus is dropped before the bulk erase so no highlight is left pointing at flags
                // that are about to be removed.
                UnfocusElement("OnDismissAllItems.BeforeFlagCleanup", null);

                // The lambda throws when TryClearAllFlagsInline reports an incomplete erase, so a
                // partial cleanup is reported as a failure instead of a count; on success it
                // yields the number of flags erased. ConfigureAwait(false) means the steps after
                // this await are not forced back onto the captured synchronization context.
                var allFlagsCleared = await RunSerializedFlagCleanupAsync(
                    () =>
                    {
                        if (!_flagManager.TryClearAllFlagsInline(out var clearedCount))
                        {
                            throw new InvalidOperationException("Bulk flag cleanup did not erase all managed CAD flags.");
                        }

                        return clearedCount;
                    },
                    operationName: "ClearAllFlags",
                    traceMetadata: new Dictionary<string, object>
                    {
                        { "flag_count", issueCount },
                        { "cleanup_path", "dismiss_all_cad_gate" }
                    },
                    sessionOverride: dismissSession).ConfigureAwait(false);
                // The breadcrumb pairs the erased flag count with the issue count taken earlier,
                // so a difference between them shows up in the crash trail.
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-dismiss-all-cad-cleanup-completed",
                    dismissSession,
                    "review-dismiss-all",
                    "completed",
                    new Dictionary<string, object>
                    {
                        { "clearedFlagCount", allFlagsCleared },
                        { "activeIssueCount", issueCount }
                    });

                // Clear all issues from state manager AFTER flags are cleared
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 3: Clearing all issues from state manager",
                    new Dictionary<string, object>
                    {
                        { "IssueCount", issueCount }
                    });
                // Issue state is cleared only here, after the cleanup await has returned a count.
                _issueStateManager.ClearAllIssues();

                // Refresh UI to show empty state
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "STEP 4: Refreshing UI",
                    new Dictionary<string, object>
                    {
                        { "Disposed", _disposed }
                    });
                // The view model can be disposed while the cleanup is awaited. In that case the
                // refresh is skipped, but the state clear above has already run.
                if (!_disposed)
                {
                    RefreshUI("All issues dismissed - flags cleared and removed from UI");
                }
            
                // Success - all issues dismissed from both UI and AutoCAD
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "=== DISMISS ALL ISSUES OPERATION COMPLETED SUCCESSFULLY ===",
                    new Dictionary<string, object>
                    {
                        { "DismissedIssuesCount", issueCount },
                        { "FlagsCleared", true },
                        { "IssuesCleared", true }
                    });
                // The completion event is traced only on the full success path.
                RecordAutofixUiTraceEvent(
                    requestId: null,
                    eventName: "review_dismiss_all_complete",
                    source: "review_interaction",
                    extra: new Dictionary<string, object>
                    {
                        { "dismissed_issue_count", issueCount }
                    },
                    outcome: "completed",
                    force: true);
            }
            catch (System.Exception ex)
            {
                // Exceptions from focus, cleanup, state clearing or refresh all end here. Because
                // the state clear comes after the cleanup await, a cleanup failure leaves every
                // issue active.
                RecordAutofixUiTraceEvent(
                    requestId: null,
                    eventName: "review_dismiss_all_fault",
                    source: "review_interaction",
                    exception: ex,
                    outcome: "faulted",
                    force: true);
                _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissAllItems",
                    "=== FAILED TO DISMISS ALL ISSUES ===",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "InputObject", obj?.ToString() ?? "null" }
                    });
                // Do NOT clear issues if flag removal failed - keep UI synchronized with reality
            }
        }

        /// <summary>
        /// Builds a bulk auto-fix candidate snapshot for one active length-class issue.
        /// Records whether the associated edge derived from a block insert or external
        /// reference so the extend-length path can reject it.
        /// </summary>
        private LORDETEC.Civil3D.Common.Services.Autofix.BulkAutofixCandidate BuildBulkAutofixCandidate(
            GradingElementPreparationStatus issue,
            LORDETEC.Civil3D.Common.Helpers.CadDocumentSession session)
        {
            // The edge is looked up by the issue's line ID. When none is found, the candidate
            // keeps IsBlockOrXrefGeometry false.
            var associatedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);
            bool isBlockOrXrefGeometry = false;

            if (associatedEdge != null)
            {
                // The block-insert shape flag is taken first. The xref scan runs only when that
                // flag is false, a database is available and the edge's ObjectId is valid and not
                // erased, so an erased edge is judged on the flag alone.
                isBlockOrXrefGeometry = associatedEdge.IsGeometryFromBlockInsert;

                try
                {
                    var database = session?.Document?.Database;
                    if (!isBlockOrXrefGeometry && database != null && associatedEdge.ObjectId.IsValid && !associatedEdge.ObjectId.IsErased)
                    {
                        isBlockOrXrefGeometry = BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(associatedEdge.ObjectId, database);
                    }
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Shape flag alone still blocks block-graph edges; xref scan is best-effort.
                }
            }

            // GradingErrorType falls back to Unknown when the issue carries none. The flagged hang
            // distance read here is what the hang_length_out_of_range skip message prints.
            return new LORDETEC.Civil3D.Common.Services.Autofix.BulkAutofixCandidate
            {
                IssueId = issue.IssueId,
                LineId = issue.LineId,
                FlagId = issue.FlagId,
                LotLineIssueType = issue.LotLineIssueType,
                Description = issue.Description,
                GradingErrorType = issue.GradingErrorType ?? GradingErrorType.Unknown,
                FlaggedHangDistance = TryGetFlaggedHangDistance(issue),
                IsBlockOrXrefGeometry = isBlockOrXrefGeometry
            };
        }

        /// <summary>
        /// An issue counts as active only if the state manager still holds a record under the same
        /// line ID, flag ID and issue type, and that record's status is Active. A null issue or a
        /// missing record returns false.
        /// </summary>
        private bool IsIssueStillActive(GradingElementPreparationStatus issue)
        {
            if (issue == null)
            {
                return false;
            }

            var current = _issueStateManager.GetIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType);
            return current != null && current.Status == IssueStateManager.IssueStatus.Active;
        }

        /// <summary>
        /// A request is returned on every path. A set SkipReason marks it as not runnable, and its
        /// values match keys handled in BulkAutofixSkipMessage.
        /// </summary>
        private BulkTrimExtendRequest BuildBulkTrimExtendRequest(GradingElementPreparationStatus issue, string command)
        {
            var associatedEdge = FindGradingEdgeByIssueLineId(issue?.LineId);
            var request = new BulkTrimExtendRequest
            {
                Issue = issue,
                Command = command,
                AssociatedEdge = associatedEdge,
                DescriptionLower = (issue?.Description ?? string.Empty).ToLowerInvariant()
            };

            // A null list means curve extraction failed outright. A list of any size other than
            // two, e.g. one or three curve IDs, is rejected with invalid_curve_count.
            var curveIds = ExtractCurveIdsFromIssue(issue);
            if (curveIds == null)
            {
                request.SkipReason = "curve_extraction_failed";
                return request;
            }

            if (curveIds.Count != 2)
            {
                request.SkipReason = "invalid_curve_count";
                return request;
            }

            // The WCS hang-node reference point and its distance are resolved only once a valid
            // pair of curves exists, using both the issue and its associated edge.
            request.HangNodeReferenceWcs = TryResolveHangNodeReferenceWcs(issue, associatedEdge, out var hangNodeDistance);
            request.OriginalHangDistance = hangNodeDistance;
            request.CurveIds = curveIds;

            return request;
        }

        /// <summary>
        /// Maps one trim/extend result to issue state and the tracker as resolved, skipped or
        /// failed, with exactly one RecordBulkAutofixItem call per result.
        /// </summary>
        private void ApplyBulkTrimExtendResult(
            BulkTrimExtendItemResult result,
            string traceSessionId,
            BulkAutofixProgressTracker tracker,
            List<(string IssueId, string FlagId)> flagCleanupTargets)
        {
            var issue = result.Issue;
            BulkAutofixItemOutcome outcome;

            if (result.Resolved)
            {
                _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Success", true, null);

                if (result.AssociatedEdge != null)
                {
                    // The edge's attribute is set to valid only when an edge was found for the
                    // issue.
                    UpdateAttributeToValid(issue, result.AssociatedEdge);
                }

                // The edit label follows the description: any mention of "overhang" means the
                // curve was shortened, otherwise extended. For example, "Node underhang" gives
                // "Curve extension".
                string editType = (issue.Description ?? string.Empty).ToLowerInvariant().Contains("overhang")
                    ? "Curve shortening"
                    : "Curve extension";
                // The flag is queued for cleanup only when the state manager accepts the
                // resolution, so this path adds no flag for an issue that remains open.
                if (TryResolveIssueInState(issue, editType))
                {
                    flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                }

                outcome = BulkAutofixItemOutcome.Resolved;
            }
            else if (string.Equals(result.Outcome, "skipped", StringComparison.Ordinal))
            {
                // An already_resolved skip leaves the existing status untouched so an earlier
                // resolution is not overwritten with an error. Other reasons record a message,
                // e.g. invalid_curve_count becomes "Expected 2 curves for trim/extend".
                if (!string.Equals(result.Reason, "already_resolved", StringComparison.Ordinal))
                {
                    // No candidate is passed, so a hang_length_out_of_range message from this call
                    // shows the distance as 0.000000.
                    _issueStateManager.UpdateCommandStatus(
                        issue.LineId,
                        issue.FlagId,
                        issue.LotLineIssueType,
                        "Error",
                        false,
                        BulkAutofixSkipMessage(result.Reason, null));
                }

                outcome = BulkAutofixItemOutcome.Skipped;
            }
            else
            {
                // Any outcome other than resolved or skipped counts as a failure. Its message is
                // built from the outcome, the reason and whether the command ran.
                _issueStateManager.UpdateCommandStatus(
                    issue.LineId,
                    issue.FlagId,
                    issue.LotLineIssueType,
                    "Error",
                    false,
                    BulkAutofixFailureMessage(result));
                outcome = BulkAutofixItemOutcome.Failed;
            }

            // The trace reason joins outcome and reason with a colon, e.g. "skipped:curve_erased",
            // or "not_resolved:" when the reason is null.
            RecordBulkAutofixItem(
                tracker,
                traceSessionId,
                issue,
                BulkAutofixKind.TrimExtend,
                outcome,
                result.Outcome + ":" + (result.Reason ?? string.Empty),
                result.Exception,
                new Dictionary<string, object>
                {
                    { "command", result.Command ?? string.Empty },
                    { "command_succeeded", result.CommandSucceeded },
                    { "ends_matched", result.EndsMatched },
                    { "duration_ms", result.DurationMs }
                });
        }

        /// <summary>
        /// Handles one overlap issue: skips it if it is no longer active, runs the resolver, then
        /// records resolved, failed or faulted. Success counts only when the resolver both reports
        /// success and has erased an edge.
        /// </summary>
        private async Task ResolveOverlapForBulkAsync(
            GradingElementPreparationStatus issue,
            LORDETEC.Civil3D.Common.Helpers.CadDocumentSession session,
            string traceSessionId,
            BulkAutofixProgressTracker tracker,
            List<(string IssueId, string FlagId)> flagCleanupTargets)
        {
            if (!IsIssueStillActive(issue))
            {
                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap, BulkAutofixItemOutcome.Skipped, "already_resolved");
                return;
            }

            // The overlap pair is captured before the resolver runs, so the pair and the other
            // edge are still at hand for resolving sibling rows after an edge has been erased.
            TryCaptureOverlapPair(issue, out OverlapSegmentDto pairDto, out EdgeWrapperBase otherEdgeInPair);

            OverlapIssueResolver.OverlapResolutionResult result;
            try
            {
                // RemoveEdgeFromCollection is passed as a callback together with _gradingLotLines,
                // the state manager and the same session used for the batch.
                result = await OverlapIssueResolver.TryResolveOverlapIssue(
                    issue,
                    _gradingLotLines,
                    _issueStateManager,
                    RemoveEdgeFromCollection,
                    session,
                    null);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Non-critical exceptions become an error status and a Failed item with reason
                // "faulted"; critical ones propagate to the caller.
                _issueStateManager.UpdateCommandStatus(
                    issue.LineId,
                    issue.FlagId,
                    issue.LotLineIssueType,
                    "Error",
                    false,
                    $"Auto-fix error: {ex.Message}");
                RecordBulkAutofixItem(tracker, traceSessionId, issue, BulkAutofixKind.Overlap, BulkAutofixItemOutcome.Failed, "faulted", ex);
                return;
            }
            

            // A result that reports success but did not erase an edge goes to the failure branch
            // below.
            if (result != null && result.Success && result.EdgeErased)
            {
                bool resolved = _issueStateManager.ResolveIssue(
                    issue.LineId,
                    issue.FlagId,
                    issue.LotLineIssueType,
                    "Resolved by overlap auto-fix (edge removed)");
                if (resolved)
                {
                    flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                }

                // Sibling rows are handled even when ResolveIssue returned false for the primary
                // issue, and the same cleanup list is passed along.
                int siblingRowsResolved = ResolveOverlapSiblingRows(pairDto, otherEdgeInPair, flagCleanupTargets);

                // A false ResolveIssue turns an erased edge into a Failed item with reason
                // state_not_resolved, so the tracker does not count that issue as resolved.
                RecordBulkAutofixItem(
                    tracker,
                    traceSessionId,
                    issue,
                    BulkAutofixKind.Overlap,
                    resolved ? BulkAutofixItemOutcome.Resolved : BulkAutofixItemOutcome.Failed,
                    resolved ? "resolved" : "state_not_resolved",
                    extra: new Dictionary<string, object>
                    {
                        { "operation_type", result.OperationType ?? string.Empty },
                        { "sibling_rows_resolved", siblingRowsResolved }
                    });
            }
            else
            {
                // The message prefers the edge-erase error, then the resolver's general error,
                // then a fixed text; a null result takes the fixed text.
                string error = result?.EdgeEraseError
                    ?? result?.ErrorMessage
                    ?? "Overlap resolution failed";
                _issueStateManager.UpdateCommandStatus(
                    issue.LineId,
                    issue.FlagId,
                    issue.LotLineIssueType,
                    "Error",
                    false,
                    error);
                RecordBulkAutofixItem(
                    tracker,
                    traceSessionId,
                    issue,
                    BulkAutofixKind.Overlap,
                    BulkAutofixItemOutcome.Failed,
                    "resolver_returned_failure",
                    extra: new Dictionary<string, object>
                    {
                        { "operation_type", result?.OperationType ?? string.Empty },
                        { "error", error }
                    });
            }
        }

        /// <summary>
        /// Records one bulk auto-fix item on the shared tracker and traces it, then
        /// publishes a throttled card-state delta.
        /// </summary>
        private void RecordBulkAutofixItem(
            BulkAutofixProgressTracker tracker,
            string traceSessionId,
            GradingElementPreparationStatus issue,
            BulkAutofixKind kind,
            BulkAutofixItemOutcome outcome,
            string reason,
            Exception exception = null,
            Dictionary<string, object> extra = null)
        {
            // The outcome is recorded first so the Completed value traced below already includes
            // this item. For example, the third item reports completed 3.
            tracker.Record(outcome);
            var extraData = new Dictionary<string, object>
            {
                { "issue_id", issue?.IssueId ?? string.Empty },
                { "line_id", issue?.LineId ?? string.Empty },
                { "flag_id", issue?.FlagId ?? string.Empty },
                { "issue_type", issue?.LotLineIssueType ?? string.Empty },
                { "kind", kind.ToString() },
                { "reason", reason ?? string.Empty },
                { "completed", tracker.Completed },
                { "total", tracker.Total }
            };

            if (extra != null)
            {
                // Caller extras are merged last and overwrite base keys of the same name.
                foreach (var item in extra)
                {
                    extraData[item.Key] = item.Value;
                }
            }

            RecordAutofixTraceEvent(
                traceSessionId,
                "bulk_item_complete",
                "bulk_autofix",
                outcome: outcome.ToString().ToLowerInvariant(),
                exception: exception,
                extra: extraData);

            // force is false, so the tracker's throttle decides whether this item causes a
            // publish.
            PublishBulkAutofixProgress(tracker, phase: "running", force: false, traceSessionId: traceSessionId);
        }

        /// <summary>
        /// Publishes a throttled aggregate card-state delta snapshot.
        /// </summary>
        private void PublishBulkAutofixProgress(
            BulkAutofixProgressTracker tracker,
            string phase,
            bool force,
            string traceSessionId)
        {
            // Throttle decision is made inside the tracker.
            if (!tracker.TryTakeSnapshot(phase, force, out var snapshot))
            {
                // When the tracker declines to take a snapshot, nothing is sent for this call.
                return;
            }

            // The anonymous object takes its property names from the snapshot members, so the
            // delta payload carries Total, Completed, Resolved, Failed, Skipped, Dismissed and
            // Phase.
            var evt = new
            {
                snapshot.Total,
                snapshot.Completed,
                snapshot.Resolved,
                snapshot.Failed,
                snapshot.Skipped,
                snapshot.Dismissed,
                snapshot.Phase
            };

            // The publish task is handed to QueueBackgroundTask instead of being awaited, so
            // recording an item does not wait on the delta being sent.
            QueueBackgroundTask(
                PublishReviewDeltaAsync("autofix_batch_progress", evt, traceSessionId),
                "AutofixBatchProgressDelta");
        }

        /// <summary>
        /// Turns a skip reason code into the status text. An unlisted code becomes "Skipped: " plus
        /// the code, and a null code becomes "Skipped: unknown".
        /// </summary>
        private static string BulkAutofixSkipMessage(string skipReason, BulkAutofixCandidate candidate)
        {
            // The hang-length text prints the distance with six decimals and the DocumentManager
            // bounds with four. For example, 0.5 becomes 0.500000, and a null candidate prints
            // 0.000000.
            return skipReason switch
            {
                "hang_length_out_of_range" =>
                    $"Hang length {candidate?.FlaggedHangDistance ?? 0.0:F6} is outside the fixable range " +
                    $"[{DocumentManager.MinIssueLengthToFlag:F4}, {DocumentManager.MaxIssueLengthToFlag:F4}] — " +
                    "not auto-fixable by trim/extend.",
                "unsupported_command" =>
                    "Issue description does not identify a trim or extend fix — cannot auto-fix this issue",
                "curve_extraction_failed" => "No valid curve IDs extracted for trim/extend",
                "invalid_curve_count" => "Expected 2 curves for trim/extend",
                "curve_erased" => "A curve involved in this issue no longer exists",
                _ => "Skipped: " + (skipReason ?? "unknown")
            };
        }

        /// <summary>
        /// Builds the failure text for a trim/extend result; a null or blank reason reads
        /// "unknown".
        /// </summary>
        private static string BulkAutofixFailureMessage(BulkTrimExtendItemResult result)
        {
            string reason = string.IsNullOrWhiteSpace(result.Reason) ? "unknown" : result.Reason;
            // For not_resolved the text says whether the command itself failed or ran without
            // fixing the hang. For example, CommandSucceeded true with reason "timeout" gives
            // "Trim/extend ran but did not resolve the hang (timeout)".
            if (string.Equals(result.Outcome, "not_resolved", StringComparison.Ordinal))
            {
                return result.CommandSucceeded
                    ? $"Trim/extend ran but did not resolve the hang ({reason})"
                    : $"Trim/extend command failed: {reason}";
            }

            // Every other outcome gets the generic prefix, e.g. "faulted" with no reason gives
            // "Auto-fix error: unknown".
            return "Auto-fix error: " + reason;
        }
    }
}
