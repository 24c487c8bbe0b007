/*
 * Routes review-panel interactions (focus, autofix, dismiss, dismiss all, autofix all, reorder)
 * through a shared semaphore and records trace events around each dispatch. A focus request
 * resolves a flag id to an active issue, then polls in the background until the matching CAD
 * document is quiet before zooming. A newer focus request increments a shared token, which ends
 * the older poll. Helpers build trace metadata, resolve flag handles to object ids, log timed
 * autofix phases, run trim/extend autofixes one at a time through the CAD command gate, and match
 * overlap segments in either curve order. Every dispatch exit resets the autofix request gate for
 * autofix commands and decrements the pending-interaction counter.
 */
#nullable enable
using Autodesk.AutoCAD.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using Dtos;
using Sentry.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;

using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

/// <summary>
/// Manages the grading issues review workflow including UI updates, navigation, and interactive fixes
/// </summary>
public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    private async Task HandleReviewInteractionCommandAsync(ReviewInteractionCommand command)
    {
        // The command may be null, so the event name falls back to "unknown" and is reused as the
        // trace key throughout.
        var eventType = command?.EventName ?? "unknown";
        // Each dispatch takes the next value of a shared counter. That id ties together all trace
        // events of one dispatch, and OnItemFocused also reads it into its crash breadcrumb.
        int dispatchId = Interlocked.Increment(ref _reviewEventDispatchCounter);
        int flowId = BeginFocusFlow("ReviewInteraction." + eventType);
        // This flag tracks whether WaitAsync returned, so the finally block releases only a slot
        // that was actually taken. A release without a matching wait would raise the semaphore
        // count.
        var semaphoreAcquired = false;

        try
        {
            LogFocusFlow(flowId, "ReviewInteraction.Wait", "Waiting for review interaction semaphore", BuildFocusFlowSnapshot(dispatchId: dispatchId, eventName: eventType));
            RecordAutofixUiTraceEvent(operationName: "review_event_semaphore_wait_start", sourceSurface: "review_interaction", boundaryName: "started", metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty,
                ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
            });
            // The wait takes no cancellation token. Handlers queue here, so no more of them run at
            // once than the semaphore permits.
            await _reviewEventSemaphore.WaitAsync();
            semaphoreAcquired = true;
            RecordAutofixUiTraceEvent(operationName: "review_event_semaphore_wait_complete", sourceSurface: "review_interaction", boundaryName: "acquired", metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty,
                ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
            });

            // This check runs after the semaphore is acquired, so a teardown that began while this
            // handler waited still stops it. Returning here still runs the finally block.
            if (IsReviewInteractionBlocked)
            {
                LogFocusFlow(flowId, "ReviewInteraction.Disposed", "Skipping review interaction because review processing is blocked", BuildFocusFlowSnapshot(dispatchId: dispatchId, eventName: eventType));
                RecordAutofixUiTraceEvent(operationName: "review_event_dispatch_skipped", sourceSurface: "review_interaction", boundaryName: _disposed ? "disposed" : "teardown_or_closed", metadata: new Dictionary<string, object?>
                {
                    ["dispatch_id"] = dispatchId,
                    ["event_type"] = eventType ?? string.Empty,
                    ["disposed"] = _disposed,
                    ["is_cleaning_up"] = _isCleaningUp,
                    ["entire_panel_closed"] = GradingStateManager.EntirePanelClosed,
                    ["review_teardown_in_progress"] = ZoomHelpers.IsReviewTeardownInProgress,
                    ["document_close_or_shutdown_in_progress"] = DocumentManager.IsDocumentCloseOrShutdownInProgress
                });
                return;
            }

            // While an autofix is busy, focus, dismiss and reorder commands are dropped without a
            // trace event. Autofix commands pass on to their own handlers.
            if (command.Type != ReviewInteractionCommandType.AutoFix &&
                command.Type != ReviewInteractionCommandType.AutoFixAll &&
                IsAutofixInteractionBusy)
            {
                return;
            }

            LogFocusFlow(flowId, "ReviewInteraction.Dispatch", "Dispatching review interaction", BuildFocusFlowSnapshot(dispatchId: dispatchId, eventName: eventType));

            // Issue order updates keep the autofocus hold set after undo/redo.
            if (command.Type != ReviewInteractionCommandType.UpdateIssueOrder)
            {
                // Every other command type clears the hold, so a user action after undo/redo
                // re-enables autofocus.
                _holdAutofocusAfterUndoRedo = false;
            }

            RecordAutofixUiTraceEvent(operationName: "review_event_dispatch_start", sourceSurface: "review_interaction", boundaryName: "started", metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty
            });

            // The scope is disposed when the try block ends. BeginReviewInteractionDiagnosticScope
            // returns the shared no-op instance, so disposal does nothing.
            using var diagnosticScope = BeginReviewInteractionDiagnosticScope(eventType, dispatchId);
            // A type with no matching case runs no handler but still logs completion below.
            switch (command.Type)
            {
                case ReviewInteractionCommandType.Focus:
                    OnItemFocused(command.Payload);
                    break;
                case ReviewInteractionCommandType.AutoFix:
                    await OnAutoFixItem(command.Payload);
                    break;
                case ReviewInteractionCommandType.Dismiss:
                    await OnDismissItem(command.Payload);
                    break;
                case ReviewInteractionCommandType.DismissAll:
                    await OnDismissAllItems(command.Payload);
                    break;
                case ReviewInteractionCommandType.AutoFixAll:
                    await OnAutoFixAllItems(command.Payload);
                    break;
                case ReviewInteractionCommandType.UpdateIssueOrder:
                    OnUpdateIssueOrder(command.Payload);
                    break;
            }

            LogFocusFlow(flowId, "ReviewInteraction.Complete", "Review interaction completed", BuildFocusFlowSnapshot(dispatchId: dispatchId, eventName: eventType));
            RecordAutofixUiTraceEvent(operationName: "review_event_dispatch_complete", sourceSurface: "review_interaction", boundaryName: "completed", metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException propagate to the caller after
            // the finally block runs. Any other failure is logged here and swallowed.
            LogFocusFlow(flowId, "ReviewInteraction.Error", "Review interaction handler failed", BuildFocusFlowSnapshot(dispatchId: dispatchId, eventName: eventType, exceptionMessage: ex.Message));
            RecordAutofixUiTraceEvent(operationName: "review_event_dispatch_fault", sourceSurface: "review_interaction", boundaryName: "faulted", exception: ex, metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty
            });
            _logger.LogError("SimplifiedGradingReviewViewModel.HandleReviewInteractionCommandAsync",
                "Review interaction handler failed", ex, new Dictionary<string, object?>
                {
                    ["EventType"] = eventType,
                    ["DispatchId"] = dispatchId,
                    ["FocusFlowId"] = flowId
                });
        }
        finally
        {
            // The autofix request gate is reset on every exit of an autofix command, including the
            // blocked and faulted paths. Without this reset, later autofix requests would stay
            // locked out.
            if (command?.Type == ReviewInteractionCommandType.AutoFix ||
                command?.Type == ReviewInteractionCommandType.AutoFixAll)
            {
                Interlocked.Exchange(ref _autofixRequestGate, 0);
            }

            // Releasing only when acquired keeps the semaphore count balanced if the wait itself
            // never completed.
            if (semaphoreAcquired)
            {
                _reviewEventSemaphore.Release();
                RecordAutofixUiTraceEvent(operationName: "review_event_semaphore_released", sourceSurface: "review_interaction", boundaryName: "released", metadata: new Dictionary<string, object?>
                {
                    ["dispatch_id"] = dispatchId,
                    ["event_type"] = eventType ?? string.Empty,
                    ["pending_review_event_count"] = Volatile.Read(ref _pendingReviewInteractionCount),
                    ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
                });
            }

            // This decrement runs on every exit path, including the blocked and busy early
            // returns. The pending count therefore drops once per dispatch.
            var pending = Interlocked.Decrement(ref _pendingReviewInteractionCount);
            RecordAutofixUiTraceEvent(operationName: "review_event_dequeued", sourceSurface: "review_interaction", boundaryName: "completed", metadata: new Dictionary<string, object?>
            {
                ["dispatch_id"] = dispatchId,
                ["event_type"] = eventType ?? string.Empty,
                ["pending_review_event_count"] = pending,
                ["review_event_semaphore_count"] = _reviewEventSemaphore.CurrentCount
            });
        }
    }
    
    /// <summary>
    /// Returns the shared no-op scope, so the using in the dispatcher adds no work.
    /// </summary>
    private IDisposable BeginReviewInteractionDiagnosticScope(string eventType, int dispatchId)
        => NoopDiagnosticScope.Instance;
    /// <summary>
    /// Gets the CAD document key of the review session this ViewModel was created for.
    /// </summary>
    private string GetCurrentDocumentTraceKey()
    {
        // A non-blank cached key always wins over the active document name.
        if (!string.IsNullOrWhiteSpace(_documentTraceKey))
        {
            return _documentTraceKey;
        }

        // A close/shutdown session resolves to empty instead of using another active document.
        return DocumentManager.IsDocumentCloseOrShutdownInProgress
            ? string.Empty
            : DocumentManager.ActiveDocument?.Name ?? string.Empty;
    }

    /// <summary>
    /// Builds the base trace fields first, then copies in the extra entries. The indexer replaces
    /// existing keys, so an extra entry such as "session_scope" overrides the default "review".
    /// </summary>
    private Dictionary<string, object> BuildCadTraceMetadata(GradingElementPreparationStatus? issue, string operationName, Dictionary<string, object>? extra = null)
    {
        var metadata = new Dictionary<string, object>
        {
            ["operation_name"] = operationName ?? string.Empty,
            ["issue_id"] = issue?.IssueId ?? string.Empty,
            ["line_id"] = issue?.LineId ?? string.Empty,
            ["flag_id"] = issue?.FlagId ?? string.Empty,
            ["issue_type"] = issue?.LotLineIssueType ?? string.Empty,
            ["current_focused_issue_id"] = _currentFocusedIssueId ?? string.Empty,
            ["session_scope"] = "review"
        };

        if (extra != null)
        {
            foreach (var kvp in extra)
            {
                metadata[kvp.Key] = kvp.Value;
            }
        }

        return metadata;
    }

    private bool TryResolveIssueFlagObjectId(GradingElementPreparationStatus? issue, string operationName, out ObjectId objectId, Dictionary<string, object>? extra = null)
    {
        // The out value is set to Null first, so an early false return still leaves it defined.
        objectId = ObjectId.Null;
        // A null issue or blank flag id fails without a handle lookup.
        if (issue == null || string.IsNullOrWhiteSpace(issue.FlagId))
            return false;

        // The lookup receives the document key, process type and trace metadata along with the
        // handle.
        return ObjectHelpers.TryGetObjectIdFromHandle(
            issue.FlagId,
            out objectId,
            GetCurrentDocumentTraceKey(),
            _currentProcessType.ToString(),
            BuildCadTraceMetadata(issue, operationName, extra));
    }

    /// <summary>
    /// Action when an item in the issues list is focused. Resolves the flag id to an active issue,
    /// records a breadcrumb and schedules the focus until CAD is idle.
    /// </summary>
    private void OnItemFocused(object? obj)
    {
        // The session is captured before any checks so the breadcrumb names the session the
        // request came from.
        var originSession = CadCommandGate.GetActiveSession();
        var flowId = BeginFocusFlow("OnItemFocused");
        // Focus requests are ignored while a bulk autofix runs, so they do not move the view
        // mid-batch.
        if (_bulkAutofixInProgress)
        {
            LogFocusFlow(flowId, "Focus.Skipped", "Focus request ignored during bulk autofix", BuildFocusFlowSnapshot(eventName: "Focus", flagId: obj as string));
            return;
        }
        // Only a string payload is treated as a flag id. Anything else, including null, takes the
        // invalid-payload path.
        if (obj is string flagId)
        {
            var activeIssues = _issueStateManager.GetActiveIssues();
            // If several active issues share a flag id, the first one wins. No match leads to the
            // issue-not-found trace.
            var targetIssue = activeIssues.FirstOrDefault(i => i.FlagId == flagId);
            LogFocusFlow(flowId, "Focus.Item", targetIssue != null ? "Resolved flag to issue for focus" : "No active issue for flag", BuildFocusFlowSnapshot(eventName: "Focus", issueId: targetIssue?.IssueId, flagId: flagId));
            if (targetIssue != null)
            {
                RecordAutofixUiTraceEvent(operationName: "review_focus_requested", sourceSurface: "review_interaction", boundaryName: "resolved", metadata: new Dictionary<string, object?>
                {
                    ["issue_id"] = targetIssue.IssueId ?? string.Empty,
                    ["flag_id"] = targetIssue.FlagId ?? string.Empty
                });
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-focus-requested",
                    originSession,
                    "review-focus",
                    "requested",
                    new Dictionary<string, object?>
                    {
                        ["issueId"] = targetIssue.IssueId ?? string.Empty,
                        ["flagId"] = targetIssue.FlagId ?? string.Empty,
                        ["focusedIssueId"] = _currentFocusedIssueId ?? string.Empty,
                        ["activeIssueCount"] = activeIssues.Count,
                        ["processType"] = _currentProcessType.ToString(),
                        ["autoFocusEnabled"] = _autoFocusEnabled,
                        ["reviewMessageSequence"] = Volatile.Read(ref _reviewMessageSequence),
                        ["reviewDispatchCount"] = Volatile.Read(ref _reviewEventDispatchCounter)
                    });

                // No zoom happens here. The focus is deferred until CAD is idle.
                ScheduleDeferredManualFocus(targetIssue);
            }
            else
            {
                RecordAutofixUiTraceEvent(operationName: "review_focus_requested", sourceSurface: "review_interaction", boundaryName: "issue_not_found", metadata: new Dictionary<string, object?>
                {
                    ["flag_id"] = flagId ?? string.Empty
                });
            }
        }
        else
        {
            LogFocusFlow(flowId, "Focus.InvalidPayload", "Focus event payload was not a flag id string", BuildFocusFlowSnapshot(eventName: "Focus"));
            RecordAutofixUiTraceEvent(operationName: "review_focus_requested", sourceSurface: "review_interaction", boundaryName: "invalid_payload", metadata: new Dictionary<string, object?>
            {
                ["payload_type"] = obj?.GetType().FullName ?? "null"
            });
        }
    }

    private void ScheduleDeferredManualFocus(GradingElementPreparationStatus issue)
    {
        if (issue == null || ShouldSkipDeferredFocusWork())
        {
            return;
        }

        // The new token supersedes any earlier deferred focus, because each poll loop compares its
        // captured token with this field. For example, request A holds token 5 and request B makes
        // it 6; A's loop sees 6 ≠ 5 and returns.
        var token = Interlocked.Increment(ref _deferredAutofocusToken);
        // A fresh cancellation source is used for this wait, and its token also cancels the delay
        // between polls.
        var cancellationTokenSource = ReplaceDeferredAutofocusQuietWaitCancellationTokenSource();
        // Pending zoom work is invalidated before the new deferred focus is queued.
        ZoomHelpers.InvalidatePendingFocusOperations();
        // The async method is invoked here and runs synchronously until its first await. The
        // resulting task is then handed to QueueBackgroundTask under a label.
        QueueBackgroundTask(
            RunDeferredManualFocusWhenCadIdleAsync(issue, token, cancellationTokenSource.Token),
            "ReviewFocus.DeferredUntilCadIdle");
    }

    private async Task RunDeferredManualFocusWhenCadIdleAsync(
        GradingElementPreparationStatus issue,
        int token,
        CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends only through a return or a cancellation, both of which exit quietly.
            while (true)
            {
                // A cancellation throws here and is caught at the bottom, which ends the loop
                // without error.
                cancellationToken.ThrowIfCancellationRequested();

                // This cheap check runs before the application thread is queued.
                if (ShouldSkipDeferredFocusWork() ||
                    token != Volatile.Read(ref _deferredAutofocusToken))
                {
                    return;
                }

                var focusExecuted = false;
                var documentUnavailable = false;
                await ApplicationThreadExecutor.ExecuteAsync(async () =>
                {
                    // The state is re-checked on the application thread, because it may have
                    // changed while the callback was queued.
                    if (ShouldSkipDeferredFocusWork() ||
                        token != Volatile.Read(ref _deferredAutofocusToken))
                    {
                        return;
                    }

                    var document = CadApplication.DocumentManager.MdiActiveDocument;
                    // With no active document, the loop stops instead of retrying.
                    if (document == null)
                    {
                        documentUnavailable = true;
                        return;
                    }

                    // If the active document is not the review's document (names compared
                    // case-insensitively), the loop stops rather than focusing a different
                    // drawing.
                    if (!string.Equals(
                            GetCurrentDocumentTraceKey(),
                            document.Name,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        documentUnavailable = true;
                        return;
                    }

                    var session = CadCommandGate.GetSession(document);
                    // If the document is not yet quiet, this returns with both flags false, so the
                    // outer loop waits and tries again.
                    if (!CadCommandGate.IsDocumentReadyForCadWork(
                            session,
                            CadWorkPolicy.RequireQuiescence))
                    {
                        return;
                    }

                    // This flag is set before the await, so the loop ends once focus work has
                    // started.
                    focusExecuted = true;
                    await FocusOnIssueAsync(
                        issue,
                        preferCommandZoomOnly: true,
                        allowSetCurrentViewFallback: false,
                        allowCommandZoomFallback: true,
                        applyHighlight: false);
                }).ConfigureAwait(false);

                if (focusExecuted || documentUnavailable)
                {
                    return;
                }

                // The loop waits AutofixQuietWaitPollMs between polls. A cancellation during the
                // delay throws and ends the loop.
                await Task.Delay(AutofixQuietWaitPollMs, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Records a breadcrumb for a focus flow that skipped its CAD work and logs the outcome.
    /// </summary>
    private void RecordStaleFocusOutcome(
        CadDocumentSession session,
        GradingElementPreparationStatus? issue,
        string operationName,
        string outcome)
    {
        // Null issue fields and a null operation name or outcome become empty strings, so the
        // breadcrumb and log always carry every key.
        var metadata = new Dictionary<string, object?>
        {
            ["issueId"] = issue?.IssueId ?? string.Empty,
            ["flagId"] = issue?.FlagId ?? string.Empty,
            ["operationName"] = operationName ?? string.Empty,
            ["focusOutcome"] = outcome ?? string.Empty,
            ["currentFocusedIssueId"] = _currentFocusedIssueId ?? string.Empty
        };

        CadCommandGate.RecordCrashBreadcrumb(
            "review-focus-skipped",
            session,
            operationName,
            outcome,
            metadata);

        // The same metadata is written to the operation log after the breadcrumb.
        _logger.LogOperation(
            "SimplifiedGradingReviewViewModel.FocusOnIssue",
            "Skipping stale focus flow after non-executed CAD focus work",
            metadata);
    }

    private IDisposable BeginAutofixDiagnosticScope(
        string phase,
        GradingElementPreparationStatus? issue,
        int flowId,
        out int diagnosticSequence,
        out Stopwatch stopwatch)
    {
        // Each scope takes the next sequence number, so the start and completion logs of one phase
        // share a FixSequence. The stopwatch is returned through an out parameter for the caller
        // to pass on.
        diagnosticSequence = Interlocked.Increment(ref _autofixDiagnosticSequence);
        stopwatch = Stopwatch.StartNew();

        var metadata = new Dictionary<string, object>
        {
            ["Phase"] = phase ?? "unknown",
            ["FixSequence"] = diagnosticSequence,
            ["FlowId"] = flowId,
            ["ProcessType"] = _currentProcessType.ToString(),
            ["IssueId"] = issue?.IssueId ?? "null",
            ["IssueType"] = issue?.LotLineIssueType ?? "null",
            ["LineId"] = issue?.LineId ?? "null",
            ["FlagId"] = issue?.FlagId ?? "null"
        };

        _logger.LogOperation("SimplifiedGradingReviewViewModel.AutofixDiagnostics", "Autofix diagnostic scope started", metadata);
        // The returned scope does nothing when disposed. The completion log comes only from
        // CompleteAutofixDiagnosticScope, which needs the same sequence and stopwatch.
        return NoopDiagnosticScope.Instance;
    }

    private void CompleteAutofixDiagnosticScope(
        string phase,
        GradingElementPreparationStatus? issue,
        int flowId,
        int diagnosticSequence,
        Stopwatch? stopwatch,
        string outcome)
    {
        // Without a stopwatch there is no elapsed time to report, so no completion log is written.
        if (stopwatch == null)
        {
            return;
        }

        // ElapsedMs measures the time since BeginAutofixDiagnosticScope started the stopwatch.
        stopwatch.Stop();

        var metadata = new Dictionary<string, object>
        {
            ["Phase"] = phase ?? "unknown",
            ["FixSequence"] = diagnosticSequence,
            ["FlowId"] = flowId,
            ["Outcome"] = outcome ?? "unknown",
            ["ElapsedMs"] = stopwatch.Elapsed.TotalMilliseconds,
            ["IssueId"] = issue?.IssueId ?? "null",
            ["IssueType"] = issue?.LotLineIssueType ?? "null",
            ["LineId"] = issue?.LineId ?? "null",
            ["FlagId"] = issue?.FlagId ?? "null"
        };

        _logger.LogOperation("SimplifiedGradingReviewViewModel.AutofixDiagnostics", "Autofix diagnostic scope completed", metadata);
    }

    private void ReportAutofixCommandFailure(
        GradingElementPreparationStatus? issue,
        string reason)
    {
        // A null issue does nothing, not even a UI refresh.
        if (issue == null)
        {
            return;
        }

        // The issue, identified by line id, flag id and issue type, is marked with the "Error"
        // command status.
        _issueStateManager.UpdateCommandStatus(issue.LineId, issue.FlagId, issue.LotLineIssueType, "Error", false, null);
        // The refresh is skipped after disposal, but the status change above still applies.
        if (!_disposed)
        {
            RefreshUI(reason, null);
        }
    }

    private async Task<AutofixExecutionResult?> RunTrimExtendAutofixAsync(
        string command,
        List<ObjectId> curveIds,
        GradingElementPreparationStatus issue,
        string traceSessionId,
        CadDocumentSession originSession)
    {
        // Trim/extend autofixes run one at a time. The finally block releases this semaphore even
        // if queuing or launching throws.
        await _trimExtendAutofixSemaphore.WaitAsync();
        try
        {
            AutofixExecutionResult? result = null;
            // The work is queued on the CAD command gate under a key built from the session id,
            // and it runs only when the document is quiet.
            var outcome = await CadCommandGate.EnqueueAsyncOperation(
                    originSession,
                    "review-autofix:trim-extend:" + (originSession?.Id ?? string.Empty),
                    async doc =>
                    {
                        // The callback refuses to run if the document differs from the origin
                        // session's document or that session is no longer current. It returns
                        // false in that case.
                        if (doc == null ||
                            !ReferenceEquals(doc, originSession.Document) ||
                            !CadCommandGate.IsSessionCurrent(originSession))
                        {
                            return false;
                        }

                        // The result is captured through the closure. The callback reports success
                        // only when a result came back.
                        result = await LaunchTrimExtendWithCurvesAsync(curveIds, command, issue, traceSessionId);
                        return result != null;
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence)
                .ConfigureAwait(false);

            // Any outcome other than Executed throws. An executed run whose launch returned null
            // still returns null here.
            if (outcome != CadWorkOutcome.Executed)
            {
                throw new InvalidOperationException(
                    $"Trim/extend autofix CAD work was not executed: {outcome}.");
            }

            return result;
        }
        finally
        {
            _trimExtendAutofixSemaphore.Release();
        }
    }

    /// <summary>
    /// Null or empty ids never match, even against each other. Otherwise the ids are trimmed and
    /// compared case-insensitively, so " 2A " equals "2a".
    /// </summary>
    private static bool OverlapPairHandleIdEquals(string? x, string? y)
        => !string.IsNullOrEmpty(x)
           && !string.IsNullOrEmpty(y)
           && string.Equals(x.Trim(), y.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool OverlapSegmentIsSameGeometricPair(OverlapSegmentDto? a, OverlapSegmentDto? b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        // First checks whether the current and testing handles match in the same order.
        if (OverlapPairHandleIdEquals(a.CurrentCurveHandleId, b.CurrentCurveHandleId)
            && OverlapPairHandleIdEquals(a.TestingCurveHandleId, b.TestingCurveHandleId))
        {
            return true;
        }

        // Then checks the swapped order. For example, a = (X, Y) and b = (Y, X) count as the same
        // pair.
        return OverlapPairHandleIdEquals(a.CurrentCurveHandleId, b.TestingCurveHandleId)
               && OverlapPairHandleIdEquals(a.TestingCurveHandleId, b.CurrentCurveHandleId);
    }
}
