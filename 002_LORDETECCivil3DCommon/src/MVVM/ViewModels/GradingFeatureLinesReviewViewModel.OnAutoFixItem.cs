/*
 * Handles an autofix request from the WebView for one review issue. The JSON argument is
 * deserialized only to locate the matching active issue: first by line, flag and issue type
 * together, then by IssueId. The work runs inside a diagnostic scope, a trace session and a
 * WebView publish batch. It clears review highlights, confirms the issue flag still exists in the
 * drawing, marks the issue as Processing, and then sends Overlap issues to a queued CAD operation
 * and Node or Overhang issues to a command invocation. Whatever happens, the finally block
 * captures the result, publishes a delta, closes the batch and trace session, and schedules a
 * follow-up that returns the session state to idle exactly once. Two small helpers write Valid or
 * None attribute status for an issue's edge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Core partial class for GradingFeatureLinesReviewViewModel.
    /// OnAutoFixItem and issue resolution methods.
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Handle issue resolution/removal requested from WebView
        /// </summary>
        private async Task OnAutoFixItem(object obj)
        {
            // The returned flow id ties all focus-flow log entries of this request together and is
            // passed on to the diagnostic scope and the trace session metadata.
            int flowId = BeginFocusFlow(nameof(OnAutoFixItem));
            LogFocusFlow(flowId, "AutoFix.Start", "=== STARTING AUTOFIX ITEM OPERATION ===",
                BuildFocusFlowSnapshot(null, "AutoFix"));
            // Records the raw argument and the currently focused issue before anything is parsed,
            // so a rejected or unmatched request can still be traced back to what the WebView
            // sent.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "=== STARTING RESOLVE ITEM OPERATION ===", new Dictionary<string, object>
            {
                ["FocusFlowId"] = flowId,
                ["InputObjectType"] = obj?.GetType().Name ?? "null",
                ["InputObjectValue"] = obj?.ToString() ?? "null",
                ["CurrentFocusedIssueId"] = _currentFocusedIssueId ?? "none"
            });
            // Only a string argument is processed. Any other object, including null, falls through
            // to the final else branch, which logs an error and changes no state. Despite its
            // name, the string holds the JSON of a whole issue, not just an id.
            if (obj is string issueId)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 1: Deserializing issue from JSON string", new Dictionary<string, object>
                {
                    ["JsonString"] = issueId
                });
                // The deserialized object is used only as a search template for the match below.
                // Every later step works on the matching instance taken from the active issue
                // list.
                var desIssue = JsonConvert.DeserializeObject<GradingElementPreparationStatus>(issueId);
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 2: Deserialized issue details", new Dictionary<string, object>
                {
                    ["DeserializedIssueId"] = desIssue?.IssueId ?? "null",
                    ["DeserializedLineId"] = desIssue?.LineId ?? "null",
                    ["DeserializedFlagId"] = desIssue?.FlagId ?? "null",
                    ["DeserializedIssueType"] = desIssue?.LotLineIssueType ?? "null",
                    ["DeserializedDescription"] = desIssue?.Description ?? "null"
                });
                // The active issues are read once here, and both the composite-key search and the
                // IssueId fallback run against this same snapshot.
                var currentIssues = _issueStateManager.GetActiveIssues();
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3: Searching for issue in active issues", new Dictionary<string, object>
                {
                    ["SearchingForIssueId"] = desIssue?.IssueId ?? "null",
                    ["TotalActiveIssues"] = currentIssues.Count,
                    ["AllActiveIssueIds"] = string.Join(", ", currentIssues.Select(i => $"'{i.IssueId}'")),
                    ["AllActiveIssueDetails"] = currentIssues.Select(i => new { IssueId = i.IssueId, LineId = i.LineId, FlagId = i.FlagId, IssueType = i.LotLineIssueType }).ToArray()
                });

                // Use composite key matching for robustness - search by LineId, FlagId, AND IssueType
                // This ensures we can re-discover issues even if the JSON-passed IssueId doesn't match
                var issue = currentIssues.FirstOrDefault(i =>
                    i.LineId == desIssue.LineId &&
                    i.FlagId == desIssue.FlagId &&
                    i.LotLineIssueType == desIssue.LotLineIssueType);

                // Fallback: if composite key fails, try IssueId directly (for backward compatibility)
                if (issue == null)
                {
                    // This IssueId lookup runs only when no active issue matches all three of
                    // LineId, FlagId and LotLineIssueType. It takes the first active issue whose
                    // IssueId equals the requested one, even if its line, flag or type differ.
                    issue = currentIssues.FirstOrDefault(i => i.IssueId == desIssue.IssueId);
                    if (issue != null)
                    {
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3B: Issue found by IssueId fallback", new Dictionary<string, object>
                        {
                            ["FoundIssueId"] = issue.IssueId,
                            ["LineId"] = issue.LineId,
                            ["FlagId"] = issue.FlagId
                        });
                    }
                    else
                    {
                        // Only a log entry is written here. Because issue stays null, control goes
                        // to the outer else branch, which logs the failure again with the active
                        // issue ids.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 3C: Issue not found by composite key or IssueId", new Dictionary<string, object>
                        {
                            ["SearchedLineId"] = desIssue?.LineId ?? "null",
                            ["SearchedFlagId"] = desIssue?.FlagId ?? "null",
                            ["SearchedIssueType"] = desIssue?.LotLineIssueType ?? "null",
                            ["AvailableIssues"] = currentIssues.Select(i => new { IssueId = i.IssueId, LineId = i.LineId, FlagId = i.FlagId, IssueType = i.LotLineIssueType }).ToArray()
                        });
                    }
                }

                // Every variable the finally block needs is declared before the try. The finally
                // block can then see how far the try got and report that, whether the code
                // returned early, threw, or ran to the end.
                if (issue != null)
                {
                    int diagnosticSequence = 0;
                    Stopwatch diagnosticStopwatch = null;
                    IDisposable diagnosticScope = null;
                    // Starts as "Completed", and each branch below overwrites it. The finally
                    // block passes the final value to CompleteAutofixDiagnosticScope.
                    string diagnosticOutcome = "Completed";
                    string traceSessionId = null;
                    // Checked and set in the finally block so that the trace session is completed
                    // or faulted at most once.
                    bool traceSessionCompleted = false;
                    // Set only after BeginAutofixPublishBatch returns. If starting the batch
                    // throws, the finally block does not try to end a batch that was never opened.
                    bool autofixPublishBatchActive = false;
                    // Left null when no branch assigns an outcome. The finally block then uses
                    // "faulted" if a fault was recorded and "completed" otherwise.
                    string traceSessionOutcome = null;
                    Dictionary<string, object> traceSessionMetadata = null;
                    Exception traceSessionFault = null;
                    // The session is captured once, before any await. Every later
                    // application-thread call and the queued overlap work reuse it, so they target
                    // the same document session even if the active document changes while this
                    // method waits.
                    CadDocumentSession autofixSession = CadCommandGate.GetActiveSession();
                    try
                    {
                        // The out values, the sequence number and the stopwatch, are kept for
                        // CompleteAutofixDiagnosticScope at the end of the finally block.
                        diagnosticScope = BeginAutofixDiagnosticScope(
                            nameof(OnAutoFixItem),
                            issue,
                            flowId,
                            out diagnosticSequence,
                            out diagnosticStopwatch);
                        // The returned trace id is threaded through the publish batch, every UI
                        // trace event, the result delta and the final completion or fault of the
                        // trace session.
                        traceSessionId = BeginAutofixTraceSession(
                            issue,
                            "2d_review_autofix",
                            new Dictionary<string, object>
                            {
                                ["process_type"] = _currentProcessType.ToString(),
                                ["flow_id"] = flowId,
                                ["description"] = issue.Description ?? string.Empty
                            });
                        // The flag is set immediately after the batch starts, so the finally block
                        // ends exactly the batches that were begun.
                        BeginAutofixPublishBatch(nameof(OnAutoFixItem), traceSessionId);
                        autofixPublishBatchActive = true;
                        MarkAutofixActivity();
                        // This is the first of several session-state steps. After "running" come
                        // "faulted" or "publishing", then "focusing" in the finally block, and
                        // finally "idle" when the post-fix follow-up runs.
                        UpdateAutofixSessionState(true, "running", issue.IssueId, null, traceSessionId, $"{nameof(OnAutoFixItem)}.Start");
                        if (_autoFocusEnabled)
                        {
                            // The anchor is stored before the pending autofocus work is cancelled.
                            // The cancel call passes preserveAnchor: true, so this anchor survives
                            // it.
                            _pendingAutofixAutofocusAnchor = issue.IssueId;
                        }
                        CancelPendingAutofocusWork($"{nameof(OnAutoFixItem)}.Start", traceSessionId, preserveAnchor: true);
                        // Highlights are cleared before the flag check, and the fix is aborted if
                        // the clear does not finish. Any outcome other than Executed throws, and
                        // the finally block reports the session as faulted.
                        CadWorkOutcome highlightClearOutcome = await ZoomHelpers.ClearReviewHighlightsAsync(ObjectId.Null);
                        if (highlightClearOutcome != CadWorkOutcome.Executed)
                        {
                            InvalidOperationException highlightClearException =
                                new InvalidOperationException($"Pre-autofix highlight cleanup was not completed: {highlightClearOutcome}.");
                            _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", "Pre-autofix highlight clear did not complete", highlightClearException);
                            throw highlightClearException;
                        }

                        // The flag check runs on the application thread against the captured
                        // session, after the highlight clear. Because of ConfigureAwait(false),
                        // the rest of the method may continue on a thread-pool thread.
                        bool flagStillPresent = await RunOnApplicationThreadAsync(
                            () =>
                            {
                                return IsIssueFlagPresentInDatabase(issue);
                            },
                            $"{nameof(OnAutoFixItem)}.FlagPresenceAfterHighlightClear",
                            sessionOverride: autofixSession).ConfigureAwait(false);
                        // If the flag is gone, nothing in the drawing is touched and the command
                        // status is not set to Processing. The outcome is recorded as
                        // flag_missing, autofocus may move to the next issue, and the return still
                        // passes through the finally block.
                        if (!flagStillPresent)
                        {
                            diagnosticOutcome = "FlagMissing";
                            traceSessionOutcome = "flag_missing";
                            if (_autoFocusEnabled)
                            {
                                RequestAutofixAutofocusAdvance(issue.IssueId, $"{nameof(OnAutoFixItem)}.FlagMissing", traceSessionId);
                            }
                            return;
                        }

                        // The issue is marked Processing through its line, flag and type before
                        // any resolution path runs. This also covers types that end up with no
                        // specialized handler.
                        _issueStateManager.UpdateCommandStatus(
                            issue.LineId,
                            issue.FlagId,
                            issue.LotLineIssueType,
                            "Processing",
                            false);

                        // The type comparison is exact and case-sensitive. A type such as
                        // "overlap" would not match here and would fall through to the no-handler
                        // path.
                        if (issue.LotLineIssueType == "Overlap")
                        {
                            diagnosticOutcome = "OverlapResolutionInvoked";
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 4A: Overlap issue detected - invoking overlap resolution", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["IssueType"] = issue.LotLineIssueType,
                                ["Description"] = issue.Description
                            });

                            // The crash breadcrumb is written before the work is queued, so a
                            // crash during the queued CAD work still leaves a record that overlap
                            // resolution was requested.
                            CadCommandGate.RecordCrashBreadcrumb(
                                "review-overlap-resolution-requested",
                                autofixSession,
                                $"{nameof(OnAutoFixItem)}.OverlapResolution",
                                "queued",
                                new Dictionary<string, object>
                                {
                                    ["issueId"] = issue.IssueId ?? string.Empty,
                                    ["flagId"] = issue.FlagId ?? string.Empty
                                });

                            AutofixExecutionResult overlapResult = null;
                            // The work key combines the session id with a value from
                            // Interlocked.Increment on a shared counter, so each request gets a
                            // distinct key. For example, if the session id is S and the counter
                            // was 6, the key is "review-autofix:overlap:S:7". A null session gives
                            // an empty id segment.
                            CadWorkOutcome overlapWorkOutcome = await CadCommandGate.EnqueueAsyncOperation(
                                autofixSession,
                                $"review-autofix:overlap:{autofixSession?.Id ?? string.Empty}:" +
                                    System.Threading.Interlocked.Increment(ref _reviewCadWorkSequence),
                                async (Document doc) =>
                                {
                                    // The queued work returns false without resolving anything if
                                    // it runs against a different document than the captured
                                    // session's, or if that session is no longer current.
                                    if (doc == null || !ReferenceEquals(doc, autofixSession.Document) ||
                                        !CadCommandGate.IsSessionCurrent(autofixSession))
                                    {
                                        return false;
                                    }
                                    overlapResult = await InvokeOverlapResolution(issue, traceSessionId, autofixSession)
                                        .ConfigureAwait(false);
                                    // Reports success to the gate only when
                                    // InvokeOverlapResolution produced a result. That result is
                                    // copied into the trace variables after the await.
                                    return overlapResult != null;
                                },
                                System.Threading.CancellationToken.None,
                                CadWorkPolicy.RequireQuiescence).ConfigureAwait(false);
                            // Any gate outcome other than Executed is turned into an exception.
                            // The catch block then records the request as faulted before the
                            // finally block runs.
                            if (overlapWorkOutcome != CadWorkOutcome.Executed)
                            {
                                throw new InvalidOperationException($"Overlap autofix CAD work was not executed: {overlapWorkOutcome}.");
                            }
                            // A null overlap result leaves outcome, metadata and fault all null.
                            // With no fault recorded, the finally block completes the trace
                            // session as "completed".
                            traceSessionOutcome = overlapResult?.Outcome;
                            traceSessionMetadata = overlapResult?.Metadata;
                            traceSessionFault = overlapResult?.Exception;
                            return; // Exit early after overlap resolution - handled separately
                        }

                        // Node and Overhang issues share one path, which runs a command on the
                        // application thread instead of queuing work through the CAD command gate.
                        if (issue.LotLineIssueType == "Node" || issue.LotLineIssueType == "Overhang")
                        {
                            diagnosticOutcome = "TrimExtendCommandInvoked";
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 5A: Node issue detected - invoking AutoCAD command for geometric resolution", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId,
                                ["IssueType"] = issue.LotLineIssueType,
                                ["Description"] = issue.Description,
                                ["DescriptionLower"] = (issue.Description ?? "").ToLowerInvariant()
                            });

                            // This path runs with the captured session as an override but, unlike
                            // the overlap path, does no document or session-currency check of its
                            // own.
                            AutofixExecutionResult commandResult = await RunAsyncOperationOnApplicationThreadAsync(
                                () =>
                                {
                                    return InvokeCommandForErrorType(issue, traceSessionId);
                                },
                                $"{nameof(OnAutoFixItem)}.CommandResolution",
                                sessionOverride: autofixSession).ConfigureAwait(false);
                            // Records the point where the caller resumes after the command. It
                            // reads the publish suppression depth with Volatile.Read and notes
                            // whether a trim-extend autofix is still in progress.
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "trim_extend_caller_resume",
                                "autofix_unwind",
                                null,
                                commandResult?.Outcome ?? "null_result",
                                commandResult?.Exception,
                                new Dictionary<string, object>
                                {
                                    ["issue_id"] = issue?.IssueId ?? string.Empty,
                                    ["issue_type"] = issue?.LotLineIssueType ?? string.Empty,
                                    ["command_result_null"] = commandResult == null,
                                    ["suppression_depth"] = System.Threading.Volatile.Read(ref _webViewPublishSuppressionDepth),
                                    ["trim_extend_in_progress"] = _trimExtendAutofixInProgress
                                },
                                true);
                            traceSessionOutcome = commandResult?.Outcome;
                            traceSessionMetadata = commandResult?.Metadata;
                            traceSessionFault = commandResult?.Exception;
                            // A null result or a blank outcome counts as "not launched" and
                            // replaces the outcome and metadata. Any fault copied from a non-null
                            // result is kept. For example, a blank outcome with exception E makes
                            // the finally block fault the trace with "trim_extend_not_launched".
                            if (commandResult == null || string.IsNullOrWhiteSpace(commandResult.Outcome))
                            {
                                diagnosticOutcome = "TrimExtendNotLaunched";
                                traceSessionOutcome = "trim_extend_not_launched";
                                traceSessionMetadata = new Dictionary<string, object>
                                {
                                    ["resolution_path"] = "command_dispatch"
                                };
                            }

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "STEP 5A COMPLETE: Command invocation completed - returning early", new Dictionary<string, object>
                            {
                                ["IssueId"] = issue.IssueId
                            });
                            return; // Exit early after successful command invocation
                        }

                        // Other issue types get no resolution action beyond the Processing status
                        // set above. The trace outcome records "no_specialized_handler", with
                        // "none" as the resolution path.
                        diagnosticOutcome = "NoSpecializedHandler";
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnAutoFixItem", "=== ISSUE RESOLUTION FLOW COMPLETED ===", new Dictionary<string, object>
                        {
                            ["IssueId"] = issue.IssueId,
                            ["IssueType"] = issue.LotLineIssueType,
                            ["Description"] = issue.Description
                        });
                        traceSessionOutcome = "no_specialized_handler";
                        traceSessionMetadata = new Dictionary<string, object>
                        {
                            ["resolution_path"] = "none"
                        };
                    }
                    catch (Exception exception)
                    {
                        // The exception is recorded for the trace and diagnostic outcome and then
                        // rethrown to the caller. The finally block still runs first and reports
                        // the session as faulted.
                        diagnosticOutcome = "Faulted";
                        traceSessionFault = exception;
                        traceSessionOutcome = "faulted";
                        _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", "Autofix diagnostic scope faulted", exception, new Dictionary<string, object>
                        {
                            ["IssueId"] = issue?.IssueId ?? "null",
                            ["IssueType"] = issue?.LotLineIssueType ?? "null",
                            ["FlowId"] = flowId,
                            ["DiagnosticSequence"] = diagnosticSequence
                        });
                        throw;
                    }
                    finally
                    {
                        // The session result is derived from the issue, the trace outcome and any
                        // fault. It may be null, which is why every later use is null-conditional.
                        AutofixSessionResult sessionResult = CaptureAutofixSessionResult(issue, traceSessionOutcome, traceSessionFault);
                        if (sessionResult != null)
                        {
                            // A result delta is sent to the WebView only when the result is
                            // resolved, faulted, or has status "no_change" (compared
                            // case-insensitively). It is queued as a background task and not
                            // awaited here.
                            if (sessionResult.Resolved || sessionResult.Faulted ||
                                string.Equals(sessionResult.Status, "no_change", StringComparison.OrdinalIgnoreCase))
                            {
                                QueueBackgroundTask(
                                    PublishReviewDeltaAsync(
                                        "autofix_result",
                                        new
                                        {
                                            status = sessionResult.Status,
                                            outcome = sessionResult.Outcome ?? string.Empty,
                                            reason = sessionResult.Reason ?? string.Empty,
                                            issueId = issue?.IssueId ?? string.Empty,
                                            lineId = issue?.LineId ?? string.Empty,
                                            flagId = issue?.FlagId ?? string.Empty,
                                            resolved = sessionResult.Resolved,
                                            nextIssueId = sessionResult.NextIssue?.IssueId ?? string.Empty,
                                            nextFlagId = sessionResult.NextIssue?.FlagId ?? string.Empty,
                                            nextLineId = sessionResult.NextIssue?.LineId ?? string.Empty,
                                            nextIssueType = sessionResult.NextIssue?.LotLineIssueType ?? string.Empty,
                                            error = traceSessionFault?.Message ?? string.Empty
                                        },
                                        traceSessionId),
                                    "AutofixResultDelta");
                            }
                            // While the session is still active, the state moves to "faulted" or
                            // "publishing", carrying the next issue's id if the result has one.
                            UpdateAutofixSessionState(
                                true,
                                sessionResult.Faulted ? "faulted" : "publishing",
                                issue?.IssueId,
                                sessionResult.NextIssue?.IssueId,
                                traceSessionId,
                                sessionResult.Outcome);
                        }
                        // The publish batch is closed and awaited before the trace session is
                        // finalized, so publishes held back during the autofix go out first.
                        if (autofixPublishBatchActive)
                        {
                            await EndAutofixPublishBatchAsync(nameof(OnAutoFixItem), traceSessionId).ConfigureAwait(false);
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "state_publish_batch_commit_returned",
                                "post_fix_ui",
                                null,
                                "returned",
                                null,
                                new Dictionary<string, object>
                                {
                                    ["reason"] = nameof(OnAutoFixItem),
                                    ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                    ["suppression_depth"] = System.Threading.Volatile.Read(ref _webViewPublishSuppressionDepth)
                                },
                                true);
                        }
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "autofix_finalize_tail_start",
                            "autofix",
                            null,
                            "finalizing",
                            null,
                            new Dictionary<string, object>
                            {
                                ["has_trace_fault"] = traceSessionFault != null,
                                ["trace_outcome"] = traceSessionOutcome ?? string.Empty,
                                ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty
                            },
                            true);
                        // The counter and Interlocked.Exchange make the follow-up body run at most
                        // once, even if both the deferred flush callback and the catch path below
                        // call it. The first call swaps 0 for 1 and sets the state to idle; any
                        // later call sees 1 and returns.
                        int postFixCompletionInvoked = 0;
                        Action completePostFixFollowup = () =>
                        {
                            if (System.Threading.Interlocked.Exchange(
                                ref postFixCompletionInvoked, 1) != 0)
                            {
                                return;
                            }
                            UpdateAutofixSessionState(
                                false,
                                "idle",
                                null,
                                sessionResult?.NextIssue?.IssueId,
                                traceSessionId,
                                sessionResult?.Outcome ?? traceSessionOutcome);
                        };
                        // "focusing" is set here, before the trace is finalized and before the
                        // follow-up is scheduled. The switch to "idle" happens later, through
                        // completePostFixFollowup.
                        UpdateAutofixSessionState(
                            true,
                            "focusing",
                            issue?.IssueId,
                            sessionResult?.NextIssue?.IssueId,
                            traceSessionId,
                            sessionResult?.Outcome ?? traceSessionOutcome);
                        // Finalizing is skipped when no trace id was created. The publish gate
                        // boundary is validated before the session is faulted or completed.
                        if (!traceSessionCompleted && !string.IsNullOrWhiteSpace(traceSessionId))
                        {
                            ValidateAutofixPublishGateBoundary(
                                traceSessionId,
                                $"{nameof(OnAutoFixItem)}.Finalize");
                            // A recorded fault, whether thrown or returned inside a command or
                            // overlap result, faults the session. Otherwise the session is
                            // completed with the recorded outcome.
                            if (traceSessionFault != null)
                            {
                                FaultAutofixTraceSession(
                                    traceSessionId,
                                    traceSessionFault,
                                    traceSessionOutcome ?? "faulted",
                                    traceSessionMetadata);
                            }
                            else
                            {
                                CompleteAutofixTraceSession(
                                    traceSessionId,
                                    traceSessionOutcome ?? "completed",
                                    traceSessionMetadata);
                            }
                            traceSessionCompleted = true;
                        }

                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "post_fix_followup_schedule_start",
                            "post_fix_ui",
                            null,
                            "scheduling",
                            null,
                            new Dictionary<string, object>
                            {
                                ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                ["after_fix_end"] = true
                            },
                            true);
                        try
                        {
                            // When a trim-extend viewer refresh is pending, the autofocus flush is
                            // deferred until that refresh runs. Otherwise it is flushed directly.
                            // In both cases completePostFixFollowup is passed on as the callback.
                            if (HasPendingTrimExtendViewerRefresh())
                            {
                                FlushPendingTrimExtendViewerRefreshAfterBatchDeferred(
                                    traceSessionId,
                                    () => FlushPendingPostBatchAutofocus(
                                        nameof(OnAutoFixItem),
                                        traceSessionId,
                                        completePostFixFollowup));
                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "post_fix_viewer_refresh_schedule_complete",
                                    "post_fix_ui",
                                    null,
                                    "scheduled",
                                    null,
                                    new Dictionary<string, object>
                                    {
                                        ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                        ["after_fix_end"] = true,
                                        ["ownership"] = "viewer_refresh_fallback"
                                    },
                                    true);
                            }
                            else
                            {
                                FlushPendingPostBatchAutofocus(
                                    nameof(OnAutoFixItem),
                                    traceSessionId,
                                    completePostFixFollowup);
                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "post_fix_viewer_refresh_schedule_complete",
                                    "post_fix_ui",
                                    null,
                                    "skipped",
                                    null,
                                    new Dictionary<string, object>
                                    {
                                        ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                        ["after_fix_end"] = true,
                                        ["reason"] = "no_managed_refresh_pending"
                                    },
                                    true);
                            }
                        }
                        catch (Exception refreshException) when (!ExceptionHelper.IsCriticalException(refreshException))
                        {
                            // Non-critical failures while scheduling are recorded, and the
                            // follow-up is then run directly so the session still returns to idle.
                            // Critical exceptions are excluded by the filter and propagate.
                            RecordAutofixUiTraceEvent(
                                traceSessionId,
                                "post_fix_viewer_refresh_schedule_fault",
                                "post_fix_ui",
                                null,
                                "faulted",
                                refreshException,
                                new Dictionary<string, object>
                                {
                                    ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                    ["after_fix_end"] = true
                                },
                                true);
                            completePostFixFollowup();
                        }
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "post_fix_followup_schedule_complete",
                            "post_fix_ui",
                            null,
                            "scheduled",
                            null,
                            new Dictionary<string, object>
                            {
                                ["next_issue_id"] = sessionResult?.NextIssue?.IssueId ?? string.Empty,
                                ["after_fix_end"] = true
                            },
                            true);
                        // The scope is disposed and then completed with the last diagnostic
                        // outcome. If BeginAutofixDiagnosticScope threw, the scope is null and
                        // both steps are skipped.
                        if (diagnosticScope != null)
                        {
                            diagnosticScope.Dispose();
                            CompleteAutofixDiagnosticScope(
                                nameof(OnAutoFixItem),
                                issue,
                                flowId,
                                diagnosticSequence,
                                diagnosticStopwatch,
                                diagnosticOutcome);
                        }
                    }
                }
                else
                {
                    // Reached when neither the composite key nor the IssueId matched. The active
                    // issues are read again here only to log their count and ids.
                    _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", "=== CANNOT FIND ISSUE TO RESOLVE ===", null, new Dictionary<string, object>
                    {
                        ["RequestedIssueId"] = desIssue?.IssueId ?? "null",
                        ["ActiveIssuesCount"] = _issueStateManager.GetActiveIssues().Count,
                        ["AllActiveIssueIds"] = string.Join(", ", _issueStateManager.GetActiveIssues().Select(i => i.IssueId))
                    });
                }
            }
            else
            {
                // Reached for any non-string argument. Nothing is deserialized, and no session,
                // batch or trace is started.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnAutoFixItem", "=== INVALID ISSUE ID PROVIDED FOR RESOLUTION ===", null, new Dictionary<string, object>
                {
                    ["ProvidedObject"] = obj?.ToString() ?? "null",
                    ["ProvidedObjectType"] = obj?.GetType().Name ?? "null"
                });
            }
        }

        /// <summary>
        /// Updates Civil3D attribute data to Valid status when an edge is modified externally.
        /// </summary>
        private void UpdateAttributeToValid(GradingElementPreparationStatus issue, EdgeWrapperBase edge)
        {
            // Writes Valid status for the issue's edge with a fixed reason text, by delegating to
            // UpdateAttributeStatus.
            UpdateAttributeStatus(issue, edge,
                ActionResultType.Valid,
                "Edge modification resolved issue");
        }

        /// <summary>
        /// Updates Civil3D attribute data to None status when WebView UI is used for manual resolution.
        /// </summary>
        private void UpdateAttributeToNone(GradingElementPreparationStatus issue)
        {
            // A null issue is ignored, so no edge lookup or attribute write happens.
            if (issue == null)
            {
                return;
            }

            // Find edge if available
            EdgeWrapperBase edge = _gradingLotLines
                .Cast<EdgeWrapperBase>()
                .FirstOrDefault(e => e.ObjectId.Handle.ToString() == issue.LineId);

            // The first lookup compares each lot line's handle string with LineId. If none
            // matches, FindGradingEdgeByIssueLineId is tried before the status is written.
            if (edge == null)
            {
                edge = FindGradingEdgeByIssueLineId(issue.LineId);
            }

            // Writes None status with a fixed reason text, marking the issue as resolved by hand
            // in the web UI.
            UpdateAttributeStatus(issue, edge,  //edge may be null
                ActionResultType.None,
                "Manually resolved via web UI");
        }
    }
}
