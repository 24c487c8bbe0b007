using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Autofix;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Dtos;
using LORDETEC.Civil3D.Helpers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    private sealed partial class AutofixSessionSnapshot
    {
        public string? IssueId { get; set; }
        public string? NextIssueId { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
    }

    private sealed class AutofixSessionResult
    {
        public string? Status { get; set; }
        public string? Outcome { get; set; }
        public string? Reason { get; set; }
        public bool Resolved { get; set; }
        public bool Faulted { get; set; }
        public GradingElementPreparationStatus? NextIssue { get; set; }
    }

    private void CleanupExpiredAutofixSessions()
    {
        try
        {
            // Sessions whose last recorded time is older than now minus the timeout are removed.
            // For example, with a 10-minute timeout at 12:00 UTC, a session stamped 11:49 is
            // removed and one stamped 11:51 is kept.
            var cutoffTime = DateTime.UtcNow - autofixSessionTimeout;
            var expiredSessions = _autofixSessionTimes
                .Where(kvp => kvp.Value < cutoffTime)
                .Select(kvp => kvp.Key).ToList();

            foreach (var sessionId in expiredSessions)
            {
                // Both dictionaries are keyed by session id and are pruned together so that
                // results and timestamps stay paired.
                _autofixSessionResults.TryRemove(sessionId, out _);
                _autofixSessionTimes.TryRemove(sessionId, out _);
            }

            if (expiredSessions.Count > 0)
            {
                _logger.LogInformation("SimplifiedGradingReviewViewModel.CleanupExpiredAutofixSessions",
                    "Cleaned up expired autofix sessions", null,
                    new Dictionary<string, object>
                    {
                        { "ExpiredSessionsCount", expiredSessions.Count },
                        { "RemainingSessionsCount", _autofixSessionResults.Count },
                        { "ExpiredSessionIds", expiredSessions }
                    });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("SimplifiedGradingReviewViewModel.CleanupExpiredAutofixSessions",
                "Error cleaning up expired autofix sessions", ex);
        }
    }

    /// <summary>
    /// Processes the result of a manual CAD command reconcile on the UI dispatcher
    /// and completes once the processing has finished.
    /// </summary>
    public async Task ProcessManualCadCommandReconcileResultOnDispatcherAsync(
        string commandName,
        int sequence,
        ManualCadCommandReconcileResult result)
    {
        // Only published UI mode supports this path. Any other mode fails fast before any
        // dispatching.
        if (!IsPublishedUiMode)
        {
            throw new InvalidOperationException("Manual CAD command reconcile is only supported in published UI mode.");
        }

        var dispatcher = WpfApplication.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // With no WPF dispatcher the processing runs directly on the current thread, and any
            // exception propagates to the caller without the logging below.
            await ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result).ConfigureAwait(false);
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline on the dispatcher thread when SetResult or SetException is called.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An async lambda passed as an Action is async void, so BeginInvoke returns before the
        // work finishes. The completion source is what carries the real finish and any fault back
        // to the caller.
        _ = dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result);
                completion.SetResult(null);
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ProcessManualCadCommandReconcileResultOnDispatcher",
                    "Manual CAD command reconciliation failed while processing review state", ex,
                    new Dictionary<string, object>
                    {
                        { "CommandName", commandName ?? string.Empty },
                        { "Sequence", sequence }
                    });
                RecordAutofixUiTraceEvent(
                    sessionId: null,
                    eventName: "manual_cad_command_reconcile_fault",
                    area: "manual_edge_monitor",
                    durationMs: null,
                    status: "faulted",
                    exception: ex,
                    metadata: new Dictionary<string, object?>
                    {
                        { "command_name", commandName ?? string.Empty },
                        { "sequence", sequence },
                        { "phase", "process_on_dispatcher" }
                    },
                    forceSummary: true);
                // The fault is logged and traced, then rethrown through the awaited task, so the
                // caller still sees the exception.
                completion.SetException(ex);
            }
        }), DispatcherPriority.Background);

        await completion.Task.ConfigureAwait(false);
    }

    private void ScheduleDeferredLabelRestored(
        object? sender,
        Handlers.LabelRestoredEventArgs e)
    {
        const int maxIdleRetries = 64;
        var idleRetries = 0;
        void DoDeferred()
        {
            // A deferred restore that runs after dispose or during cleanup does nothing.
            if (_disposed || _isCleaningUp)
                return;

            // While another event update is in progress, the restore is re-queued at
            // ApplicationIdle instead of running alongside it. It tries again up to 64 times and
            // is then dropped.
            if (_isUpdatingFromEvent)
            {
                if (idleRetries++ >= maxIdleRetries)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ScheduleDeferredLabelRestored",
                        "Giving up deferred label restore after max waits for concurrent event", null,
                        new Dictionary<string, object>
                        {
                            { "LabelId", e.LabelId.Handle.ToString() },
                            { "Retries", idleRetries }
                        });
                    return;
                }

                // If no dispatcher is available the re-queue does nothing, and the restore is
                // silently dropped.
                _ = WpfApplication.Current?.Dispatcher?.BeginInvoke(DoDeferred, DispatcherPriority.ApplicationIdle);
                return;
            }

            OnLabelRestored(this, e);
        }

        _ = WpfApplication.Current?.Dispatcher?.BeginInvoke(DoDeferred, DispatcherPriority.ApplicationIdle);
    }

    private void ScheduleApplicationIdleAutofixCompletion(string source, Action onComplete)
    {
        var dispatcher = WpfApplication.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // Without a dispatcher the callback runs immediately, and its exceptions are not
            // caught here.
            onComplete();
            return;
        }

        // At ApplicationIdle priority the callback waits until queued higher-priority UI work has
        // drained. A failing callback is logged and not rethrown.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                onComplete();
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ScheduleApplicationIdleAutofixCompletion",
                    "Deferred autofix completion callback failed", ex,
                    new Dictionary<string, object> { { "Source", source ?? "unknown" } });
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    private void InvokeDeferredAutofocusCompletion(
        String? traceSessionId,
        String? source,
        String? anchorIssueId,
        String? specificIssueId,
        Action onComplete)
    {
        try
        {
            onComplete();
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            RecordAutofixUiTraceEvent(
                sessionId: traceSessionId ?? _activeAutofixTraceSessionId,
                eventName: "autofocus_completion_fault",
                area: "post_fix_autofocus",
                status: "faulted",
                exception: ex,
                metadata: new Dictionary<string, object?>
                {
                    { "source", source ?? string.Empty },
                    { "anchor_issue_id", anchorIssueId ?? string.Empty },
                    { "specific_issue_id", specificIssueId ?? string.Empty }
                },
                forceSummary: true);
            _logger.LogError("SimplifiedGradingReviewViewModel.InvokeDeferredAutofocusCompletion",
                "Deferred autofocus completion callback failed", ex,
                new Dictionary<string, object>
                {
                    { "Source", source ?? "unknown" },
                    { "AnchorIssueId", anchorIssueId ?? "none" },
                    { "SpecificIssueId", specificIssueId ?? "none" }
                });
        }
    }

    private async Task ReconcileUndoRestoredFlagsAsync(string commandName)
    {
        try
        {
            // Failures while reapplying undo-restored flags are logged and swallowed, so an undo
            // never faults the caller. Critical exceptions still propagate.
            await LabelEdgeReconcileHelper
                .ReconcileAfterEditorFlagsRestoredByUndoAsync(
                    _simplificationService,
                    _flagLabelEdgeSyncService,
                    _edgesToIssues,
                    _edgeAnchorIndex,
                    _refreshTargetDocument,
                    commandName: commandName,
                    logger: _logger,
                    applyConfirmedInconsistencyVisuals: ApplyKnownInconsistencyVisuals,
                    clearConfirmedInconsistencyVisuals: ClearKnownInconsistencyVisuals)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            _logger.LogError("SimplifiedGradingReviewViewModel.ReconcileUndoRestoredFlags",
                "Error applying flags restored by undo", ex,
                new Dictionary<string, object> { { "CommandName", commandName ?? string.Empty } });
        }
    }

    private void SchedulePostFixViewerRefresh(
        string? traceSessionId,
        string? reason,
        Action? onComplete = null,
        Action? supersededCompletion = null)
    {
        // Each call takes a new token. An ApplicationIdle refresh that runs after a later call has
        // bumped the counter sees a mismatch and skips, so only the newest scheduled refresh
        // redraws.
        var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);
        var completionInvoked = 0;

        void CompleteOnce()
        {
            // A refresh can reach completion from both the fault path in DoRefresh and the end of
            // DoRefreshInApplicationContext. The exchange makes sure the callbacks run at most
            // once per scheduled refresh.
            if (Interlocked.Exchange(ref completionInvoked, 1) != 0)
                return;

            try
            {
                // supersededCompletion runs on every path that completes, including skipped and
                // faulted ones, not only when the refresh is superseded. When it is null, the
                // finally block still runs onComplete.
                var completion = supersededCompletion;
                if (completion == null)
                    return;

                completion();
            }
            finally
            {
                // Because this is in a finally block, onComplete still runs when
                // supersededCompletion throws, and that exception then propagates to the caller of
                // CompleteOnce.
                onComplete?.Invoke();
            }
        }

        void DoRefresh()
        {
            // This releases the pending dispatcher-operation bookkeeping for this token before the
            // redraw. It happens even when the redraw is later skipped as superseded.
            CompletePendingViewerRefreshDispatcherOperation(refreshToken);

            try
            {
                var documentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // The redraw must run in application context. When the code is already there it
                // runs inline. Otherwise it is marshalled through ExecuteInApplicationContext.
                if (documentManager.IsApplicationContext)
                {
                    DoRefreshInApplicationContext();
                    return;
                }

                documentManager.ExecuteInApplicationContext(
                    (_) => DoRefreshInApplicationContext(),
                    null);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_fault",
                    "post_fix_ui",
                    status: "faulted",
                    exception: ex,
                    metadata: new Dictionary<string, object?>
                    {
                        { "reason", reason ?? string.Empty },
                        { "refresh_token", refreshToken }
                    },
                    forceSummary: true);
                _logger.LogError("SimplifiedGradingReviewViewModel.SchedulePostFixViewerRefresh",
                    "Failed to schedule deferred viewer refresh", ex,
                    new Dictionary<string, object>
                    {
                        { "Reason", reason ?? string.Empty },
                        { "RefreshToken", refreshToken }
                    });
                CompleteOnce();
            }
        }

        void DoRefreshInApplicationContext()
        {
            // Skip if the view model was disposed or a newer refresh has been scheduled since this
            // one. For example, if tokens 3 and 4 are both queued, token 3 reads 4 here and skips.
            if (_disposed || refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_skipped",
                    "post_fix_ui",
                    status: "skipped",
                    metadata: new Dictionary<string, object?>
                    {
                        { "reason", _disposed ? "disposed" : "superseded" },
                        { "refresh_token", refreshToken }
                    },
                    forceSummary: true);
                CompleteOnce();
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_start",
                "post_fix_ui",
                status: "started",
                metadata: new Dictionary<string, object?>
                {
                    { "reason", reason ?? string.Empty },
                    { "refresh_token", refreshToken }
                },
                forceSummary: true);
            try
            {
                var redrawCompleted = RunPostFixManagedViewerRedraw(
                    traceSessionId,
                    reason,
                    refreshToken);
                stopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_complete",
                    "post_fix_ui",
                    stopwatch.ElapsedMilliseconds,
                    redrawCompleted ? "completed" : "skipped",
                    metadata: new Dictionary<string, object?>
                    {
                        { "reason", reason ?? string.Empty },
                        { "refresh_token", refreshToken },
                        { "redraw_completed", redrawCompleted }
                    },
                    forceSummary: true);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                stopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_fault",
                    "post_fix_ui",
                    stopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    new Dictionary<string, object?>
                    {
                        { "reason", reason ?? string.Empty },
                        { "refresh_token", refreshToken }
                    },
                    true);
                _logger.LogError("SimplifiedGradingReviewViewModel.SchedulePostFixViewerRefresh",
                    "Deferred viewer refresh failed", ex,
                    new Dictionary<string, object>
                    {
                        { "Reason", reason ?? string.Empty },
                        { "RefreshToken", refreshToken }
                    });
            }
            // Completion runs after both success and a caught fault. The fault is only logged and
            // traced, so callers always get their continuation.
            CompleteOnce();
        }

        var dispatcher = WpfApplication.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // With no WPF dispatcher the refresh runs synchronously on the calling thread. The
            // token check still applies.
            DoRefresh();
            return;
        }

        dispatcher.BeginInvoke(new Action(DoRefresh), DispatcherPriority.ApplicationIdle);
    }

    private bool RunPostFixManagedViewerRedraw(
        string? traceSessionId,
        string? reason,
        int refreshToken)
    {
        try
        {
            // The redraw is not drawn here. The viewer data is rebuilt and the cached view state
            // is reset to not-selected, so the next drawing pulls fresh data. A return of true
            // only means that rebuild succeeded.
            BuildCurrentDocumentViewerData();
            _cachedViewState = DoTexturedCalculator.EvaluationResult.CreateNotSelected();
            _logger.LogInformation("Post-fix viewer refresh enqueued",
                "Viewer will pull fresh data through EvaluateDoTexturedPolicyAsync at next drawing",
                null,
                new Dictionary<string, object>
                {
                    { "Reason", reason ?? string.Empty },
                    { "RefreshToken", refreshToken }
                });
            return true;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "post_fix_data_build_fault",
                "post_fix_ui",
                exception: ex,
                metadata: new Dictionary<string, object?>
                {
                    { "reason", reason ?? string.Empty },
                    { "refresh_token", refreshToken }
                },
                forceSummary: true);
            _logger.LogError("SimplifiedGradingReviewViewModel.RunPostFixManagedViewerRedraw",
                "Post-fix viewer-data/edge build failed", ex,
                new Dictionary<string, object>
                {
                    { "Reason", reason ?? string.Empty },
                    { "RefreshToken", refreshToken }
                });
            return false;
        }
    }

    /// <summary>
    /// Processes a command from the review UI and completes the given completion source.
    /// </summary>
    private async Task ProcessReviewInteractionCommandAsync(
        ReviewInteractionCommand command,
        System.Threading.Tasks.TaskCompletionSource<object?> completionSource)
    {
        try
        {
            // When interaction is blocked the command is dropped but still reported as completed,
            // so awaiting callers do not hang.
            if (IsReviewInteractionBlocked)
            {
                completionSource.TrySetResult(null);
                return;
            }

            await HandleReviewInteractionCommandAsync(command).ConfigureAwait(false);
            completionSource.TrySetResult(null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a cancelled task rather than a fault. Critical exceptions
            // escape without completing the source.
            completionSource.TrySetCanceled();
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            completionSource.TrySetException(ex);
        }
    }
}
