/*
 * Coordinates where the review view and the CAD viewport move after a grading fix. A fix marks
 * activity, tracks the issue in the review list at once, and either drops the camera move or
 * schedules it. A scheduled camera move can wait until no fix has happened for the quiet window
 * and the CAD application has no command or transaction open. Every request takes a new value of
 * _deferredAutofocusToken, and any run whose captured token no longer matches stops early. Each
 * path that is given onComplete passes it on or invokes it once, through
 * InvokeDeferredAutofocusCompletion, whether the focus runs, is skipped, is cancelled or faults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Autofocus
        /// <summary>
        /// Casting the signed tick count to uint maps its negative half into the upper range, so
        /// the value is never negative. For example, a TickCount of -1 becomes 4294967295 rather
        /// than -1.
        /// </summary>
        private static long GetEnvironmentTickCount()
        {
            return (uint)Environment.TickCount;
        }

        /// <summary>
        /// Each call restarts the quiet window that RunDeferredAutofocusAfterQuietWindowAsync waits
        /// out before it moves the CAD view.
        /// </summary>
        private void MarkAutofixActivity()
        {
            _lastAutofixActivityTicks = GetEnvironmentTickCount();
        }

        /// <summary>
        /// Elapsed ms since the last recorded fix-relevant activity, or <see cref="long.MaxValue"/> when none has been recorded this session.
        /// </summary>
        private long GetMsSinceLastAutofixActivity()
        {
            // Zero means no activity has been marked. Returning long.MaxValue makes
            // IsInAutofixChain false and makes a quiet-window check pass at once.
            if (_lastAutofixActivityTicks == 0)
                return long.MaxValue;

            return GetEnvironmentTickCount() - _lastAutofixActivityTicks;
        }

        /// <summary>
        /// True while fixes follow each other faster than AutofixChainQuietMs. If the window were
        /// 400 ms, a fix marked 150 ms ago would still count as part of the chain.
        /// </summary>
        private bool IsInAutofixChain()
        {
            return GetMsSinceLastAutofixActivity() < AutofixChainQuietMs;
        }

        private bool ShouldSuppressPostDismissCadZoom(GradingElementPreparationStatus? issue)
        {
            // The zoom is suppressed only for LineWork3D issues whose LotLineIssueType is
            // "Elevation" in any letter case. A null issue or a null type compares unequal and
            // gives false.
            if (_currentProcessType == ProcessType.LineWork3D)
                return string.Equals(issue?.LotLineIssueType, "Elevation", StringComparison.OrdinalIgnoreCase);

            return false;
        }

        /// <summary>
        /// Runs after each fix. It always starts a list-only focus on the anchor issue, and then
        /// either cancels the CAD zoom or schedules one that waits for the quiet window. It invokes
        /// onComplete itself or hands it on to ScheduleDeferredAutofocus.
        /// </summary>
        private void TriggerAutofixChainAutofocus(
            string? anchorIssueIdForNavigation,
            bool scheduleCadZoom = true,
            bool allowActiveManualEditCommand = false,
            string? traceSessionId = null,
            Action? onComplete = null)
        {
            // Marking activity before any scheduling means the quiet wait queued below has to see
            // at least a full AutofixChainQuietMs pass from this call.
            MarkAutofixActivity();
            // This call now owns the anchor, so a leftover pending anchor must not resume a second
            // focus later.
            _pendingAutofixAutofocusAnchor = null;

            // During a bulk autofix no per-fix focus is done. The callback still runs so the
            // caller's continuation is not left waiting.
            if (_bulkAutofixInProgress)
            {
                onComplete?.Invoke();
                return;
            }

            RecordAutofixUiTraceEvent(traceSessionId ?? _activeAutofixTraceSessionId, "autofocus_chain_start", "post_fix_autofocus", status: "started", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = anchorIssueIdForNavigation ?? string.Empty,
                ["prefer_command_zoom_only"] = true,
                ["schedule_cad_zoom"] = scheduleCadZoom,
                ["allow_active_manual_edit_command"] = allowActiveManualEditCommand
            });

            // Track motion immediately for highlight pickup; camera focus is handled only by
            // the deferred CAD zoom below so manual fixes do not call ZoomTo* again in the
            // same post-dismiss operation.
            QueueBackgroundTask(
                TriggerAutoFocusIfEnabledAsync(null, anchorIssueIdForNavigation, forceUiSelectionOnly: true, traceSessionId: traceSessionId),
                "AutofixChainUiFocus");

            // With the zoom suppressed, any deferred zoom from an earlier fix would still move the
            // camera, so this branch retires it.
            if (!scheduleCadZoom)
            {
                // Bumping the token makes any quiet-wait loop or app-thread run that is already
                // queued see a mismatch and skip.
                Interlocked.Increment(ref _deferredAutofocusToken);
                CancelDeferredAutofocusQuietWaitCancellation();
                ZoomHelpers.InvalidatePendingFocusOperations();
                RecordAutofixUiTraceEvent(traceSessionId ?? _activeAutofixTraceSessionId, "autofocus_zoom_skipped", "post_fix_autofocus", status: "skipped", metadata: new Dictionary<string, object?>
                {
                    ["reason"] = "post_dismiss_cad_zoom_suppressed",
                    ["anchor_issue_id"] = anchorIssueIdForNavigation ?? string.Empty,
                    ["process_type"] = _currentProcessType.ToString()
                });

                onComplete?.Invoke();
                return;
            }

            // The focused issue id is read now, at scheduling time, not when the zoom finally
            // runs. Its token is the newest value of _deferredAutofocusToken, which supersedes the
            // deferred runs queued before it.
            ScheduleDeferredAutofocus(
                anchorIssueIdForNavigation,
                specificIssueId: _currentFocusedIssueId,
                requireQuietChain: true,
                forceViewportWork: false,
                allowActiveManualEditCommand: allowActiveManualEditCommand,
                onComplete: onComplete,
                traceSessionId: traceSessionId);
        }

        /// <summary>
        /// Stops every queued focus and viewer-refresh step and then records one trace event that
        /// says what was pending. Callers that need the in-flight camera operations stopped as well
        /// pass invalidateZoomOperations.
        /// </summary>
        private void CancelPendingAutofocusWork(
            string reason,
            string? traceSessionId = null,
            bool invalidateZoomOperations = false,
            bool preserveAnchor = false)
        {
            // Both tokens are bumped first, so work already running finds itself superseded even
            // if it passed its cancellation check just before this.
            var deferredToken = Interlocked.Increment(ref _deferredAutofocusToken);
            var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);
            var trimExtendDelayToken = _autofocusCoordinator.CancelTrimExtendDelay();
            var hadIdleWork = CancelDeferredAutofocusQuietWaitCancellation();
            var viewerRefreshWorkerToken = _autofocusCoordinator.CancelViewerRefreshWorker();
            // The refresh token taken above is passed along so the aborted dispatcher operation
            // can be matched in the trace.
            AbortPendingViewerRefreshDispatcherOperation(reason, traceSessionId, refreshToken);

            bool hadPendingDelayedFocus;
            // The trim-extend anchor and its trace session are cleared together under their lock.
            // A pending request counts as present when either one is non-blank.
            lock (_pendingTrimExtendAutofocusLock)
            {
                hadPendingDelayedFocus = !string.IsNullOrWhiteSpace(_pendingTrimExtendAutofocusAnchor)
                                         || !string.IsNullOrWhiteSpace(_pendingTrimExtendAutofocusTraceSessionId);
                _pendingTrimExtendAutofocusAnchor = null;
                _pendingTrimExtendAutofocusTraceSessionId = null;
            }

            bool hadPendingDelayedRefresh;
            lock (_pendingTrimExtendViewerRefreshLock)
            {
                hadPendingDelayedRefresh = !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshReason)
                                           || !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshTraceSessionId);
                _pendingTrimExtendViewerRefreshReason = null;
                _pendingTrimExtendViewerRefreshTraceSessionId = null;
            }

            // Captured before clearing so the trace can report what was dropped. A caller that has
            // just set the anchor keeps it (preserveAnchor), so focus can resume from it later.
            var hadPendingAnchor = _pendingAutofixAutofocusAnchor;
            // When the anchor is kept, the trace still reports it under had_pending_anchor even
            // though it was not dropped.
            if (!preserveAnchor)
                _pendingAutofixAutofocusAnchor = null;

            // This step is optional because invalidating zoom operations also stops camera moves
            // that are not part of the deferred queue.
            if (invalidateZoomOperations)
            {
                ZoomHelpers.InvalidatePendingFocusOperations();
            }

            traceSessionId ??= _activeAutofixTraceSessionId;
            RecordAutofixUiTraceEvent(traceSessionId, "autofocus_pending_cancelled", "post_fix_autofocus", status: "cancelled", metadata: new Dictionary<string, object?>
            {
                ["reason"] = reason ?? string.Empty,
                ["had_pending_anchor"] = !string.IsNullOrWhiteSpace(hadPendingAnchor),
                ["pending_anchor_issue_id"] = hadPendingAnchor ?? string.Empty,
                ["had_idle_work"] = hadIdleWork,
                ["had_quiet_wait"] = hadIdleWork,
                ["had_pending_trim_extend_autofocus"] = hadPendingDelayedFocus,
                ["had_pending_trim_extend_viewer_refresh"] = hadPendingDelayedRefresh,
                ["deferred_autofocus_token"] = deferredToken,
                ["trim_extend_delay_token"] = trimExtendDelayToken,
                ["viewer_refresh_token"] = refreshToken,
                ["viewer_refresh_worker_token"] = viewerRefreshWorkerToken,
                ["invalidate_zoom_operations"] = invalidateZoomOperations
            });
        }

        /// <summary>
        /// Runs the completion callback on the owning UI dispatcher where possible. A null callback
        /// is a no-op.
        /// </summary>
        private void InvokeDeferredAutofocusCompletion(
            Action? onComplete,
            string? traceSessionId,
            string source,
            string? anchorIssueId = null,
            string? specificIssueId = null)
        {
            if (onComplete == null)
                return;

            // Both paths run the callback the same way. Critical exceptions propagate. Others are
            // traced and logged so a failing callback cannot fault the dispatcher or the
            // background task that triggered completion.
            void RunCompletion()
            {
                try
                {
                    onComplete();
                }
                catch (Exception ex)
                {
                    // Critical exceptions are rethrown from whichever thread runs the callback,
                    // inline or on the dispatcher.
                    if (ExceptionHelper.IsCriticalException(ex))
                        throw;

                    RecordAutofixUiTraceEvent(traceSessionId ?? _activeAutofixTraceSessionId, "autofocus_completion_fault", "post_fix_autofocus", status: "faulted", exception: ex, metadata: new Dictionary<string, object?>
                    {
                        ["source"] = source ?? string.Empty,
                        ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                        ["specific_issue_id"] = specificIssueId ?? string.Empty
                    });
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.InvokeDeferredAutofocusCompletion",
                        "Deferred autofocus completion callback failed",
                        ex,
                        new Dictionary<string, object>
                        {
                            ["Source"] = source ?? "none",
                            ["AnchorIssueId"] = anchorIssueId ?? "none",
                            ["SpecificIssueId"] = specificIssueId ?? "none"
                        });
                }
            }

            // The dispatcher that owns the view model is preferred. The application dispatcher is
            // used only when none was recorded.
            var dispatcher = _owningUiDispatcher ?? Application.Current?.Dispatcher;
            // The callback is posted only when the caller is on another thread and the dispatcher
            // still accepts work. It runs inline on the caller's thread when already on the
            // dispatcher, when there is no dispatcher, or when shutdown has begun.
            if (dispatcher != null
                && !dispatcher.HasShutdownStarted
                && !dispatcher.HasShutdownFinished
                && !dispatcher.CheckAccess())
            {
                traceSessionId ??= _activeAutofixTraceSessionId;
                RecordAutofixUiTraceEvent(traceSessionId, "autofocus_completion_dispatch_posted", "post_fix_autofocus", status: "posted", metadata: new Dictionary<string, object?>
                {
                    ["source"] = source ?? string.Empty,
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["specific_issue_id"] = specificIssueId ?? string.Empty
                });

                // Background priority lets input and rendering queued on the UI thread run before
                // the callback.
                dispatcher.BeginInvoke(new Action(RunCompletion), DispatcherPriority.Background);
                return;
            }

            RunCompletion();
        }

        /// <summary>
        /// Deferred focus is dropped while review interaction is blocked or a bulk autofix is
        /// running.
        /// </summary>
        private bool ShouldSkipDeferredFocusWork()
        {
            return IsReviewInteractionBlocked || _bulkAutofixInProgress;
        }

        /// <summary>
        /// Polls every AutofixQuietWaitPollMs until the fix chain is quiet and the CAD application
        /// is idle, then hands off to RunDeferredAutofocusOnAppThread. Each early exit invokes
        /// onComplete here, while the success path passes it on.
        /// </summary>
        private async Task RunDeferredAutofocusAfterQuietWindowAsync(
            int token,
            string? capturedAnchor,
            string? capturedSpecific,
            string? capturedTraceSessionId,
            bool capturedForceViewportWork,
            bool capturedAllowActiveManualEditCommand,
            Action? onComplete,
            CancellationToken cancellationToken)
        {
            var quietWaitStopwatch = Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_start", "post_fix_autofocus", status: "waiting", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                ["deferred_autofocus_token"] = token,
                ["quiet_ms_required"] = AutofixChainQuietMs,
                ["poll_ms"] = AutofixQuietWaitPollMs,
                ["ms_since_last_autofix"] = GetMsSinceLastAutofixActivity()
            });

            try
            {
                while (true)
                {
                    // Cancellation is checked at the top of each poll as well as during the delay,
                    // so a token cancelled between polls ends the loop before any CAD query.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The skip is checked again on each pass because a bulk autofix or an
                    // interaction block can start while this loop is waiting.
                    if (ShouldSkipDeferredFocusWork())
                    {
                        RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_skipped", "post_fix_autofocus", quietWaitStopwatch.ElapsedMilliseconds, "disposed", metadata: new Dictionary<string, object?>
                        {
                            ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                            ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                            ["deferred_autofocus_token"] = token
                        });
                        InvokeDeferredAutofocusCompletion(onComplete, capturedTraceSessionId, "autofocus_quiet_wait_skipped", capturedAnchor, capturedSpecific);
                        return;
                    }

                    // A newer schedule or a cancel has bumped the token, so this wait no longer
                    // owns the focus. It ends quietly without zooming.
                    if (token != Volatile.Read(ref _deferredAutofocusToken))
                    {
                        RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_skipped", "post_fix_autofocus", quietWaitStopwatch.ElapsedMilliseconds, "superseded", metadata: new Dictionary<string, object?>
                        {
                            ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                            ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                            ["deferred_autofocus_token"] = token
                        });
                        InvokeDeferredAutofocusCompletion(onComplete, capturedTraceSessionId, "autofocus_quiet_wait_skipped", capturedAnchor, capturedSpecific);
                        return;
                    }

                    // For example, if the window were 400 ms, activity marked at tick 10000 and a
                    // poll at tick 10300 give 300 ms, so the loop sleeps one poll interval and
                    // checks again.
                    var currentMsSinceLastAutofix = GetMsSinceLastAutofixActivity();
                    var chainQuiet = currentMsSinceLastAutofix >= AutofixChainQuietMs;
                    var commandInProgress = string.Empty;
                    var transactionInProgress = false;
                    var cadReady = false;

                    // The CAD state is queried only once the chain is quiet, which avoids an
                    // application-thread round trip on every poll during a burst of fixes.
                    if (chainQuiet)
                    {
                        // Command and transaction state are read on the application thread.
                        // ConfigureAwait(false) keeps the rest of the loop on a pool thread.
                        await ApplicationThreadExecutor.ExecuteAsync(() =>
                        {
                            commandInProgress = Managers.ZWCAD.ZWCADManager.GetCommandInProgress();
                            transactionInProgress = Managers.ZWCAD.ZWCADManager.CheckTransactionInProgress();
                            // The CAD application counts as ready only when its command name is
                            // blank and no transaction is open. An open transaction alone keeps
                            // the loop polling.
                            cadReady = string.IsNullOrWhiteSpace(commandInProgress) && !transactionInProgress;
                        }).ConfigureAwait(false);
                    }

                    // Both conditions come from this same pass. A fix that lands after the check
                    // is caught later by the token check in RunDeferredAutofocusOnAppThread.
                    if (chainQuiet && cadReady)
                    {
                        RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_complete", "post_fix_autofocus", quietWaitStopwatch.ElapsedMilliseconds, "ready", metadata: new Dictionary<string, object?>
                        {
                            ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                            ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                            ["deferred_autofocus_token"] = token,
                            ["quiet_ms_required"] = AutofixChainQuietMs,
                            ["ms_since_last_autofix"] = currentMsSinceLastAutofix,
                            ["command_in_progress"] = commandInProgress,
                            ["transaction_in_progress"] = transactionInProgress,
                            ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                        });
                        break;
                    }

                    // The delay takes the same token, so a cancel ends the wait at once instead of
                    // after a full poll interval.
                    await Task.Delay(AutofixQuietWaitPollMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // This handles cancellation of the quiet-wait source, raised either by the check
                // at the top of the loop or by the delay.
                RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_cancelled", "post_fix_autofocus", quietWaitStopwatch.ElapsedMilliseconds, "cancelled", metadata: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                    ["deferred_autofocus_token"] = token
                });
                InvokeDeferredAutofocusCompletion(onComplete, capturedTraceSessionId, "autofocus_quiet_wait_cancelled", capturedAnchor, capturedSpecific);
                return;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Non-critical faults, such as a failing CAD state query, end the wait with a log
                // entry and still complete. Critical exceptions escape the task.
                RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_quiet_wait_fault", "post_fix_autofocus", quietWaitStopwatch.ElapsedMilliseconds, "faulted", ex, new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                    ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                    ["deferred_autofocus_token"] = token
                });
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.RunDeferredAutofocusAfterQuietWindowAsync",
                    "Deferred autofocus quiet-window wait failed",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["DeferredAutofocusToken"] = token,
                        ["NavigationAnchor"] = capturedAnchor ?? "none",
                        ["SpecificIssueId"] = capturedSpecific ?? "none"
                    });
                InvokeDeferredAutofocusCompletion(onComplete, capturedTraceSessionId, "autofocus_quiet_wait_fault", capturedAnchor, capturedSpecific);
                return;
            }

            // This runs only after a break from the loop, and it passes onComplete so that the
            // app-thread run invokes it exactly once.
            RunDeferredAutofocusOnAppThread(
                token,
                capturedAnchor,
                capturedSpecific,
                capturedTraceSessionId,
                requireQuietChain: true,
                capturedForceViewportWork,
                capturedAllowActiveManualEditCommand,
                onComplete);
        }

        /// <summary>
        /// The one entry point that takes a new deferred-autofocus token. Without requireQuietChain
        /// the focus is routed to the application thread at once. With it, a quiet-window wait is
        /// queued first.
        /// </summary>
        private void ScheduleDeferredAutofocus(
            string? anchorIssueIdForNavigation = null,
            string? specificIssueId = null,
            bool requireQuietChain = false,
            bool forceViewportWork = false,
            bool allowActiveManualEditCommand = false,
            Action? onComplete = null,
            string? traceSessionId = null)
        {
            // When skipped, no token is taken, so earlier scheduled work is not superseded by this
            // request.
            if (ShouldSkipDeferredFocusWork())
            {
                InvokeDeferredAutofocusCompletion(onComplete, traceSessionId, "schedule_deferred_autofocus_skip", anchorIssueIdForNavigation, specificIssueId);
                return;
            }

            var capturedAnchor = anchorIssueIdForNavigation;
            var capturedSpecific = specificIssueId;
            // The trace session is fixed now, so a later change to the active session does not
            // move these events to another trace.
            var capturedTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            var capturedForceViewportWork = forceViewportWork;
            var capturedAllowActiveManualEditCommand = allowActiveManualEditCommand;
            // Incrementing here makes any earlier quiet wait or app-thread run stop at its next
            // token check, so only the latest request zooms.
            var token = Interlocked.Increment(ref _deferredAutofocusToken);
            _logger.LogOperation("SimplifiedGradingReviewViewModel.ScheduleDeferredAutofocus", "Scheduling deferred autofocus", new Dictionary<string, object>
            {
                ["DeferredAutofocusToken"] = token,
                ["NavigationAnchor"] = capturedAnchor ?? "none",
                ["SpecificIssueId"] = capturedSpecific ?? "none",
                ["PreferCommandZoomOnly"] = true,
                ["RequireQuietChain"] = requireQuietChain,
                ["ForceViewportWork"] = capturedForceViewportWork,
                ["AllowActiveManualEditCommand"] = capturedAllowActiveManualEditCommand,
                ["MsSinceLastAutofix"] = GetMsSinceLastAutofixActivity(),
                ["InAutofixChain"] = IsInAutofixChain(),
                ["Disposed"] = _disposed
            });

            // Requests that do not require a quiet chain run on the application thread right away.
            if (!requireQuietChain)
            {
                RunDeferredAutofocusOnAppThread(
                    token,
                    capturedAnchor,
                    capturedSpecific,
                    capturedTraceSessionId,
                    requireQuietChain: false,
                    capturedForceViewportWork,
                    capturedAllowActiveManualEditCommand,
                    onComplete);
                return;
            }

            // The new source's token drives this wait. Cancelling it through
            // CancelDeferredAutofocusQuietWaitCancellation ends the loop.
            var quietWaitCancellationTokenSource = ReplaceDeferredAutofocusQuietWaitCancellationTokenSource();

            // The wait runs as tracked background work, so scheduling returns to the caller
            // without blocking.
            QueueBackgroundTask(
                RunDeferredAutofocusAfterQuietWindowAsync(
                    token,
                    capturedAnchor,
                    capturedSpecific,
                    capturedTraceSessionId,
                    capturedForceViewportWork,
                    capturedAllowActiveManualEditCommand,
                    onComplete,
                    quietWaitCancellationTokenSource.Token),
                "DeferredAutofocusQuietWait");
        }

        /// <summary>
        /// Routes the focus through ApplicationThreadExecutor and reports every outcome to the
        /// trace. The finally block invokes onComplete on each path, including the early skip.
        /// </summary>
        private void RunDeferredAutofocusOnAppThread(
            int token,
            string? capturedAnchor,
            string? capturedSpecific,
            string? capturedTraceSessionId,
            bool requireQuietChain,
            bool capturedForceViewportWork,
            bool capturedAllowActiveManualEditCommand,
            Action? onComplete)
        {
            RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_dispatch_posted", "post_fix_autofocus", status: "routed", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                ["deferred_autofocus_token"] = token,
                ["require_quiet_chain"] = requireQuietChain,
                ["force_viewport_work"] = capturedForceViewportWork,
                ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand,
                ["execution_path"] = "application_thread_executor"
            });

            // The work is queued, so the caller does not wait on the application thread.
            QueueBackgroundTask(ApplicationThreadExecutor.ExecuteAsync(async () =>
            {
                try
                {
                    // Skip and token are checked again on the application thread, because a new
                    // request or a cancel may have arrived while this work was queued.
                    if (ShouldSkipDeferredFocusWork() || token != Volatile.Read(ref _deferredAutofocusToken))
                    {
                        // The status says "disposed" only when _disposed is set. A blocked or bulk
                        // skip with _disposed unset is reported as superseded.
                        RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_skipped", "post_fix_autofocus", status: _disposed ? "disposed" : "superseded", metadata: new Dictionary<string, object?>
                        {
                            ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                            ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                            ["deferred_autofocus_token"] = token,
                            ["require_quiet_chain"] = requireQuietChain,
                            ["force_viewport_work"] = capturedForceViewportWork,
                            ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                        });
                        return;
                    }

                    RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_start", "post_fix_autofocus", status: "started", metadata: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                        ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                        ["deferred_autofocus_token"] = token,
                        ["require_quiet_chain"] = requireQuietChain,
                        ["force_viewport_work"] = capturedForceViewportWork,
                        ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                    });

                    // The quiet-chain path passes true in the fourth position no matter what
                    // capturedForceViewportWork holds. Only the immediate path below forwards the
                    // captured flag.
                    if (requireQuietChain)
                    {
                        await TriggerAutoFocusIfEnabledAsync(
                            capturedSpecific,
                            capturedAnchor,
                            false,
                            true,
                            capturedTraceSessionId);

                        RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_complete", "post_fix_autofocus", status: "completed", metadata: new Dictionary<string, object?>
                        {
                            ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                            ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                            ["deferred_autofocus_token"] = token,
                            ["require_quiet_chain"] = true,
                            ["ui_track_only"] = false,
                            ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                        });
                        return;
                    }

                    // Immediate requests, such as explicit navigation, forward the caller's
                    // viewport flag unchanged.
                    await TriggerAutoFocusIfEnabledAsync(
                        capturedSpecific,
                        capturedAnchor,
                        false,
                        capturedForceViewportWork,
                        capturedTraceSessionId);

                    RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_complete", "post_fix_autofocus", status: "completed", metadata: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                        ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                        ["deferred_autofocus_token"] = token,
                        ["require_quiet_chain"] = false,
                        ["force_viewport_work"] = capturedForceViewportWork,
                        ["allow_active_manual_edit_command"] = capturedAllowActiveManualEditCommand
                    });
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_app_thread_fault", "post_fix_autofocus", status: "faulted", exception: ex, metadata: new Dictionary<string, object?>
                    {
                        ["anchor_issue_id"] = capturedAnchor ?? string.Empty,
                        ["specific_issue_id"] = capturedSpecific ?? string.Empty,
                        ["deferred_autofocus_token"] = token,
                        ["require_quiet_chain"] = requireQuietChain,
                        ["force_viewport_work"] = capturedForceViewportWork
                    });
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.RunDeferredAutofocusOnAppThread",
                        "Deferred autofocus failed",
                        ex,
                        new Dictionary<string, object>
                        {
                            ["DeferredAutofocusToken"] = token,
                            ["NavigationAnchor"] = capturedAnchor ?? "none",
                            ["SpecificIssueId"] = capturedSpecific ?? "none",
                            ["RequireQuietChain"] = requireQuietChain,
                            ["ForceViewportWork"] = capturedForceViewportWork,
                            ["AllowActiveManualEditCommand"] = capturedAllowActiveManualEditCommand
                        });
                }
                finally
                {
                    // This runs after the early return, after success and after a non-critical
                    // fault, so the callback is never skipped or invoked twice here.
                    InvokeDeferredAutofocusCompletion(onComplete, capturedTraceSessionId, "autofocus_app_thread_complete", capturedAnchor, capturedSpecific);
                }
            }), "DeferredAutofocus.ApplicationThread");
        }

        /// <summary>
        /// Focuses an issue chosen by list order: an immediate list highlight, then a CAD zoom that
        /// waits for the quiet chain. It does not mark autofix activity, so the quiet check passes
        /// as soon as the last recorded fix is older than AutofixChainQuietMs.
        /// </summary>
        private void ScheduleUiOrderAutofocus(string specificIssueId, string logReason)
        {
            // An empty id, disabled autofocus, a running bulk autofix or disposal drops the
            // request before anything is queued.
            if (string.IsNullOrEmpty(specificIssueId) || !_autoFocusEnabled || _bulkAutofixInProgress || _disposed)
                return;

            // Immediate accordion browser highlight on the main thread; the deferred
            // ApplicationThreadExecutor zoom wrapper pumps the app thread only when it is safe.
            QueueBackgroundTask(
                TriggerAutoFocusIfEnabledAsync(specificIssueId, null, forceUiSelectionOnly: true),
                "UiOrderAutofocusTrack");

            // Because this supersedes earlier tokens, rapid list selection leaves only the last
            // selected issue to be zoomed.
            ScheduleDeferredAutofocus(null, specificIssueId, requireQuietChain: true);
        }

        /// <summary>
        /// This applies a trim/extend result with no extra delay. The flag is cleared first, and
        /// the normal chain autofocus then restarts the quiet window.
        /// </summary>
        private void ScheduleAutofocusAfterTrimExtend(string anchorIssueId, string? traceSessionId = null)
        {
            _trimExtendAutofixInProgress = false;
            TriggerAutofixChainAutofocus(anchorIssueId, scheduleCadZoom: true);
        }

        private void ScheduleDelayedAutofocusAfterTrimExtend(string anchorIssueId, string? traceSessionId = null)
        {
            // The flag is cleared before the guards, so it is reset even when no focus is queued.
            _trimExtendAutofixInProgress = false;

            // A blank anchor, disabled autofocus, bulk autofix or disposal leaves nothing pending.
            if (!_autoFocusEnabled || _bulkAutofixInProgress || string.IsNullOrWhiteSpace(anchorIssueId) || _disposed)
                return;

            var capturedTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
            // Cancelling the previous trim-extend delay means that, of several back-to-back
            // trim/extend fixes, only the latest keeps a pending delayed focus.
            var token = _autofocusCoordinator.CancelTrimExtendDelay();
            // A later call overwrites the stored anchor and session, and
            // CancelPendingAutofocusWork clears them under the same lock.
            lock (_pendingTrimExtendAutofocusLock)
            {
                _pendingTrimExtendAutofocusAnchor = anchorIssueId;
                _pendingTrimExtendAutofocusTraceSessionId = capturedTraceSessionId;
            }

            RecordAutofixUiTraceEvent(capturedTraceSessionId, "autofocus_delayed_requested", "post_fix_autofocus", status: "queued", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                ["trim_extend_delay_token"] = token
            });
        }

        /// <summary>
        /// Waits TrimExtendAutofocusDelayMs and then starts the normal chain autofocus for the
        /// anchor, unless the delay is cancelled or superseded first. onComplete is invoked here on
        /// each early exit and handed to TriggerAutofixChainAutofocus otherwise.
        /// </summary>
        private async Task RunDelayedTrimExtendAutofocusAsync(
            int token,
            string anchorIssueId,
            string? traceSessionId,
            CancellationToken cancellationToken,
            Action? onComplete)
        {
            var totalStopwatch = Stopwatch.StartNew();
            var intentionalDelayStopwatch = Stopwatch.StartNew();

            try
            {
                // A cancel during this delay ends the run before any focus is triggered.
                await Task.Delay(TrimExtendAutofocusDelayMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                intentionalDelayStopwatch.Stop();
                RecordAutofixUiTraceEvent(traceSessionId, "autofocus_delayed_cancelled", "post_fix_autofocus", totalStopwatch.ElapsedMilliseconds, "cancelled", metadata: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["trim_extend_delay_token"] = token,
                    ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds
                });
                InvokeDeferredAutofocusCompletion(onComplete, traceSessionId, "trim_extend_autofocus_cancelled", anchorIssueId);
                return;
            }

            // The intentional delay is stopped here, so the later trace events report only the
            // time spent waiting.
            intentionalDelayStopwatch.Stop();

            // Conditions are checked in order and the first match names the status. Disposal wins
            // over disabled, and disabled wins over a newer trim-extend token.
            if (_disposed || !_autoFocusEnabled || !_autofocusCoordinator.IsCurrentTrimExtendDelay(token))
            {
                RecordAutofixUiTraceEvent(traceSessionId, "autofocus_delayed_skipped", "post_fix_autofocus", totalStopwatch.ElapsedMilliseconds, _disposed ? "disposed" : (!_autoFocusEnabled ? "disabled" : "superseded"), metadata: new Dictionary<string, object?>
                {
                    ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                    ["publish_release_wait_ms"] = 0L,
                    ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds
                });
                InvokeDeferredAutofocusCompletion(onComplete, traceSessionId, "trim_extend_autofocus_skipped", anchorIssueId);
                return;
            }

            RecordAutofixUiTraceEvent(traceSessionId, "autofocus_delayed_wait_complete", "post_fix_autofocus", totalStopwatch.ElapsedMilliseconds, "ready", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                ["publish_release_wait_ms"] = 0L,
                ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds
            });

            RecordAutofixUiTraceEvent(traceSessionId, "autofocus_delayed_start", "post_fix_autofocus", status: "started", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                ["delay_ms"] = TrimExtendAutofocusDelayMs,
                ["publish_release_wait_ms"] = 0L,
                ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds,
                ["total_wait_before_start_ms"] = totalStopwatch.ElapsedMilliseconds
            });

            // The flag is set only after the call returns normally. If
            // TriggerAutofixChainAutofocus throws, the finally block completes the callback and
            // the exception still propagates, so the completion trace below is not recorded.
            var scheduled = false;
            try
            {
                // From here TriggerAutofixChainAutofocus owns onComplete. It invokes the callback
                // or passes it to the deferred chain, which keeps it from being invoked twice.
                TriggerAutofixChainAutofocus(anchorIssueId, scheduleCadZoom: true, traceSessionId: traceSessionId, onComplete: onComplete);
                scheduled = true;
            }
            finally
            {
                if (!scheduled)
                {
                    InvokeDeferredAutofocusCompletion(onComplete, traceSessionId, "trim_extend_autofocus_schedule_fault", anchorIssueId);
                }
            }

            // "completed" means the chain autofocus was started. The deferred CAD zoom it
            // scheduled may still be waiting on the quiet window.
            RecordAutofixUiTraceEvent(traceSessionId, "autofocus_delayed_complete", "post_fix_autofocus", totalStopwatch.ElapsedMilliseconds, "completed", metadata: new Dictionary<string, object?>
            {
                ["anchor_issue_id"] = anchorIssueId ?? string.Empty,
                ["delay_ms"] = TrimExtendAutofocusDelayMs,
                ["publish_release_wait_ms"] = 0L,
                ["intentional_delay_ms"] = intentionalDelayStopwatch.ElapsedMilliseconds
            });
        }
        #endregion
    }
}
