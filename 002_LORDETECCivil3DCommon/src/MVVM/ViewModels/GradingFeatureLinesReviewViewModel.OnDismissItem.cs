/*
 * Dismisses one review issue. A string payload is deserialized into a
 * GradingElementPreparationStatus, matched against the active issues held by _issueStateManager,
 * and then cleared from the drawing view and resolved. The steps run in a fixed order: pending
 * autofocus work is cancelled, the issue is unfocused, its flag is cleaned up asynchronously, the
 * state manager resolves it, its attribute is set to None, autofocus may move on, and the UI is
 * refreshed. Each stage writes a logger entry and an autofix UI trace event, so one dismiss can be
 * followed end to end. A crash breadcrumb is also recorded at the start. An unmatched issue, a
 * failed resolution or a non-string payload each end in a trace outcome and an error log rather
 * than an exception from this method's own checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Dtos;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.PropertyData;
using Autodesk.Civil.DatabaseServices;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using AcGe = Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.Settings;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Utils;
using System.Linq.Expressions;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;
public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Takes an untyped payload and accepts only a string holding JSON for one issue. The only
    /// await is the flag cleanup, so every field read after it, such as _autoFocusEnabled and
    /// _disposed, reflects its value once cleanup has finished, not its value when the dismiss
    /// began.
    /// </summary>
    private async Task OnDismissItem(object obj)
    {
        // The active session is fetched once and passed to the breadcrumb below, so the breadcrumb
        // is tied to the session that was current when the dismiss began.
        var crashReviewSession = LORDETEC.Civil3D.Common.Helpers.CadCommandGate.GetActiveSession();
        // Pending autofocus work is stopped first. This prevents a queued focus move from landing
        // on the issue being dismissed.
        CancelPendingAutofocusWork("OnDismissItem.Start",
            _activeAutofixTraceSessionId);
        // The two counters are read with Volatile.Read, so the breadcrumb gets their latest
        // written values even when other threads update them. A null payload is recorded as an
        // empty payloadType rather than failing on GetType.
        LORDETEC.Civil3D.Common.Helpers.CadCommandGate.RecordCrashBreadcrumb(
            "review-dismiss-requested",
            crashReviewSession,
            "review-dismiss",
            "requested",
            new Dictionary<string, object>
            {
                ["payloadType"] = obj?.GetType().FullName ?? string.Empty,
                ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                ["processType"] = _currentProcessType.ToString(),
                ["autoFocusEnabled"] = _autoFocusEnabled,
                ["reviewMessageSequence"] = Volatile.Read(ref _reviewMessageSequence),
                ["reviewDispatchCount"] = Volatile.Read(ref _reviewEventDispatchCounter)
            });

        // CRITICAL: Remove flag, label, and line highlight from AutoCAD viewer

        var focusFlowId = BeginFocusFlow(nameof(OnDismissItem));
        // The flow id from BeginFocusFlow also goes into the logger entry below, so the focus-flow
        // log and the operation log for this dismiss can be joined on it.
        LogFocusFlow(focusFlowId, "Dismiss.Start", "=== STARTING DISMISS ITEM OPERATION ===", BuildFocusFlowSnapshot(label: "Dismiss"));
        // Every trace event in this method passes a null sessionId, while CleanupFlag later
        // receives _activeAutofixTraceSessionId. Dismiss events are therefore recorded apart from
        // any autofix session.
        RecordAutofixUiTraceEvent(
            sessionId: null,
            action: "review_dismiss_requested",
            phase: "review_interaction",
            outcome: "started",
            detail: new Dictionary<string, object>
            {
                ["payload_type"] = obj?.GetType().FullName ?? "null"
            });
        // InputObjectValue logs the raw payload through ToString, which for a string is the full
        // JSON text.
        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
            "=== STARTING RESOLVE ITEM OPERATION ===",
            new Dictionary<string, object>
            {
                { "FocusFlowId", focusFlowId },
                { "InputObjectType", obj?.GetType().Name ?? "null" },
                { "InputObjectValue", obj?.ToString() ?? "null" },
                { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" }
            });

        // Any other payload type, null included, goes to the invalid_payload branch at the end and
        // changes no state.
        if (obj is string issueId)
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                "STEP 1: Deserializing issue from JSON string",
                new Dictionary<string, object>
                {
                    { "JsonString", issueId }
                });

            // Malformed JSON makes Newtonsoft throw here, and no handler in this method catches
            // it, so the exception ends up in the returned Task. A payload whose JSON is the
            // literal null gives a null desIssue, which later leads to the issue_not_found branch.
            var desIssue = JsonConvert.DeserializeObject<GradingElementPreparationStatus>(issueId);
            RecordAutofixUiTraceEvent(
                sessionId: null,
                action: "review_dismiss_issue_deserialized",
                phase: "review_interaction",
                outcome: desIssue != null ? "deserialized" : "null_issue",
                detail: new Dictionary<string, object>
                {
                    ["issue_id"] = desIssue?.IssueId ?? string.Empty,
                    ["line_id"] = desIssue?.LineId ?? string.Empty,
                    ["flag_id"] = desIssue?.FlagId ?? string.Empty,
                    ["issue_type"] = desIssue?.LotLineIssueType ?? string.Empty
                });
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                "STEP 2: Deserialized issue details",
                new Dictionary<string, object>
                {
                    { "DeserializedIssueId", desIssue?.IssueId ?? "null" },
                    { "DeserializedLineId", desIssue?.LineId ?? "null" },
                    { "DeserializedFlagId", desIssue?.FlagId ?? "null" },
                    { "DeserializedIssueType", desIssue?.LotLineIssueType ?? "null" },
                    { "DeserializedDescription", desIssue?.Description ?? "null" }
                });

            // The lookup runs against this one snapshot of active issues. The count logged below
            // is that snapshot's count.
            var issues = _issueStateManager.GetActiveIssues();
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                "STEP 3: Searching for issue in active issues",
                new Dictionary<string, object>
                {
                    { "SearchingForIssueId", desIssue?.IssueId ?? "null" },
                    { "SearchingForLineId", desIssue?.LineId ?? "null" },
                    { "SearchingForFlagId", desIssue?.FlagId ?? "null" },
                    { "TotalActiveIssues", issues.Count }
                });

            // STEP 5: Find the issue to resolve (but don't remove it from UI yet)
            var issueToResolve = desIssue == null ? null : issues.FirstOrDefault(i =>
                i.LineId == desIssue.LineId &&
                i.FlagId == desIssue.FlagId &&
                i.LotLineIssueType == desIssue.LotLineIssueType);
            // The first match needs LineId, FlagId and LotLineIssueType all equal under string ==,
            // which is ordinal and treats two nulls as equal. For example, a request for line L1
            // with a null flag and type T matches an active issue for L1 with a null flag and type
            // T. If several issues match, FirstOrDefault takes the earliest in list order. Only
            // when this composite lookup finds nothing does the IssueId lookup below run.
            if (issueToResolve == null && desIssue != null)
            {
                // This fallback still finds the issue when its line, flag or type values in the
                // payload differ from the stored ones, as long as the IssueId agrees.
                issueToResolve = issues.FirstOrDefault(i => i.IssueId == desIssue.IssueId);
            }

            // The outcome is resolved whenever an active issue was matched, by either lookup; it
            // says nothing yet about whether resolution succeeded.
            RecordAutofixUiTraceEvent(
                sessionId: null,
                action: "review_dismiss_issue_lookup",
                phase: "review_interaction",
                outcome: issueToResolve != null ? "resolved" : "issue_not_found",
                detail: new Dictionary<string, object>
                {
                    ["requested_issue_id"] = desIssue?.IssueId ?? string.Empty,
                    ["requested_line_id"] = desIssue?.LineId ?? string.Empty,
                    ["requested_flag_id"] = desIssue?.FlagId ?? string.Empty,
                    ["requested_issue_type"] = desIssue?.LotLineIssueType ?? string.Empty,
                    ["active_issue_count"] = issues.Count
                });

            // Everything in this branch works on the stored issueToResolve, not on desIssue. The
            // flag id, line id and type passed onward are therefore the state manager's own
            // values, even when the match came from the IssueId fallback.
            if (issueToResolve != null)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 5C: Non-node/non-overlap issue detected - clearing flag and removing from UI",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "IssueType", issueToResolve.LotLineIssueType },
                        { "Description", issueToResolve.Description }
                    });

                // Check if this issue was currently focused
                bool wasCurrentlyFocused = IsFocusedOnIssue(issueToResolve);
                // wasCurrentlyFocused is taken before UnfocusElement runs, so the logs and traces
                // record the focus state from before the dismiss changed anything.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 6: Checking if issue was currently focused before cleanup",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "FlagId", issueToResolve.FlagId },
                        { "WasCurrentlyFocused", wasCurrentlyFocused }
                    });

                // STEP 5A: Unfocus the element BEFORE flag cleanup to prevent AutoCAD view reset conflicts
                if (_autoFocusEnabled || IsFocusedOnIssue(issueToResolve))
                {
                    // The unfocus also runs when autofocus is enabled but this issue is not
                    // focused, so any focus held while autofocus is on is dropped before the flag
                    // cleanup.
                    UnfocusElement("OnDismissItem.BeforeFlagCleanup", issueToResolve.IssueId);
                }
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_unfocus_complete",
                    phase: "review_interaction",
                    outcome: "completed",
                    detail: new Dictionary<string, object>
                    {
                        ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                        ["flag_id"] = issueToResolve.FlagId ?? string.Empty,
                        ["was_currently_focused"] = wasCurrentlyFocused
                    });

                // STEP 5B: Clean up flag and label from AutoCAD viewer
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 7: Cleaning up flag from AutoCAD viewer",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "FlagId", issueToResolve.FlagId }
                    });
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_cleanup_start",
                    phase: "review_interaction",
                    outcome: "started",
                    detail: new Dictionary<string, object>
                    {
                        ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                        ["flag_id"] = issueToResolve.FlagId ?? string.Empty
                    });

                // The cleanup result is only logged and traced. A false value does not stop the
                // state resolution that follows, so an issue can be resolved even when its flag
                // was not removed.
                bool flagCleanedUp = await CleanupFlag(issueToResolve.FlagId, _activeAutofixTraceSessionId, issueToResolve);
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_cleanup_complete",
                    phase: "review_interaction",
                    outcome: flagCleanedUp ? "completed" : "not_removed",
                    detail: new Dictionary<string, object>
                    {
                        ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                        ["flag_id"] = issueToResolve.FlagId ?? string.Empty
                    });
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 8: Flag cleanup result",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "FlagId", issueToResolve.FlagId },
                        { "FlagCleanedUp", flagCleanedUp }
                    });

                // STEP 5B: Now resolve in state manager (this will also remove from UI)
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 9: Resolving issue in state manager",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "LineId", issueToResolve.LineId },
                        { "FlagId", issueToResolve.FlagId },
                        { "IssueType", issueToResolve.LotLineIssueType }
                    });
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_state_resolve_start",
                    phase: "review_interaction",
                    outcome: "started",
                    detail: new Dictionary<string, object>
                    {
                        ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                        ["line_id"] = issueToResolve.LineId ?? string.Empty,
                        ["flag_id"] = issueToResolve.FlagId ?? string.Empty,
                        ["issue_type"] = issueToResolve.LotLineIssueType ?? string.Empty
                    });

                // The resolution is keyed by the composite line, flag and type values, not by
                // IssueId. The note string records that the dismissal was manual. Its boolean
                // result controls everything below: the attribute update, autofocus and refresh
                // happen only when it is true.
                bool resolved = _issueStateManager.ResolveIssue(issueToResolve.LineId, issueToResolve.FlagId,
                    issueToResolve.LotLineIssueType, "Manually resolved - flag cleared and issue removed");
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_state_resolve_complete",
                    phase: "review_interaction",
                    outcome: resolved ? "resolved" : "not_resolved",
                    detail: new Dictionary<string, object>
                    {
                        ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                        ["line_id"] = issueToResolve.LineId ?? string.Empty,
                        ["flag_id"] = issueToResolve.FlagId ?? string.Empty,
                        ["issue_type"] = issueToResolve.LotLineIssueType ?? string.Empty
                    });

                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "STEP 10: State manager resolution result",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "Resolved", resolved }
                    });

                // STEP 6: Update attribute entry to "None" once the issue is resolved
                // Issues should always be categorized as "None" when dismissed
                // User has chosen to ignore the issue, so keeping it as "Needs Attention" would be incorrect
                if (resolved)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                        "STEP 11: Updating attribute status to None for dismissed issue",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueToResolve.IssueId },
                            { "FlagId", issueToResolve.FlagId },
                            { "LineId", issueToResolve.LineId }
                        });
                    // The attribute update runs only after a successful resolution, so a failed
                    // resolve leaves the entry's existing category unchanged.
                    UpdateAttributeToNone(issueToResolve);
                    RecordAutofixUiTraceEvent(
                        sessionId: null,
                        action: "review_dismiss_attribute_update_complete",
                        phase: "review_interaction",
                        outcome: "completed",
                        detail: new Dictionary<string, object>
                        {
                            ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                            ["line_id"] = issueToResolve.LineId ?? string.Empty,
                            ["flag_id"] = issueToResolve.FlagId ?? string.Empty
                        });

                    // STEP 7: Completely refresh the UI to remove the resolved issue from display
                    // This ensures the issue is completely removed from the UI, not just marked as resolved
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                       "STEP 13: Refreshing UI",
                       new Dictionary<string, object>
                       {
                        { "IssueId", issueToResolve.IssueId },
                        { "Disposed", _disposed }
                       });

                    // STEP 8: Trigger autofocus to next issue if autofocus is enabled
                    if (_autoFocusEnabled)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                            "STEP 14: Triggering autofocus to next issue after dismiss",
                            new Dictionary<string, object>
                            {
                                { "ResolvedIssueId", issueToResolve.IssueId },
                                { "WasCurrentlyFocused", wasCurrentlyFocused },
                                { "AutoFocusEnabled", _autoFocusEnabled }
                            });

                        // ✅ ALWAYS trigger autofocus when autofocus is enabled
                        var cadZoomSuppressed = ShouldSuppressPostDismissCadZoom(issueToResolve);
                        // Autofocus depends on _autoFocusEnabled alone, not on whether the
                        // dismissed issue held focus. The dismissed IssueId is passed as the
                        // starting point. The CAD zoom is scheduled unless
                        // ShouldSuppressPostDismissCadZoom says otherwise for this issue.
                        TriggerAutofixChainAutofocus(
                            issueToResolve.IssueId,
                            scheduleCadZoom: !cadZoomSuppressed);
                        RecordAutofixUiTraceEvent(
                            sessionId: null,
                            action: "review_dismiss_autofocus_triggered",
                            phase: "review_interaction",
                            outcome: "triggered",
                            detail: new Dictionary<string, object>
                            {
                                ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                                ["was_currently_focused"] = wasCurrentlyFocused,
                                ["cad_zoom_suppressed"] = cadZoomSuppressed
                            });
                    }

                    // Only refresh if the ViewModel hasn't been disposed
                    if (!_disposed)
                    {
                        // Autofocus above is not gated by _disposed, but the refresh here is. A
                        // view model disposed during the awaited cleanup still gets its autofocus
                        // trigger but no refresh. ShouldDeferDismissRefreshToDispatcherIdle
                        // chooses between a refresh queued for dispatcher idle and one run at
                        // once.
                        if (ShouldDeferDismissRefreshToDispatcherIdle())
                        {
                            RecordAutofixUiTraceEvent(
                                sessionId: null,
                                action: "review_dismiss_refresh_requested",
                                phase: "review_interaction",
                                outcome: "deferred_to_dispatcher_idle",
                                detail: new Dictionary<string, object>
                                {
                                    ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                                    ["process_type"] = _currentProcessType.ToString()
                                });
                            // The source argument tags the deferred refresh with this method's
                            // name. The immediate path below passes only the operation text.
                            RefreshUIWhenDispatcherIdle(operation: "Issue resolved - flag cleared and removed from UI", source: "OnDismissItem");
                        }
                        else
                        {
                            RecordAutofixUiTraceEvent(
                                sessionId: null,
                                action: "review_dismiss_refresh_requested",
                                phase: "review_interaction",
                                outcome: "immediate",
                                detail: new Dictionary<string, object>
                                {
                                    ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                                    ["process_type"] = _currentProcessType.ToString()
                                });
                            // This is the immediate path. It runs inside the current continuation,
                            // after the autofocus trigger has already been issued above.
                            RefreshUI(operation: "Issue resolved - flag cleared and removed from UI");
                        }
                    }

                    // AutoFocusTriggered in this summary is true only when the issue was focused
                    // and autofocus is on. It is false for a dismissed issue that was not focused,
                    // whatever the trigger above did.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                        "=== NON-NODE/NON-OVERLAP ISSUE RESOLUTION COMPLETED SUCCESSFULLY ===",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueToResolve.IssueId },
                            { "FlagId", issueToResolve.FlagId },
                            { "FlagCleanedUp", flagCleanedUp },
                            { "WasCurrentlyFocused", wasCurrentlyFocused },
                            { "AutoFocusTriggered", wasCurrentlyFocused && _autoFocusEnabled }
                        });
                    RecordAutofixUiTraceEvent(
                        sessionId: null,
                        action: "review_dismiss_complete",
                        phase: "review_interaction",
                        outcome: "completed",
                        detail: new Dictionary<string, object>
                        {
                            ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                            ["flag_id"] = issueToResolve.FlagId ?? string.Empty,
                            ["issue_type"] = issueToResolve.LotLineIssueType ?? string.Empty,
                            ["autofocus_enabled"] = _autoFocusEnabled
                        });
                }
                else
                {
                    // This branch is reached when the state manager reports no resolution. By then
                    // the unfocus and flag cleanup have already run, so the drawing may be cleared
                    // while the issue stays active.
                    RecordAutofixUiTraceEvent(
                        sessionId: null,
                        action: "review_dismiss_complete",
                        phase: "review_interaction",
                        outcome: "state_resolution_failed",
                        detail: new Dictionary<string, object>
                        {
                            ["issue_id"] = issueToResolve.IssueId ?? string.Empty,
                            ["flag_id"] = issueToResolve.FlagId ?? string.Empty,
                            ["issue_type"] = issueToResolve.LotLineIssueType ?? string.Empty
                        });
                    // LogError receives null for its exception argument, because no exception was
                    // raised, only a false result.
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem",
                        "=== FAILED TO RESOLVE NON-NODE/NON-OVERLAP ISSUE IN STATE MANAGER ===",
                        null,
                        new Dictionary<string, object>
                        {
                            { "IssueId", issueToResolve.IssueId },
                            { "FlagId", issueToResolve.FlagId },
                            { "LineId", issueToResolve.LineId },
                            { "IssueType", issueToResolve.LotLineIssueType }
                        });
                }

                // This log is written in both the resolved and the failed case, so it marks the
                // end of the attempt, not success.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "=== ISSUE RESOLUTION FLOW COMPLETED ===",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issueToResolve.IssueId },
                        { "IssueType", issueToResolve.LotLineIssueType },
                        { "Description", issueToResolve.Description }
                    });
            }
            else
            {
                // This is reached when desIssue was null or when neither the composite nor the
                // IssueId lookup matched. Nothing in the drawing or in the state manager has been
                // touched at this point.
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    action: "review_dismiss_complete",
                    phase: "review_interaction",
                    outcome: "issue_not_found",
                    detail: new Dictionary<string, object>
                    {
                        ["requested_issue_id"] = desIssue?.IssueId ?? string.Empty,
                        ["requested_flag_id"] = desIssue?.FlagId ?? string.Empty,
                        ["requested_issue_type"] = desIssue?.LotLineIssueType ?? string.Empty
                    });
                // GetActiveIssues is called again for this log, so the listed ids come from a
                // fresh read rather than the snapshot used for the search. With no await between
                // them, both reads normally see the same set.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem",
                    "=== CANNOT FIND ISSUE TO RESOLVE ===",
                    null,
                    new Dictionary<string, object>
                    {
                        { "RequestedIssueId", desIssue?.IssueId ?? "null" },
                        { "ActiveIssuesCount", _issueStateManager.GetActiveIssues().Count },
                        { "AllActiveIssueIds",
                            string.Join(", ", _issueStateManager.GetActiveIssues().Select(i => i.IssueId))
                            },
                    });
            }
        }
        else
        {
            // The payload's full type name is traced, or the word null, so a caller sending the
            // wrong type can be identified from the trace alone.
            RecordAutofixUiTraceEvent(
                sessionId: null,
                action: "review_dismiss_complete",
                phase: "review_interaction",
                outcome: "invalid_payload",
                detail: new Dictionary<string, object>
                {
                    ["payload_type"] = obj?.GetType().FullName ?? "null"
                });
            // No state changes and no cleanup happen on this path. The pending autofocus work
            // cancelled at the start stays cancelled.
            _logger.LogError("SimplifiedGradingReviewViewModel.OnDismissItem",
                "=== INVALID ISSUE ID PROVIDED FOR RESOLUTION ===",
                null,
                new Dictionary<string, object>
                {
                    { "ProvidedObject", obj?.ToString() ?? "null" },
                    { "ProvidedObjectType", obj?.GetType().Name ?? "null" }
                });
        }
    }
}
