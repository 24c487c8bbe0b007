/*
 * Runs deferred flag cleanup on the application thread and coordinates post-fix viewer redraws,
 * plus an edge replacement in the review collection. Flag cleanup first checks that the active
 * document and the flag still match the queued request, then calls CleanupFlagCore and traces each
 * step. Viewer refreshes share the _pendingDrawingRefreshToken counter: each new request
 * increments it, and queued or in-flight work whose captured token no longer matches drops out.
 * SchedulePostFixViewerRefresh aborts the one pending dispatcher operation held in lock-guarded
 * fields, takes over its completion, and queues a new background redraw that settles every chained
 * completion exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Wrappers;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns Skipped when the active document differs from the request's document or the flag
        /// is already gone, Faulted when the presence check throws a non-critical exception, and
        /// otherwise Completed with CleanupFlagCore's result. Critical exceptions, and any
        /// exception from CleanupFlagCore itself, are not caught here and reach the caller.
        /// </summary>
        private DeferredFlagCleanupResult ExecuteDeferredFlagCleanupOnApplicationThread(
            DeferredFlagCleanupRequest request,
            GradingElementPreparationStatus cleanupIssue,
            ObjectEraser.EraseTraceObserver bridgeTraceObserver,
            Dictionary<string, object> bridgeTraceMetadata)
        {
            // This stopwatch spans the document check and the flag presence check, so the fault,
            // skip and complete traces report the whole preflight time.
            var preflightStopwatch = Stopwatch.StartNew();
            bridgeTraceObserver?.Invoke(
                "flag_cleanup_deferred_preflight_start",
                0,
                "started",
                null,
                MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                {
                    ["operation_name"] = "CleanupFlagDeferred"
                }));

            // With no active document this becomes an empty string. The check below also needs a
            // non-blank request name, so a missing document always counts as a mismatch.
            var activeDocumentNameBeforeCleanup = DocumentManager.ActiveDocument?.Name ?? string.Empty;
            var matchesExpectedDocument =
                !string.IsNullOrWhiteSpace(request.DocumentName) &&
                string.Equals(request.DocumentName, activeDocumentNameBeforeCleanup, StringComparison.OrdinalIgnoreCase);
            bridgeTraceObserver?.Invoke(
                "flag_cleanup_deferred_document_check_complete",
                0,
                matchesExpectedDocument ? "matched" : "mismatched",
                null,
                MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                {
                    ["expected_document_name"] = request.DocumentName ?? string.Empty,
                    ["active_document_name"] = activeDocumentNameBeforeCleanup
                }));

            // Cleanup is tied to the drawing it was queued for. If the user switched drawings in
            // the meantime, the flag handle is not resolved against the wrong database.
            if (!matchesExpectedDocument)
                return DeferredFlagCleanupResult.SkippedResult("active_document_changed");

            bool isFlagPresent;
            try
            {
                // Checking presence first means an already-erased flag is reported as
                // "flag_already_gone" and not as a failed "not_removed" cleanup.
                isFlagPresent = IsFlagObjectPresent(request.FlagId);
            }
            catch (Exception preflightFault) when (!ExceptionHelper.IsCriticalException(preflightFault))
            {
                // The stopwatch is stopped before tracing so the fault event carries the preflight
                // duration up to the failure.
                preflightStopwatch.Stop();
                bridgeTraceObserver?.Invoke(
                    "flag_cleanup_deferred_preflight_fault",
                    preflightStopwatch.ElapsedMilliseconds,
                    "faulted",
                    preflightFault,
                    MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                    {
                        ["operation_name"] = "CleanupFlagDeferred"
                    }));
                return DeferredFlagCleanupResult.Faulted(preflightFault);
            }

            preflightStopwatch.Stop();
            if (!isFlagPresent)
            {
                bridgeTraceObserver?.Invoke(
                    "flag_cleanup_deferred_preflight_skipped",
                    preflightStopwatch.ElapsedMilliseconds,
                    "flag_already_gone",
                    null,
                    MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                    {
                        ["operation_name"] = "CleanupFlagDeferred"
                    }));
                return DeferredFlagCleanupResult.SkippedResult("flag_already_gone");
            }

            bridgeTraceObserver?.Invoke(
                "flag_cleanup_deferred_preflight_complete",
                preflightStopwatch.ElapsedMilliseconds,
                "completed",
                null,
                MergeCleanupTraceMetadata(bridgeTraceMetadata, new Dictionary<string, object>
                {
                    ["operation_name"] = "CleanupFlagDeferred"
                }));

            // A separate stopwatch times only CleanupFlagCore, so execution time is not mixed with
            // preflight time.
            var executeStopwatch = Stopwatch.StartNew();
            var success = CleanupFlagCore(
                request.FlagId,
                request.TraceSessionId,
                cleanupIssue);
            executeStopwatch.Stop();
            // This event goes to the request's own trace session with metadata built from the
            // request. It does not use the bridge observer or its merged metadata.
            RecordAutofixTraceEvent(
                request.TraceSessionId,
                "flag_cleanup_execute_cleanupflag_returned",
                "flag_cleanup",
                executeStopwatch.ElapsedMilliseconds,
                success ? "completed" : "not_removed",
                metadata: BuildDeferredCleanupTraceMetadata(request),
                force: true);
            // The status string follows the boolean, so a false result is reported as a completed
            // run with status "not_removed", not as a fault.
            return DeferredFlagCleanupResult.Completed(success, success ? "completed" : "not_removed");
        }

        /// <summary>
        /// The flag id is treated as a handle string. The result is true only when the handle
        /// resolves to an ObjectId that is not Null, is valid and is not erased. A blank id returns
        /// false without any lookup, and the &amp;&amp; chain stops at the first failing test.
        /// </summary>
        private static bool IsFlagObjectPresent(string flagId)
        {
            if (string.IsNullOrWhiteSpace(flagId))
                return false;

            return ObjectHelpers.TryGetObjectIdFromHandle(
                       flagId,
                       out var flagObjectId) &&
                   flagObjectId != ObjectId.Null &&
                   flagObjectId.IsValid &&
                   !flagObjectId.IsErased;
        }

        /// <summary>
        /// A null request still yields every key, with empty strings, false or 0 as values. Extras
        /// are copied last and overwrite base keys on collision: an extra "reason" replaces
        /// request.Reason. queued_at_utc uses the round-trip "O" format.
        /// </summary>
        private Dictionary<string, object> BuildDeferredCleanupTraceMetadata(
            DeferredFlagCleanupRequest request,
            Dictionary<string, object> extras = null)
        {
            var metadata = new Dictionary<string, object>
            {
                ["issue_id"] = request?.IssueId ?? string.Empty,
                ["line_id"] = request?.LineId ?? string.Empty,
                ["flag_id"] = request?.FlagId ?? string.Empty,
                ["issue_type"] = request?.IssueType ?? string.Empty,
                ["reason"] = request?.Reason ?? string.Empty,
                ["source"] = request?.Source ?? string.Empty,
                ["drawing_id"] = request?.DrawingId ?? string.Empty,
                ["persistent_file_id"] = request?.PersistentFileId ?? string.Empty,
                ["document_name"] = request?.DocumentName ?? string.Empty,
                ["viewer_focus_cleanup_first"] = request?.ViewerFocusCleanupFirst ?? false,
                ["queued_at_utc"] = request?.QueuedAtUtc.ToString("O") ?? string.Empty,
                ["queue_depth_on_enqueue"] = request?.QueueDepthOnEnqueue ?? 0
            };

            if (extras != null)
            {
                foreach (var extra in extras)
                    metadata[extra.Key] = extra.Value;
            }

            return metadata;
        }

        /// <summary>
        /// This and the next three members only forward to _autofocusCoordinator. The returned
        /// token source and bool come straight from the coordinator.
        /// </summary>
        private void CancelTrimExtendAutofocusDelayCancellation()
            => _autofocusCoordinator.CancelTrimExtendDelay();

        private CancellationTokenSource ReplaceDeferredAutofocusQuietWaitCancellationTokenSource()
            => _autofocusCoordinator.ReplaceQuietWait();

        private bool CancelDeferredAutofocusQuietWaitCancellation()
            => _autofocusCoordinator.CancelQuietWait();

        private void CancelTrimExtendViewerRefreshWorkerCancellation()
            => _autofocusCoordinator.CancelViewerRefreshWorker();

        /// <summary>
        /// All five pending fields are copied and cleared inside one lock, so only one caller can
        /// take ownership of a given operation, and Register or Complete never sees a half-cleared
        /// set. The abort itself runs outside the lock. The captured completion is returned only
        /// when preserveAbortedCompletion is set and the abort either succeeded or threw. In every
        /// other case the result is null.
        /// </summary>
        private Action AbortPendingViewerRefreshDispatcherOperation(
            string reason,
            string replacementTraceSessionId = null,
            int replacementToken = 0,
            bool preserveAbortedCompletion = false)
        {
            DispatcherOperation operation;
            string traceSessionId;
            string pendingReason;
            int token;
            Action completion;

            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                // Null here means there is nothing to abort and no completion to hand over.
                if (_pendingViewerRefreshDispatcherOperation == null)
                    return null;

                operation = _pendingViewerRefreshDispatcherOperation;
                traceSessionId = _pendingViewerRefreshDispatcherTraceSessionId;
                pendingReason = _pendingViewerRefreshDispatcherReason;
                token = _pendingViewerRefreshDispatcherToken;
                completion = _pendingViewerRefreshDispatcherCompletion;

                _pendingViewerRefreshDispatcherOperation = null;
                _pendingViewerRefreshDispatcherTraceSessionId = null;
                _pendingViewerRefreshDispatcherReason = null;
                _pendingViewerRefreshDispatcherToken = 0;
                _pendingViewerRefreshDispatcherCompletion = null;
            }

            try
            {
                // Only a still-queued operation can be aborted. An operation that is already
                // executing or finished is just forgotten, and this method returns null. For
                // operations queued by SchedulePostFixViewerRefresh, the delegate's own finally
                // calls CompleteOnce, so its completion is not lost.
                if (operation.Status == DispatcherOperationStatus.Pending)
                {
                    var aborted = operation.Abort();
                    RecordAutofixUiTraceEvent(
                        traceSessionId ?? replacementTraceSessionId,
                        "viewer_refresh_dispatch_aborted",
                        "post_fix_ui",
                        status: aborted ? "aborted" : "abort_skipped",
                        metadata: new Dictionary<string, object>
                        {
                            ["reason"] = pendingReason ?? string.Empty,
                            ["refresh_token"] = token,
                            ["abort_reason"] = reason ?? string.Empty,
                            ["replacement_token"] = replacementToken,
                            ["abort_succeeded"] = aborted
                        },
                        force: true);

                    // Hand the aborted operation's captured completion
                    // to the superseding dispatch so the ready gate
                    // still receives exactly one viewer-refresh
                    // completion signal.
                    if (aborted && preserveAbortedCompletion)
                        return completion;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.AbortPendingViewerRefreshDispatcherOperation",
                    "Failed to abort pending viewer refresh dispatcher operation",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["RefreshToken"] = token,
                        ["AbortReason"] = reason ?? string.Empty
                    });

                // Abort threw, so hand over the captured completion
                // so the gate can still settle.
                if (preserveAbortedCompletion)
                    return completion;
            }

            // Without preserveAbortedCompletion, a successfully aborted operation's completion is
            // dropped here and never invoked by this method, because the aborted delegate itself
            // will not run.
            return null;
        }

        /// <summary>
        /// This overwrites whatever is pending without aborting it. SchedulePostFixViewerRefresh
        /// calls the abort first, so the earlier operation has already been cleared or taken over
        /// by then.
        /// </summary>
        private void RegisterPendingViewerRefreshDispatcherOperation(
            DispatcherOperation operation,
            string traceSessionId,
            string reason,
            int token,
            Action completion)
        {
            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                _pendingViewerRefreshDispatcherOperation = operation;
                _pendingViewerRefreshDispatcherTraceSessionId = traceSessionId;
                _pendingViewerRefreshDispatcherReason = reason;
                _pendingViewerRefreshDispatcherToken = token;
                _pendingViewerRefreshDispatcherCompletion = completion;
            }
        }

        /// <summary>
        /// Fields are cleared only while they still describe this token, so a finished older
        /// delegate does not wipe a newer registration. Example: refresh 5 is registered, then
        /// refresh 6 replaces it; if delegate 5 finishes now, it sees token 6 and leaves the fields
        /// alone.
        /// </summary>
        private void CompletePendingViewerRefreshDispatcherOperation(int token)
        {
            lock (_pendingViewerRefreshDispatcherOperationLock)
            {
                if (_pendingViewerRefreshDispatcherToken != token)
                    return;

                _pendingViewerRefreshDispatcherOperation = null;
                _pendingViewerRefreshDispatcherTraceSessionId = null;
                _pendingViewerRefreshDispatcherReason = null;
                _pendingViewerRefreshDispatcherToken = 0;
                _pendingViewerRefreshDispatcherCompletion = null;
            }
        }

        /// <summary>
        /// Returns a completed task without refreshing during a bulk autofix. Incrementing the
        /// shared token also supersedes any queued post-fix managed redraw, whose token check will
        /// then fail. All non-critical faults are logged inside the delegate, so only critical
        /// exceptions can fault the returned task.
        /// </summary>
        private Task ForceDrawingRefreshAsync()
        {
            if (_bulkAutofixInProgress)
                return Task.CompletedTask;

            var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);

            // UpdateScreen() must run on AutoCAD's application thread,
            // never directly on the WPF dispatcher thread.
            return ApplicationThreadExecutor.ExecuteAsync(() =>
            {
                try
                {
                    // A later refresh request made while this one waited for the application
                    // thread makes this one obsolete, so only the newest request repaints.
                    if (refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
                        return;

                    var document = DocumentManager.ActiveDocument;
                    if (document == null)
                        return;

                    using (document.LockDocument(DocumentLockMode.Read))
                    {
                        // The token is checked again after the read lock is acquired, because
                        // waiting for the lock can take long enough for a newer request to arrive.
                        if (refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
                            return;

                        CadApplication.UpdateScreen();
                    }

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.ForceDrawingRefresh", "Successfully forced AutoCAD drawing refresh");
                }
                catch (AccessViolationException avEx)
                {
                    // Access violations during the refresh are only logged as a warning and skip
                    // the repaint, unlike the other faults, which are logged as errors.
                    _logger.LogWarning("SimplifiedGradingReviewViewModel.ForceDrawingRefresh", "Viewport refresh skipped due to access violation", new Dictionary<string, object> { ["Message"] = avEx.Message });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception acEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh", "Error forcing drawing refresh", acEx, null);
                }
                catch (InvalidOperationException invEx)
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh", "Error forcing drawing refresh", invEx, null);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ForceDrawingRefresh", "Error forcing drawing refresh", ex, null);
                }
            });
        }

        /// <summary>
        /// Returns true only when it actually flushed graphics and updated the screen. Every skip
        /// and every caught fault returns false, after a forced trace event. The checks run in
        /// order: disposed, bulk autofix or stale token; no usable active document; active document
        /// name not equal to _documentTraceKey (compared ignoring case, and a blank key always
        /// fails); then a running command. For the first check the trace reason is "disposed" only
        /// when disposed, and "superseded" for both other causes.
        /// </summary>
        private bool RunPostFixManagedViewerRedraw(string traceSessionId, string reason, int refreshToken)
        {
            if (_disposed || _bulkAutofixInProgress || refreshToken != Volatile.Read(ref _pendingDrawingRefreshToken))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_managed_redraw_skipped",
                    "post_fix_ui",
                    status: "skipped",
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = _disposed ? "disposed" : "superseded",
                        ["refresh_token"] = refreshToken
                    },
                    force: true);
                return false;
            }

            try
            {
                // The document is re-read at run time because this runs from a queued dispatcher
                // callback, well after the refresh was scheduled.
                var document = DocumentManager.ActiveDocument;
                if (document == null || document.IsDisposed)
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "viewer_managed_redraw_skipped",
                        "post_fix_ui",
                        status: "skipped",
                        metadata: new Dictionary<string, object>
                        {
                            ["reason"] = reason ?? string.Empty,
                            ["refresh_token"] = refreshToken,
                            ["skip_reason"] = "no_active_document"
                        },
                        force: true);
                    return false;
                }

                var activeDocumentName = document.Name ?? string.Empty;
                // A redraw requested for one drawing is not applied after the user has switched to
                // another. Example: if _documentTraceKey is "A.dwg" and the active document is
                // "B.dwg", the method skips with "active_document_changed".
                if (string.IsNullOrWhiteSpace(_documentTraceKey) ||
                    !string.Equals(_documentTraceKey, activeDocumentName, StringComparison.OrdinalIgnoreCase))
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "viewer_managed_redraw_skipped",
                        "post_fix_ui",
                        status: "skipped",
                        metadata: new Dictionary<string, object>
                        {
                            ["reason"] = reason ?? string.Empty,
                            ["refresh_token"] = refreshToken,
                            ["skip_reason"] = "active_document_changed",
                            ["expected_document_name"] = _documentTraceKey ?? string.Empty,
                            ["active_document_name"] = activeDocumentName
                        },
                        force: true);
                    return false;
                }

                var commandInProgress = document.CommandInProgress;
                if (!string.IsNullOrWhiteSpace(commandInProgress))
                {
                    // While a CAD command is active, only manual edge
                    // refreshes during a manual edit command may redraw.
                    var allowManualEdgeCommandRedraw =
                        IsManualEdgeViewerRefreshReason(reason) &&
                        IsManualCadEditCommand(commandInProgress);
                    // Any other command, or a non-manual-edge reason during a manual edit command,
                    // skips the redraw with "command_in_progress".
                    if (!allowManualEdgeCommandRedraw)
                    {
                        RecordAutofixUiTraceEvent(
                            traceSessionId,
                            "viewer_managed_redraw_skipped",
                            "post_fix_ui",
                            status: "skipped",
                            metadata: new Dictionary<string, object>
                            {
                                ["reason"] = reason ?? string.Empty,
                                ["refresh_token"] = refreshToken,
                                ["skip_reason"] = "command_in_progress",
                                ["command_in_progress"] = commandInProgress
                            },
                            force: true);
                        return false;
                    }
                }

                // Both calls run, in this order, and the completion trace records the pair as the
                // refresh API used.
                DocumentManager.FlushGraphics();
                CadApplication.UpdateScreen();

                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_managed_redraw_complete",
                    "post_fix_ui",
                    status: "completed",
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty,
                        ["refresh_token"] = refreshToken,
                        ["graphics_flush"] = true,
                        ["screen_update"] = true,
                        ["refresh_api"] = "FlushGraphics+UpdateScreen",
                        ["command_in_progress"] = commandInProgress ?? string.Empty,
                        ["allowed_during_manual_edit_command"] = !string.IsNullOrWhiteSpace(commandInProgress)
                    },
                    force: true);
                return true;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_managed_redraw_fault",
                    "post_fix_ui",
                    status: "faulted",
                    ex: ex,
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty,
                        ["refresh_token"] = refreshToken
                    },
                    force: true);

                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.RunPostFixManagedViewerRedraw",
                    "Failed to run post-fix managed viewer redraw",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["Reason"] = reason ?? string.Empty,
                        ["RefreshToken"] = refreshToken
                    });
                return false;
            }
        }

        /// <summary>
        /// Returns at once; the redraw itself runs later on a UI dispatcher. onComplete runs
        /// exactly once: after the queued redraw, synchronously when no dispatcher is usable, after
        /// a setup fault, or later through a newer schedule that takes this one over. Example:
        /// refresh A is queued with CompleteOnceA registered. Refresh B then aborts A, receives
        /// CompleteOnceA, and B's CompleteOnce runs CompleteOnceA (A's onComplete) before B's
        /// onComplete. A third refresh would chain B the same way.
        /// </summary>
        private void SchedulePostFixViewerRefresh(string traceSessionId, string reason, Action onComplete = null)
        {
            // Take over any in-flight managed viewer redraw that was
            // queued earlier instead of letting it run as a duplicate.
            var refreshToken = Interlocked.Increment(ref _pendingDrawingRefreshToken);
            // The aborted operation's completion is returned instead of being dropped, so a caller
            // waiting on the earlier refresh is still signalled once, when this refresh completes.
            var supersededCompletion = AbortPendingViewerRefreshDispatcherOperation(
                "superseded",
                traceSessionId,
                replacementToken: refreshToken,
                preserveAbortedCompletion: true);

            // This trace is written only when a completion was actually taken over. A pending
            // operation that was already running, or nothing pending at all, produces no
            // superseded event.
            if (supersededCompletion != null)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_superseded",
                    "post_fix_ui",
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty,
                        ["refresh_token"] = refreshToken,
                        ["superseded_completion_donated"] = true
                    },
                    force: true);
            }

            // Guarantee that the completion runs exactly once, whichever
            // path settles the refresh first.
            var completionInvoked = 0;
            // Every exit path (dispatched delegate, no dispatcher, setup fault, or a later abort
            // that hands this delegate on) calls CompleteOnce, and the exchange makes only the
            // first caller run the completions: the superseded dispatch's first, then onComplete,
            // which still runs when the first throws.
            void CompleteOnce()
            {
                // The exchange flips the flag from 0 to 1 atomically, so if the queued delegate
                // and some other path race, only one of them runs the completions.
                if (Interlocked.Exchange(ref completionInvoked, 1) != 0)
                    return;

                try
                {
                    supersededCompletion?.Invoke();
                }
                finally
                {
                    onComplete?.Invoke();
                }
            }

            RecordAutofixUiTraceEvent(
                traceSessionId,
                "viewer_refresh_scheduled",
                "post_fix_ui",
                status: "scheduled",
                metadata: new Dictionary<string, object>
                {
                    ["reason"] = reason ?? string.Empty,
                    ["refresh_token"] = refreshToken
                },
                force: true);

            try
            {
                // The dispatcher captured for this view model is preferred, with the current WPF
                // application's dispatcher as a fallback. A dispatcher that is shutting down or
                // shut down is treated as missing.
                var uiDispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
                if (uiDispatcher != null &&
                    !uiDispatcher.HasShutdownStarted &&
                    !uiDispatcher.HasShutdownFinished)
                {
                    // execution_path only records whether the caller was already on that
                    // dispatcher. In both cases the redraw is queued with BeginInvoke, never run
                    // inline.
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "viewer_refresh_dispatch_queued",
                        "post_fix_ui",
                        status: "queued",
                        metadata: new Dictionary<string, object>
                        {
                            ["reason"] = reason ?? string.Empty,
                            ["refresh_token"] = refreshToken,
                            ["execution_path"] = uiDispatcher.CheckAccess()
                                ? "captured_dispatcher_deferred"
                                : "captured_dispatcher"
                        },
                        force: true);

                    // Runs after the current WPF/CAD stack has unwound.
                    var operation = uiDispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try
                            {
                                // A skipped or internally faulted redraw returns false and writes
                                // no dispatch-complete event, but the finally block below still
                                // settles the completion.
                                if (!RunPostFixManagedViewerRedraw(traceSessionId, reason, refreshToken))
                                    return;

                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "viewer_refresh_dispatch_complete",
                                    "post_fix_ui",
                                    status: "completed",
                                    metadata: new Dictionary<string, object>
                                    {
                                        ["reason"] = reason ?? string.Empty,
                                        ["refresh_token"] = refreshToken
                                    },
                                    force: true);
                            }
                            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                            {
                                RecordAutofixUiTraceEvent(
                                    traceSessionId,
                                    "viewer_refresh_dispatch_fault",
                                    "post_fix_ui",
                                    status: "faulted",
                                    ex: ex,
                                    metadata: new Dictionary<string, object>
                                    {
                                        ["reason"] = reason ?? string.Empty,
                                        ["refresh_token"] = refreshToken
                                    },
                                    force: true);

                                _logger.LogError(
                                    "SimplifiedGradingReviewViewModel.SchedulePostFixViewerRefresh",
                                    "Failed to complete deterministic post-fix viewer refresh",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        ["Reason"] = reason ?? string.Empty,
                                        ["RefreshToken"] = refreshToken
                                    });
                            }
                            finally
                            {
                                // Always settle the refresh phase so the
                                // viewer-ready gate is not left waiting.
                                CompleteOnce();
                                // Runs after the completion so the pending fields are cleared only
                                // for this token. A newer registration is left in place.
                                CompletePendingViewerRefreshDispatcherOperation(refreshToken);
                            }
                        }),
                        DispatcherPriority.Background);
                    // Registration happens after BeginInvoke and stores CompleteOnce as the
                    // completion. A later schedule that aborts this operation therefore inherits
                    // CompleteOnce and runs it in its own settle step.
                    RegisterPendingViewerRefreshDispatcherOperation(
                        operation,
                        traceSessionId,
                        reason,
                        refreshToken,
                        CompleteOnce);
                    // The completion is not run here. It runs from the queued delegate or from
                    // whichever schedule supersedes it.
                    return;
                }

                // With no usable UI dispatcher, nothing is queued or registered, and the
                // completion runs synchronously on the calling thread.
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_skipped",
                    "post_fix_ui",
                    status: "skipped",
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty,
                        ["refresh_token"] = refreshToken,
                        ["skip_reason"] = "no_ui_dispatcher"
                    },
                    force: true);
                CompleteOnce();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "viewer_refresh_fault",
                    "post_fix_ui",
                    status: "faulted",
                    ex: ex,
                    metadata: new Dictionary<string, object>
                    {
                        ["reason"] = reason ?? string.Empty,
                        ["refresh_token"] = refreshToken
                    },
                    force: true);

                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.SchedulePostFixViewerRefresh",
                    "Failed to queue deterministic viewer refresh",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["Reason"] = reason ?? string.Empty,
                        ["RefreshToken"] = refreshToken
                    });
                // Dispatch setup itself faulted; settle the refresh
                // phase here too so the completion signal still fires.
                CompleteOnce();
            }
        }

        /// <summary>
        /// Updates edge in collection by handle ID.
        ///
        /// refreshGeometry: when true (default), the edge is re-fetched from the AutoCAD database
        /// before being stored back into the collection. This is correct for state-change updates
        /// (flagging/unflagging) where the DB entity may carry new issue data.
        /// Pass false from undo/redo paths (e.g. FlagManager issue resolution, DetectionService.UnveilEdge)
        /// where the collection already holds the authoritative geometry — refreshing from AutoCAD
        /// would return stale DB state (pre-change loopOffset values) that overwrites the correct
        /// undone state and causes endpoint-marker drift and wrong flag-state visuals.
        /// </summary>
        private void UpdateEdgeInCollection(EdgeWrapperBase edge, bool refreshGeometry = true)
        {
            // The match uses HandleId with an ordinal, case-sensitive comparison and stops at the
            // first match. When no item matches, nothing happens: no geometry refresh, no
            // replacement and no log entry. On a match, the passed edge instance replaces the
            // stored item, even if the stored item is a different object with the same handle.
            var indexFound = _gradingLotLines.FindIndex(e => e is EdgeWrapperBase edgeItem &&
                string.Equals(edgeItem.HandleId, edge.HandleId, StringComparison.Ordinal));
            if (indexFound >= 0)
            {
                // Re-fetch complete edge with updated loop properties from AutoCAD database.
                // Skipped for undo/redo state reversions — see doc comment above.
                if (refreshGeometry)
                    RefreshEdgeGeometry(edge);

                // The stored item is the same edge object that RefreshEdgeGeometry was just called
                // on, so any refreshed values are what the collection now holds.
                _gradingLotLines[indexFound] = edge;
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateEdgeInCollection",
                    refreshGeometry
                        ? "Updated edge in collection with refreshed geometry from AutoCAD"
                        : "Updated edge in collection without geometry refresh (undo-safe path)",
                    new Dictionary<string, object> { ["EdgeId"] = edge.ObjectId.Handle.ToString(), ["CollectionIndex"] = indexFound, ["RefreshGeometry"] = refreshGeometry });
            }
        }
    }
}
