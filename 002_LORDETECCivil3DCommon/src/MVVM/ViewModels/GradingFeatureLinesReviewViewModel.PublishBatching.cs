/*
 * Controls when review state is written to JSON and when the WebView UI is refreshed while autofix
 * work runs. A background drain loop takes queued publish requests from _statePublisher and, for
 * each one, persists JSON and then refreshes the UI, tracing the start, completion or fault of
 * each stage. A nestable batch depth and a separate suppression depth gate UI publishes. While
 * either is active, a publish is recorded as deferred in fields guarded by
 * _webViewPublishGateLock, and it is flushed when the outermost batch ends or suppression drops to
 * zero. Autofocus anchors and trim-extend viewer refreshes are parked in pending fields the same
 * way and flushed after the batch through chained onComplete callbacks, so Begin/End batch and
 * Enter/Exit suppression calls must be paired.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Helpers;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Loops until TryTakeNext yields nothing. The JSON and UI stages each catch non-critical
    /// exceptions on their own, so a JSON failure still lets the UI refresh run. Failures are
    /// logged and traced but not rethrown, so one bad request never stops the remaining ones from
    /// draining.
    /// </summary>
    private async Task DrainPendingStatePublishesAsync()
    {
        while (true)
        {
            if (!_statePublisher.TryTakeNext(out var request))
            {
                return;
            }

            // Null or empty requests are dropped without any trace event, and draining continues
            // with the next one.
            if (request == null || !request.HasWork)
            {
                continue;
            }

            var workerStopwatch = System.Diagnostics.Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(
                request.TraceSessionId,
                "state_publish_worker_start",
                "state_publish",
                state: "started",
                metadata: _statePublisher.BuildTraceMetadata(request));
            // Holds the first failure from either stage, so the worker-level event at the end
            // reports "faulted" even if only one stage failed.
            Exception? workerFault = null;

            if (request.PersistJson)
            {
                var jsonStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RecordAutofixUiTraceEvent(
                    request.TraceSessionId,
                    "state_publish_json_start",
                    "state_publish",
                    state: "started",
                    metadata: _statePublisher.BuildTraceMetadata(request));

                try
                {
                    // JSON is persisted before the UI is refreshed for the same request. Reason
                    // and trace id come straight from the request.
                    await UpdateJsonDataCoreAsync(
                        request.Reason,
                        request.TraceSessionId);
                    jsonStopwatch.Stop();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        "state_publish_json_complete",
                        "state_publish",
                        jsonStopwatch.ElapsedMilliseconds,
                        state: "completed",
                        metadata: _statePublisher.BuildTraceMetadata(request));
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Plain assignment is enough because the JSON stage is the first place a fault
                    // can be recorded.
                    workerFault = ex;
                    jsonStopwatch.Stop();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        "state_publish_json_fault",
                        "state_publish",
                        jsonStopwatch.ElapsedMilliseconds,
                        "faulted",
                        ex,
                        _statePublisher.BuildTraceMetadata(request));
                    _logger.LogError("SimplifiedGradingReviewViewModel.StatePublish", "Background JSON publish failed", ex,
                        new Dictionary<string, object>
                        {
                            { "Reason", request.Reason ?? string.Empty },
                            { "TraceSessionId", request.TraceSessionId ?? string.Empty }
                        });
                }
            }

            // Runs whether or not the JSON stage faulted, because that fault was caught above.
            if (request.RefreshUi)
            {
                // This stopwatch times the UI refresh stage, not JSON persistence.
                var jsonStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RecordAutofixUiTraceEvent(
                    request.TraceSessionId,
                    "state_publish_ui_start",
                    "state_publish",
                    state: "started",
                    metadata: _statePublisher.BuildTraceMetadata(request));

                try
                {
                    await RefreshUiCoreAsync(
                        request.UiOperation,
                        request.TraceSessionId);
                    jsonStopwatch.Stop();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        "state_publish_ui_complete",
                        "state_publish",
                        jsonStopwatch.ElapsedMilliseconds,
                        state: "completed",
                        metadata: _statePublisher.BuildTraceMetadata(request));
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // ??= keeps an earlier JSON fault. If both stages fail, the worker fault event
                    // carries the JSON exception, while each stage's own fault event carries its
                    // own.
                    workerFault ??= ex;
                    jsonStopwatch.Stop();
                    RecordAutofixUiTraceEvent(
                        request.TraceSessionId,
                        "state_publish_ui_fault",
                        "state_publish",
                        jsonStopwatch.ElapsedMilliseconds,
                        "faulted",
                        ex,
                        _statePublisher.BuildTraceMetadata(request));
                    _logger.LogError("SimplifiedGradingReviewViewModel.StatePublish", "Background UI publish failed", ex,
                        new Dictionary<string, object>
                        {
                            { "Operation", request.UiOperation ?? string.Empty },
                            { "TraceSessionId", request.TraceSessionId ?? string.Empty }
                        });
                }
            }

            workerStopwatch.Stop();
            // Exactly one worker-level event is written per request: "faulted" if either stage
            // failed, "completed" otherwise.
            if (workerFault != null)
            {
                RecordAutofixUiTraceEvent(
                    request.TraceSessionId,
                    "state_publish_worker_fault",
                    "state_publish",
                    workerStopwatch.ElapsedMilliseconds,
                    "faulted",
                    workerFault,
                    _statePublisher.BuildTraceMetadata(request));
            }
            else
            {
                RecordAutofixUiTraceEvent(
                    request.TraceSessionId,
                    "state_publish_worker_complete",
                    "state_publish",
                    workerStopwatch.ElapsedMilliseconds,
                    state: "completed",
                    metadata: _statePublisher.BuildTraceMetadata(request));
            }
        }
    }
    /// <summary>
    /// Volatile read so callers outside the lock see the latest depth. Returns true while any Begin
    /// still lacks its matching End.
    /// </summary>
    private bool IsAutofixPublishBatchActive()
    {
        return Volatile.Read(ref _autofixPublishBatchDepth) > 0;
    }

    /// <summary>
    /// Increments the nesting depth under the lock. A non-blank reason or trace id overwrites the
    /// stored one, so the outermost End sees the latest. Example: Begin("A") then Begin("B") gives
    /// depth 2 and stored reason "B". Blank values leave the earlier ones in place.
    /// </summary>
    private void BeginAutofixPublishBatch(string reason, string? traceSessionId = null)
    {
        var batchDepth = 0;
        lock (_autofixPublishBatchLock)
        {
            batchDepth = ++_autofixPublishBatchDepth;
            if (!string.IsNullOrWhiteSpace(reason))
            {
                _autofixPublishBatchReason = reason;
            }

            if (!string.IsNullOrWhiteSpace(traceSessionId))
            {
                _autofixPublishBatchTraceSessionId = traceSessionId;
            }
        }

        // With no trace id given, the event falls back to the active autofix session.
        RecordAutofixUiTraceEvent(
            traceSessionId ?? _activeAutofixTraceSessionId,
            "state_publish_batch_enter",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? string.Empty },
                { "batch_depth", batchDepth }
            },
            state: "batched");
    }

    /// <summary>
    /// Decrements the depth, never below zero. Only the call that brings the depth to zero commits.
    /// A commit takes the request held for the batch, merges any deferred WebView publish into it,
    /// awaits the UI refresh inline and rethrows its faults, then hands JSON persistence to the
    /// background worker.
    /// </summary>
    private async Task EndAutofixPublishBatchAsync(string reason, string? traceSessionId = null)
    {
        int batchDepth;
        string? batchReason;
        string? batchTraceSessionId;
        lock (_autofixPublishBatchLock)
        {
            // An unmatched End at depth 0 yields 0 rather than -1, so it still runs the commit
            // path with whatever is pending.
            batchDepth = _autofixPublishBatchDepth > 0 ? --_autofixPublishBatchDepth : 0;
            // Reason and trace id are captured before being cleared, so the outermost exit can
            // still use them as fallbacks.
            batchReason = _autofixPublishBatchReason;
            batchTraceSessionId = _autofixPublishBatchTraceSessionId;
            if (batchDepth == 0)
            {
                _autofixPublishBatchReason = null;
                _autofixPublishBatchTraceSessionId = null;
            }
        }

        // Precedence is the explicit argument first, then the id captured during the batch, then
        // the active session.
        var effectiveTraceSessionId = traceSessionId ?? batchTraceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_exit",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? batchReason ?? string.Empty },
                { "batch_depth", batchDepth }
            },
            state: batchDepth == 0 ? "commit_pending" : "nested_batch_active");

        // Nested exits stop here. Held work stays pending until the outermost End.
        if (batchDepth != 0)
        {
            return;
        }

        // May return null when nothing was held for the batch. That case is handled below.
        var pendingStatePublish = _statePublisher.TakePendingForBatch();
        var shouldFlushDeferredUi = false;
        string? deferredUiOperation = null;
        string? deferredUiTraceSessionId = null;
        // Reads and clears the deferred WebView state under the same lock TryDeferWebViewPublish
        // writes it under. A concurrent deferral therefore lands either in this flush or in the
        // fields left for the next one, and is never lost halfway.
        lock (_webViewPublishGateLock)
        {
            shouldFlushDeferredUi = _deferredWebViewPublishPending;
            deferredUiOperation = _deferredWebViewPublishOperation;
            deferredUiTraceSessionId = _deferredWebViewPublishTraceSessionId;
            _deferredWebViewPublishPending = false;
            _deferredWebViewPublishOperation = null;
            _deferredWebViewPublishTraceSessionId = null;
        }

        // An empty request lets a deferred UI flush reuse the same refresh path even when nothing
        // was held.
        pendingStatePublish ??= new ReviewStatePublishRequest();
        // The deferred flush only fills fields that are still null, so a held request's own values
        // win. Example: held UiOperation "X" with deferred operation "Y" keeps "X".
        if (shouldFlushDeferredUi)
        {
            pendingStatePublish.RefreshUi = true;
            pendingStatePublish.Reason ??= "AutofixBatchDeferredUiFlush";
            pendingStatePublish.UiOperation ??= deferredUiOperation ?? reason ?? batchReason;
            pendingStatePublish.TraceSessionId ??= deferredUiTraceSessionId ?? effectiveTraceSessionId;
        }

        // The refresh is awaited with ConfigureAwait(false), so the caller's await finishes only
        // after the UI refresh. On failure the exception is traced and rethrown, which skips the
        // JSON scheduling and commit events below.
        if (pendingStatePublish.RefreshUi)
        {
            var autofixUiStopwatch = System.Diagnostics.Stopwatch.StartNew();
            RecordAutofixUiTraceEvent(
                pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                "state_publish_ui_start",
                "state_publish",
                state: "started",
                metadata: _statePublisher.BuildTraceMetadata(pendingStatePublish));

            try
            {
                await RefreshUiCoreAsync(
                    pendingStatePublish.UiOperation ?? reason ?? batchReason,
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId).ConfigureAwait(false);
                autofixUiStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                    "state_publish_ui_complete",
                    "state_publish",
                    autofixUiStopwatch.ElapsedMilliseconds,
                    state: "completed",
                    metadata: _statePublisher.BuildTraceMetadata(pendingStatePublish));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                autofixUiStopwatch.Stop();
                RecordAutofixUiTraceEvent(
                    pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId,
                    "state_publish_ui_fault",
                    "state_publish",
                    autofixUiStopwatch.ElapsedMilliseconds,
                    "faulted",
                    ex,
                    _statePublisher.BuildTraceMetadata(pendingStatePublish));
                throw;
            }
        }
        // JSON is not awaited here. A new request with RefreshUi false is queued, so the
        // background worker writes JSON without repeating the UI refresh just done.
        if (pendingStatePublish.PersistJson)
        {
            ScheduleStatePublishAfterAutofixBurst(new ReviewStatePublishRequest
            {
                PersistJson = true,
                RefreshUi = false,
                Reason = pendingStatePublish.Reason ?? reason ?? batchReason,
                TraceSessionId = pendingStatePublish.TraceSessionId ?? effectiveTraceSessionId
            }, "AutofixBatchBackgroundJson");
        }
        // flushed_deferred_ui is true when either the deferred gate or the held request asked for
        // a UI refresh.
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_commit_complete",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? batchReason ?? string.Empty },
                { "flushed_deferred_ui", shouldFlushDeferredUi || pendingStatePublish.RefreshUi },
                { "persist_json_background", pendingStatePublish.PersistJson }
            },
            state: "completed");
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "state_publish_batch_return_ready",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? batchReason ?? string.Empty }
            },
            state: "ready");
    }
    /// <summary>
    /// Does nothing when autofocus is off, a bulk autofix is running, or the anchor is blank.
    /// Otherwise it stores the anchor, and either leaves it pending while publishes are suppressed
    /// or clears it and triggers autofocus at once.
    /// </summary>
    private void RequestAutofixAutofocusAdvance(string anchorIssueIdForNavigation, string reason, string? traceSessionId = null)
    {
        if (!_autoFocusEnabled || _bulkAutofixInProgress || string.IsNullOrWhiteSpace(anchorIssueIdForNavigation))
        {
            return;
        }

        // Stored before the suppression check so a deferred request survives until the batch
        // flush. A later request overwrites the anchor, so the last one wins.
        _pendingAutofixAutofocusAnchor = anchorIssueIdForNavigation;
        RecordAutofixUiTraceEvent(
            traceSessionId ?? _activeAutofixTraceSessionId,
            "autofocus_advance_requested",
            "post_fix_autofocus",
            metadata: new Dictionary<string, object>
            {
                { "anchor_issue_id", anchorIssueIdForNavigation },
                { "reason", reason ?? string.Empty },
                { "batch_active", IsAutofixPublishBatchActive() },
                { "trim_extend_in_progress", _trimExtendAutofixInProgress },
                { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
            },
            state: IsWebViewPublishSuppressed() ? "deferred" : "requested");

        // Suppressed: the anchor stays in _pendingAutofixAutofocusAnchor for
        // SchedulePendingAutofixAutofocusAfterBatch to pick up.
        if (IsWebViewPublishSuppressed())
        {
            return;
        }

        // Cleared before triggering, so a later batch flush does not navigate to the same anchor a
        // second time.
        _pendingAutofixAutofocusAnchor = null;
        TriggerAutofixChainAutofocus(
            anchorIssueIdForNavigation,
            traceSessionId: traceSessionId);
    }
    /// <summary>
    /// Takes and clears the pending anchor, then schedules deferred autofocus and passes onComplete
    /// through. With autofocus off or no anchor, onComplete runs synchronously so chained
    /// continuations still execute.
    /// </summary>
    private void SchedulePendingAutofixAutofocusAfterBatch(string reason, string? traceSessionId = null, Action? onComplete = null)
    {
        if (!_autoFocusEnabled || string.IsNullOrWhiteSpace(_pendingAutofixAutofocusAnchor))
        {
            onComplete?.Invoke();
            return;
        }

        var anchorIssueId = _pendingAutofixAutofocusAnchor!;
        _pendingAutofixAutofocusAnchor = null;
        RecordAutofixUiTraceEvent(
            traceSessionId ?? _activeAutofixTraceSessionId,
            "autofocus_batch_flush_scheduled",
            "post_fix_autofocus",
            metadata: new Dictionary<string, object>
            {
                { "anchor_issue_id", anchorIssueId },
                { "reason", reason ?? string.Empty }
            },
            state: "scheduled");

        ScheduleDeferredAutofocus(
            anchorIssueId,
            onComplete: onComplete,
            traceSessionId: traceSessionId);
    }
    /// <summary>
    /// Fixes the order: autofix autofocus first, then the trim-extend autofocus in its completion
    /// callback, then the caller's onComplete.
    /// </summary>
    private void FlushPendingPostBatchAutofocus(string reason, string traceSessionId, Action? onComplete)
    {
        SchedulePendingAutofixAutofocusAfterBatch(
            reason,
            traceSessionId,
            () => FlushPendingTrimExtendAutofocusAfterBatch(traceSessionId, onComplete));
    }
    /// <summary>
    /// When autofocus is off or the view model is disposed, clears the pending trim-extend anchor
    /// so it cannot fire later, and still signals onComplete. Otherwise it takes and clears the
    /// anchor under the lock and queues a delayed autofocus run.
    /// </summary>
    private void FlushPendingTrimExtendAutofocusAfterBatch(string? traceSessionId = null, Action? onComplete = null)
    {
        if (!_autoFocusEnabled || _disposed)
        {
            lock (_pendingTrimExtendAutofocusLock)
            {
                _pendingTrimExtendAutofocusAnchor = null;
                _pendingTrimExtendAutofocusTraceSessionId = null;
            }
            onComplete?.Invoke();
            return;
        }

        string? anchorIssueId;
        string? pendingTraceSessionId;
        lock (_pendingTrimExtendAutofocusLock)
        {
            anchorIssueId = _pendingTrimExtendAutofocusAnchor;
            pendingTraceSessionId = _pendingTrimExtendAutofocusTraceSessionId;
            _pendingTrimExtendAutofocusAnchor = null;
            _pendingTrimExtendAutofocusTraceSessionId = null;
        }

        if (string.IsNullOrWhiteSpace(anchorIssueId))
        {
            onComplete?.Invoke();
            return;
        }

        // The trace id stored with the pending anchor takes precedence over the argument and the
        // active session.
        var effectiveTraceSessionId = pendingTraceSessionId ?? traceSessionId ?? _activeAutofixTraceSessionId;
        // The delayed run receives the token, anchor, trace id and cancellation token returned by
        // the coordinator, not the local values.
        var delayRequest =
            _autofocusCoordinator.RequestTrimExtendDelay(anchorIssueId, effectiveTraceSessionId);
        QueueBackgroundTask(
            RunDelayedTrimExtendAutofocusAsync(
                delayRequest.Token,
                delayRequest.AnchorIssueId,
                delayRequest.TraceSessionId,
                delayRequest.CancellationToken,
                onComplete),
            "TrimExtendDelayedAutofocus");
    }
    /// <summary>
    /// Holds a single pending refresh, so a later call overwrites the reason and trace id. A null
    /// reason becomes empty. If the effective trace id is also null or blank,
    /// HasPendingTrimExtendViewerRefresh then reports nothing pending.
    /// </summary>
    private void QueueTrimExtendViewerRefreshAfterBatch(string traceSessionId, string reason)
    {
        if (_disposed)
        {
            return;
        }

        var effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        var normalizedReason = reason ?? string.Empty;
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            _pendingTrimExtendViewerRefreshReason = normalizedReason;
            _pendingTrimExtendViewerRefreshTraceSessionId = effectiveTraceSessionId;
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_queued",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", normalizedReason },
                { "batch_active", IsAutofixPublishBatchActive() },
                { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
            },
            state: "queued");
    }
    /// <summary>
    /// Pending means that either the reason or the trace id is non-blank.
    /// </summary>
    private bool HasPendingTrimExtendViewerRefresh()
    {
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            return !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshReason)
                || !string.IsNullOrWhiteSpace(_pendingTrimExtendViewerRefreshTraceSessionId);
        }
    }
    /// <summary>
    /// Takes and clears the pending refresh under the lock. When disposed, it drops the refresh
    /// instead. onComplete is handed to SchedulePostFixViewerRefresh rather than invoked here once
    /// a refresh is actually scheduled.
    /// </summary>
    private void FlushPendingTrimExtendViewerRefreshAfterBatch(string? traceSessionId = null, Action? onComplete = null)
    {
        if (_disposed)
        {
            lock (_pendingTrimExtendViewerRefreshLock)
            {
                _pendingTrimExtendViewerRefreshReason = null;
                _pendingTrimExtendViewerRefreshTraceSessionId = null;
            }
            onComplete?.Invoke();
            return;
        }

        string? reason;
        string? pendingTraceSessionId;
        lock (_pendingTrimExtendViewerRefreshLock)
        {
            reason = _pendingTrimExtendViewerRefreshReason;
            pendingTraceSessionId = _pendingTrimExtendViewerRefreshTraceSessionId;
            _pendingTrimExtendViewerRefreshReason = null;
            _pendingTrimExtendViewerRefreshTraceSessionId = null;
        }

        // Both values blank means nothing was queued (or another flush already took it), so the
        // method only signals completion.
        if (string.IsNullOrWhiteSpace(reason) && string.IsNullOrWhiteSpace(pendingTraceSessionId))
        {
            onComplete?.Invoke();
            return;
        }

        // The trace id captured when the refresh was queued wins over the argument.
        var effectiveTraceSessionId = pendingTraceSessionId ?? traceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_flush",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? string.Empty },
                { "batch_active", IsAutofixPublishBatchActive() },
                { "suppression_depth", Volatile.Read(ref _webViewPublishSuppressionDepth) }
            },
            state: "scheduled");
        SchedulePostFixViewerRefresh(effectiveTraceSessionId, reason, onComplete);
    }
    /// <summary>
    /// Only checks for a pending refresh here, without taking it. The take happens in the
    /// background worker after a yield. Replacing the coordinator's worker before queueing lets a
    /// newer call supersede an older worker that has not yet flushed.
    /// </summary>
    private void FlushPendingTrimExtendViewerRefreshAfterBatchDeferred(string? traceSessionId = null, Action? onComplete = null)
    {
        var effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        if (!HasPendingTrimExtendViewerRefresh())
        {
            RecordAutofixUiTraceEvent(
                effectiveTraceSessionId,
                "viewer_refresh_batch_flush_skipped",
                "post_fix_ui",
                metadata: new Dictionary<string, object>
                {
                    { "reason", "no_pending_refresh" },
                    { "after_batch_return", true }
                },
                state: "skipped");
            onComplete?.Invoke();
            return;
        }
        // Returns the new worker token and its CancellationTokenSource. The worker later compares
        // its token against the coordinator's current one.
        var workerToken = _autofocusCoordinator.ReplaceViewerRefreshWorker(out var cancellationTokenSource);
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "viewer_refresh_batch_flush_deferred",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "after_batch_return", true }
            },
            state: "scheduled");
        QueueBackgroundTask(
            RunDeferredTrimExtendViewerRefreshAfterBatchAsync(
                workerToken,
                effectiveTraceSessionId,
                cancellationTokenSource.Token,
                onComplete),
            "TrimExtendDeferredViewerRefresh");
    }
    /// <summary>
    /// Yields briefly and then flushes, so the refresh runs after the batch caller has returned.
    /// Cancellation, disposal or a newer worker token end the run without flushing. Each of these
    /// exits invokes onComplete so chained continuations are not stranded.
    /// </summary>
    private async Task RunDeferredTrimExtendViewerRefreshAfterBatchAsync(
        int workerToken,
        string? traceSessionId,
        CancellationToken cancellationToken,
        Action? onComplete)
    {
        RecordAutofixUiTraceEvent(
            traceSessionId,
            "viewer_refresh_batch_worker_start",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "worker_token", workerToken }
            },
            state: "started");

        try
        {
            // The 1 ms cancellable delay with ConfigureAwait(false) moves the flush off the
            // caller's context and gives a replacing call a chance to cancel this worker.
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_cancelled",
                "post_fix_ui",
                metadata: new Dictionary<string, object>
                {
                    { "worker_token", workerToken }
                },
                state: "cancelled");
            onComplete?.Invoke();
            return;
        }
        // Superseded workers exit here, so only the newest deferred flush takes the pending
        // refresh.
        if (_disposed || !_autofocusCoordinator.IsCurrentViewerRefreshWorker(workerToken))
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_cancelled",
                "post_fix_ui",
                metadata: new Dictionary<string, object>
                {
                    { "worker_token", workerToken }
                },
                state: _disposed ? "disposed" : "superseded");
            onComplete?.Invoke();
            return;
        }

        try
        {
            FlushPendingTrimExtendViewerRefreshAfterBatch(traceSessionId, onComplete);
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_complete",
                "post_fix_ui",
                metadata: new Dictionary<string, object>
                {
                    { "worker_token", workerToken }
                },
                state: "completed");
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_batch_worker_fault",
                "post_fix_ui",
                metadata: new Dictionary<string, object>
                {
                    { "worker_token", workerToken }
                },
                state: "faulted",
                exception: ex);
            // Completion is signalled before the fault is rethrown to QueueBackgroundTask.
            onComplete?.Invoke();
            throw;
        }
    }
    /// <summary>
    /// Publishes are suppressed if any of four conditions holds: a positive explicit suppression
    /// depth, an active batch, a running trim-extend autofix, or cleanup in progress.
    /// </summary>
    private bool IsWebViewPublishSuppressed()
    {
        return System.Threading.Volatile.Read(ref _webViewPublishSuppressionDepth) > 0
            || IsAutofixPublishBatchActive()
            || _trimExtendAutofixInProgress
            || _isCleaningUp;
    }

    /// <summary>
    /// Interlocked increment keeps the depth consistent across threads. An owner record is pushed
    /// for tracing. AutofixOwned is true when a trace id is present, a batch is active or
    /// trim-extend is running.
    /// </summary>
    private void EnterWebViewPublishSuppression(string reason, string? traceSessionId = null)
    {
        var depth = System.Threading.Interlocked.Increment(ref _webViewPublishSuppressionDepth);
        var effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        PublishGateOwnerInfo owner;
        lock (_webViewPublishGateLock)
        {
            owner = new PublishGateOwnerInfo
            {
                Reason = reason ?? string.Empty,
                TraceSessionId = effectiveTraceSessionId ?? string.Empty,
                EnteredAtUtc = DateTimeOffset.UtcNow,
                DepthOnEnter = depth,
                AutofixOwned = !string.IsNullOrWhiteSpace(effectiveTraceSessionId)
                    || IsAutofixPublishBatchActive()
                    || _trimExtendAutofixInProgress
            };
            // The owner stack is last-in, first-out, so each exit pops the most recent enter
            // regardless of the reason passed.
            _webViewPublishSuppressionOwners.Push(owner);
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "ui_publish_gate_enter",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? string.Empty },
                { "suppression_depth", depth }
            },
            state: "suppressed");
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "publish_gate_owner_enter",
            "post_fix_ui",
            metadata: BuildPublishGateOwnerMetadata(owner, depth),
            state: "entered");
    }

    /// <summary>
    /// Decrements the depth and pops the latest owner for tracing. A deferred UI-only publish is
    /// flushed only when the depth reaches zero and no batch is active.
    /// </summary>
    private void ExitWebViewPublishSuppression(string reason, string? traceSessionId = null)
    {
        var depth = System.Threading.Interlocked.Decrement(ref _webViewPublishSuppressionDepth);
        // An unmatched exit would go to -1, so the counter is reset to 0. The reset is a separate
        // step from the decrement.
        if (depth < 0)
        {
            System.Threading.Interlocked.Exchange(ref _webViewPublishSuppressionDepth, 0);
            depth = 0;
        }

        var effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        PublishGateOwnerInfo? owner = null;
        lock (_webViewPublishGateLock)
        {
            if (_webViewPublishSuppressionOwners.Count > 0)
            {
                owner = _webViewPublishSuppressionOwners.Pop();
            }
        }

        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "ui_publish_gate_exit",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "reason", reason ?? string.Empty },
                { "suppression_depth", depth }
            },
            state: "released");
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "publish_gate_owner_exit",
            "post_fix_ui",
            metadata: owner == null
                ? BuildPublishGateOwnerMetadata(null, depth)
                : BuildPublishGateOwnerMetadata(owner, depth),
            durationMs: owner == null
                ? null
                : (long)Math.Max(0, (DateTimeOffset.UtcNow - owner.EnteredAtUtc).TotalMilliseconds),
            state: owner == null ? "owner_missing" : "released");

        // An outer suppression is still active, so the deferred publish waits for it.
        if (depth != 0)
        {
            return;
        }
        // Leaves the deferred state in place for EndAutofixPublishBatchAsync, which merges it into
        // the batch commit.
        if (IsAutofixPublishBatchActive())
        {
            return;
        }

        bool shouldFlush;
        string? operation;
        string? publishTraceSessionId;
        lock (_webViewPublishGateLock)
        {
            shouldFlush = _deferredWebViewPublishPending;
            operation = _deferredWebViewPublishOperation;
            publishTraceSessionId = _deferredWebViewPublishTraceSessionId;
            _deferredWebViewPublishPending = false;
            _deferredWebViewPublishOperation = null;
            _deferredWebViewPublishTraceSessionId = null;
        }

        // After disposal the deferred state has already been cleared above, so the publish is
        // dropped.
        if (!shouldFlush || _disposed)
        {
            return;
        }

        // UI-only publish. The operation falls back to this exit's reason, and the trace id falls
        // back to the argument.
        QueueBackgroundTask(
            PublishStateAsync("DeferredWebViewPublishFlush", persistJson: false, refreshUi: true, uiOperation: operation ?? reason, traceSessionId: publishTraceSessionId ?? traceSessionId),
            "DeferredWebViewPublishFlush");
    }

    /// <summary>
    /// Returns false when publishes are not suppressed, and the caller then publishes immediately.
    /// Otherwise it marks a publish as pending. A blank operation or trace id does not overwrite an
    /// earlier non-blank one, so many deferrals collapse into one flush carrying the latest
    /// non-blank values.
    /// </summary>
    private bool TryDeferWebViewPublish(string operation, string? traceSessionId = null)
    {
        if (!IsWebViewPublishSuppressed())
        {
            return false;
        }

        lock (_webViewPublishGateLock)
        {
            _deferredWebViewPublishPending = true;
            if (!string.IsNullOrWhiteSpace(operation))
            {
                _deferredWebViewPublishOperation = operation;
            }

            if (!string.IsNullOrWhiteSpace(traceSessionId))
            {
                _deferredWebViewPublishTraceSessionId = traceSessionId;
            }
        }

        var effectiveTraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId;
        RecordAutofixUiTraceEvent(
            effectiveTraceSessionId,
            "ui_refresh_deferred",
            "post_fix_ui",
            metadata: new Dictionary<string, object>
            {
                { "operation", operation ?? string.Empty },
                { "trim_extend_in_progress", _trimExtendAutofixInProgress },
                { "is_cleaning_up", _isCleaningUp },
                { "suppression_depth", System.Threading.Volatile.Read(ref _webViewPublishSuppressionDepth) }
            },
            state: "deferred");
        return true;
    }

    /// <summary>
    /// A null owner produces empty, zero or false defaults. The enter time uses the "O" round-trip
    /// format.
    /// </summary>
    private Dictionary<string, object> BuildPublishGateOwnerMetadata(PublishGateOwnerInfo? owner, int suppressionDepth)
    {
        return new Dictionary<string, object>
        {
            { "reason", owner?.Reason ?? string.Empty },
            { "trace_session_id", owner?.TraceSessionId ?? string.Empty },
            { "entered_at_utc", owner?.EnteredAtUtc.ToString("O") ?? string.Empty },
            { "depth_on_enter", owner?.DepthOnEnter ?? 0 },
            { "suppression_depth", suppressionDepth },
            { "autofix_owned", owner?.AutofixOwned ?? false }
        };
    }
    /// <summary>
    /// Ignores null or empty requests and enqueues without holding for a batch. When Enqueue
    /// returns true, a new drain loop starts and replaces _statePublishTask. Otherwise
    /// QueueBackgroundTask receives the previously stored task, or a completed task if none was
    /// ever started.
    /// </summary>
    private void ScheduleStatePublishInBackground(ReviewStatePublishRequest? request, string operationName)
    {
        if (request == null || !request.HasWork)
        {
            return;
        }
        if (_statePublisher.Enqueue(request, holdForBatch: false))
        {
            _statePublishTask = DrainPendingStatePublishesAsync();
        }

        QueueBackgroundTask(_statePublishTask ?? Task.CompletedTask, operationName);
    }
}
