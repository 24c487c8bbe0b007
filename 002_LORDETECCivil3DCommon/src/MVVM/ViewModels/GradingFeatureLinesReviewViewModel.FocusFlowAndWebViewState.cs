/*
 * Tracks which review issue is focused in the drawing, logs each focus change, and keeps the
 * attached WebView2 page in step with the review state. Focus state lives in _focusedFlagObjectId,
 * _isHighlighted and _currentFocusedIssueId; UnfocusElement and ReleaseTrimExtendFocusTracking
 * clear it. Autofix session fields are read and written only under _autofixSessionLock. Each state
 * change goes out as a sequenced "review_delta" message, while a refresh posts the whole
 * serialized LotLinesType snapshot. Every path to the WebView checks _disposed and
 * IsWebViewDisposed before posting, and a failed post marks the view model disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Dtos;

using Autodesk.AutoCAD.Geometry;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using AcadDBIO = Autodesk.AutoCAD.DatabaseServices;
using System.Threading;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Hosting;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Threading;
using System.Collections.Concurrent;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Simplified ViewModel for grading feature lines review without report generation complexity
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds a flat dictionary of the current focus state, used as log data by LogFocusFlow.
        /// Callers may pass the same values under alias parameter names. For example, a call with
        /// only action: "Next" yields EventType "Next", and a call with no event values yields
        /// "n/a".
        /// </summary>
        private Dictionary<string, object> BuildFocusFlowSnapshot(
            int? dispatchId = null,
            string eventType = null,
            string errorMessage = null,
            string targetIssueId = null,
            string navigationAnchor = null,
            // The names other pieces of this class pass the same fields under.
            string eventName = null,
            string action = null,
            string label = null,
            string stage = null,
            string exceptionMessage = null,
            string error = null,
            string issueId = null,
            string anchorIssueId = null,
            string flagId = null,
            int? tabNumber = null)
        {
            // ??= applies an alias only when the primary value is null, and the first non-null
            // alias in the listed order wins. An empty string is not null, so eventType "" keeps
            // the aliases from applying.
            eventType ??= eventName ?? action ?? label ?? stage;
            errorMessage ??= exceptionMessage ?? error;
            targetIssueId ??= issueId;
            navigationAnchor ??= anchorIssueId;

            List<string> uiOrderHead;
            // The order list is copied while the lock is held, so the logged head stays
            // consistent. Take(8) keeps log entries small, and a null order logs as an empty list.
            lock (_uiIssueOrderLock)
            {
                uiOrderHead = _uiIssueOrder?.Take(8).ToList() ?? new List<string>();
            }

            // These eight keys are always present. The optional keys below are added only when
            // they have a value, so their absence in a log means "not supplied".
            var snapshot = new Dictionary<string, object>
            {
                { "AutoFocusEnabled", _autoFocusEnabled },
                { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" },
                { "IsHighlighted", _isHighlighted },
                { "HasFocusedFlagObjectId", _focusedFlagObjectId != ObjectId.Null },
                { "ActiveIssueCount", _issueStateManager?.GetActiveIssues()?.Count ?? 0 },
                { "UiOrderHead", uiOrderHead },
                { "DispatchId", dispatchId?.ToString() ?? "n/a" },
                { "EventType", eventType ?? "n/a" }
            };

            if (!string.IsNullOrEmpty(targetIssueId))
            {
                snapshot["TargetIssueId"] = targetIssueId;
            }

            if (!string.IsNullOrEmpty(navigationAnchor))
            {
                snapshot["NavigationAnchor"] = navigationAnchor;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                snapshot["ErrorMessage"] = errorMessage;
            }

            if (!string.IsNullOrEmpty(flagId))
            {
                snapshot["FlagId"] = flagId;
            }

            // The check is HasValue rather than non-zero, so tab 0 is still recorded.
            if (tabNumber.HasValue)
            {
                snapshot["TabNumber"] = tabNumber.Value;
            }

            return snapshot;
        }

        private void LogFocusFlow(int flowId, string phase, string message, Dictionary<string, object> data)
        {
            // When the caller passes a dictionary, it is modified in place. Any existing
            // FocusFlowId or Phase keys are overwritten.
            var payload = data ?? new Dictionary<string, object>();
            payload["FocusFlowId"] = flowId;
            payload["Phase"] = phase;
            _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".FocusFlow", message, payload);
        }

        /// <summary>
        /// Sorts active issues by their position in the UI-supplied order. Issues missing from that
        /// order go last and are sorted by IssueId. For example, order [B, A] with active [A, C, B]
        /// gives [B, A, C], and C is logged as missing. The out flag is true whenever a non-empty
        /// order existed, even if no issue matched it.
        /// </summary>
        private List<GradingElementPreparationStatus> ApplyUiIssueOrder(List<GradingElementPreparationStatus> activeIssues, out bool uiOrderApplied)
        {
            uiOrderApplied = false;
            // A null or empty input returns early with uiOrderApplied false. A null input becomes
            // a new empty list.
            if (activeIssues == null || activeIssues.Count == 0)
            {
                return activeIssues ?? new List<GradingElementPreparationStatus>();
            }

            List<string> uiOrder;
            // The order is copied under its lock, so the lookup and the logged count work from one
            // consistent list.
            lock (_uiIssueOrderLock)
            {
                uiOrder = _uiIssueOrder?.ToList();
            }

            if (uiOrder == null || uiOrder.Count == 0)
            {
                return activeIssues;
            }

            // The lookup ignores case. If two ids in the UI order differ only by case,
            // ToDictionary throws ArgumentException.
            var orderLookup = uiOrder
                .Select((issueId, index) => new { issueId, index })
                .ToDictionary(x => x.issueId, x => x.index, StringComparer.OrdinalIgnoreCase);

            // Unknown ids get int.MaxValue, which places them after every known index. The ThenBy
            // tiebreak only takes effect among those unknown issues, because each known index
            // occurs once.
            var reordered = activeIssues
                .OrderBy(issue => orderLookup.TryGetValue(issue.IssueId, out var idx) ? idx : int.MaxValue)
                .ThenBy(issue => issue.IssueId)
                .ToList();

            // At most five ids are collected, so MissingIssueCount in the log is the sample size
            // and never exceeds 5.
            var missingFromUiOrder = reordered
                .Where(issue => !orderLookup.ContainsKey(issue.IssueId))
                .Select(issue => issue.IssueId)
                .Take(5)
                .ToList();

            if (missingFromUiOrder.Any())
            {
                _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".ApplyUiIssueOrder", "Some active issues were not present in the UI-provided order", new Dictionary<string, object>
                {
                    { "MissingIssueCount", missingFromUiOrder.Count },
                    { "MissingIssueIdsSample", missingFromUiOrder },
                    { "ProvidedOrderCount", uiOrder.Count },
                    { "ActiveIssuesCount", activeIssues.Count }
                });
            }

            // The flag reports only that an order was applied, not that every issue was found in
            // it.
            uiOrderApplied = true;
            return reordered;
        }

        /// <summary>
        /// Releases focus tracking and view-frozen state.
        /// </summary>
        private void ReleaseTrimExtendFocusTracking()
        {
            // Pending focus operations are invalidated first, and then the three focus fields are
            // reset. Unlike UnfocusElement, this neither clears the drawing highlight nor logs
            // anything.
            ZoomHelpers.InvalidatePendingFocusOperations();
            _focusedFlagObjectId = ObjectId.Null;
            _isHighlighted = false;
            _currentFocusedIssueId = null;
        }

        /// <summary>
        /// Unfocuses currently focused element without disposing the entire map
        /// </summary>
        private void UnfocusElement(string caller = "unknown", string navigationAnchorPreserved = null)
        {
            // The flow id from BeginFocusFlow ties the Start, Complete and Error entries of one
            // unfocus together in the logs.
            int flowId = BeginFocusFlow(nameof(UnfocusElement));
            try
            {
                // The prior values are captured before anything is cleared, so the logs and the
                // highlight clear below act on what was focused.
                var hadHighlight = _isHighlighted;
                var focusedFlagIdSnapshot = _focusedFlagObjectId;
                var focusedIssueIdSnapshot = _currentFocusedIssueId;
                var hadFlagId = focusedFlagIdSnapshot != ObjectId.Null;
                var hasFocusedObject = hadHighlight || !string.IsNullOrEmpty(focusedIssueIdSnapshot);

                // Pending focus operations are invalidated before the highlight for the captured
                // flag id is cleared synchronously.
                ZoomHelpers.InvalidatePendingFocusOperations();
                // Clear any review highlight explicitly before releasing tracked state (incl. frozen view).
                // If a prior zoom already turned the highlight off, this is a no-op.
                ZoomHelpers.ClearReviewHighlightsSync(focusedFlagIdSnapshot);

                // Each step is written twice: once as a focus-flow entry with the full snapshot,
                // and once as a plain operation entry with the caller-specific fields.
                LogFocusFlow(flowId, "Unfocus.Start", "Starting unfocus cleanup", BuildFocusFlowSnapshot(
                    dispatchId: null,
                    eventType: caller,
                    targetIssueId: focusedIssueIdSnapshot,
                    navigationAnchor: navigationAnchorPreserved));

                _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".UnfocusElement",
                    "Starting unfocus cleanup",
                    new Dictionary<string, object>
                    {
                        { "FocusFlowId", flowId },
                        { "Caller", caller },
                        { "PreviousFocusedIssueId", focusedIssueIdSnapshot ?? "none" },
                        { "NavigationAnchorPreserved", navigationAnchorPreserved ?? "none" },
                        { "HasFocusedObject", hasFocusedObject },
                        { "IsHighlighted", hadHighlight },
                        { "HasFlagId", hadFlagId },
                    });

                // The fields are reset after the Start entry, so the Complete snapshot shows the
                // cleared state, while targetIssueId still names the issue that was focused.
                _focusedFlagObjectId = ObjectId.Null;
                _isHighlighted = false;
                _currentFocusedIssueId = null;

                LogFocusFlow(flowId, "Unfocus.Complete", "Completed unfocus cleanup", BuildFocusFlowSnapshot(
                    dispatchId: null,
                    eventType: caller,
                    targetIssueId: focusedIssueIdSnapshot,
                    navigationAnchor: navigationAnchorPreserved));

                _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".UnfocusElement",
                    "Completed unfocus cleanup",
                    new Dictionary<string, object>
                    {
                        { "FocusFlowId", flowId },
                        { "Caller", caller }
                    });
            }
            catch (System.Exception ex)
            {
                // On failure, the snapshot reads the live _currentFocusedIssueId, whose value
                // depends on how far the try block got before it threw.
                LogFocusFlow(flowId, "Unfocus.Error", "Error during unfocus cleanup", BuildFocusFlowSnapshot(
                    dispatchId: null,
                    eventType: caller,
                    errorMessage: ex.Message,
                    targetIssueId: _currentFocusedIssueId,
                    navigationAnchor: navigationAnchorPreserved));

                _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".UnfocusElement",
                    "Error during unfocus cleanup",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "FocusFlowId", flowId },
                        { "Caller", caller }
                    });

                // Reset state even if cleanup failed
                _focusedFlagObjectId = ObjectId.Null;
                // The flag id and highlight are reset here as well, so a failed cleanup does not
                // leave a stale highlight flagged in this state.
                _isHighlighted = false;
            }
        }

        private bool ShouldDeferDismissRefreshToDispatcherIdle()
        {
            // Only the LineWork3D process type defers dismiss refreshes to dispatcher idle. Every
            // other type returns false.
            return _currentProcessType == ProcessType.LineWork3D;
        }

        /// <summary>
        /// There are three outcomes: disposed skips the refresh, a missing or shutting-down
        /// dispatcher refreshes at once, and otherwise the refresh is scheduled at ApplicationIdle
        /// priority. Each outcome records a trace event under the given trace session.
        /// </summary>
        private void RefreshUIWhenDispatcherIdle(string operation, string source, string traceSessionId = null)
        {
            if (_disposed)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_skipped",
                    "post_fix_ui",
                    phase: "disposed",
                    data: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty },
                        { "source", source ?? string.Empty }
                    });
                return;
            }

            // The dispatcher is looked up on each call rather than cached, because the WebView can
            // be replaced by AttachWizardWebView or OnLoaded.
            var dispatcher = GetWebViewDispatcher();
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_skipped",
                    "post_fix_ui",
                    phase: "no_dispatcher",
                    data: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty },
                        { "source", source ?? string.Empty }
                    });
                // With no usable dispatcher, the refresh runs directly, and the returned task is
                // not awaited.
                RefreshUI(operation, traceSessionId);
                return;
            }

            // execution_path only reports whether the caller is already on the dispatcher thread.
            // The refresh is queued through BeginInvoke in both cases.
            RecordAutofixUiTraceEvent(
                traceSessionId,
                "ui_refresh_idle_scheduled",
                "post_fix_ui",
                phase: "scheduled",
                data: new Dictionary<string, object>
                {
                    { "operation", operation ?? string.Empty },
                    { "source", source ?? string.Empty },
                    { "execution_path", dispatcher.CheckAccess() ? "dispatcher_direct" : "dispatcher_async" }
                });

            // ApplicationIdle runs after the dispatcher's input and render work, so the refresh
            // waits until pending UI work has drained.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // _disposed is checked again because disposal can happen between scheduling and
                // the idle callback running.
                if (_disposed)
                {
                    RecordAutofixUiTraceEvent(
                        traceSessionId,
                        "ui_refresh_idle_skipped",
                        "post_fix_ui",
                        phase: "disposed_before_enqueue",
                        data: new Dictionary<string, object>
                        {
                            { "operation", operation ?? string.Empty },
                            { "source", source ?? string.Empty }
                        });
                    return;
                }

                RecordAutofixUiTraceEvent(
                    traceSessionId,
                    "ui_refresh_idle_enqueued",
                    "post_fix_ui",
                    phase: "queued",
                    data: new Dictionary<string, object>
                    {
                        { "operation", operation ?? string.Empty },
                        { "source", source ?? string.Empty }
                    });
                // PublishStateAsync starts when this line is evaluated, and QueueBackgroundTask
                // receives the running task along with this method's name as its label.
                QueueBackgroundTask(
                    PublishStateAsync("RefreshUIWhenDispatcherIdle", false, true, operation, traceSessionId),
                    nameof(RefreshUIWhenDispatcherIdle));
            }), DispatcherPriority.ApplicationIdle);
        }

        private Dispatcher GetWebViewDispatcher()
        {
            // The fallback order is the UI dispatcher that owns this view model, then the
            // WebView's own dispatcher, then the WPF application dispatcher. The result is null
            // only when all three are missing.
            return _owningUiDispatcher
                   ?? _webView?.Dispatcher
                   ?? System.Windows.Application.Current?.Dispatcher;
        }

        private Task RefreshUiCoreAsync(string operation, string traceSessionId = null)
        {
            // This is a task-returning alias that forwards directly to RefreshUI.
            return RefreshUI(operation, traceSessionId);
        }

        private long NextReviewMessageSequence()
        {
            // Interlocked.Increment gives each caller a distinct, increasing number, even when
            // deltas are published from several threads at once.
            return Interlocked.Increment(ref _reviewMessageSequence);
        }

        private LotLinesType BuildLotLinesSnapshot()
        {
            // _issueStateManager is used without a null check, so callers such as SerializeIssues
            // check it first. Null lists from the manager become empty lists.
            var activeIssues = _issueStateManager.GetActiveIssues()?.ToList() ?? new List<GradingElementPreparationStatus>();
            var resolvedIssues = _issueStateManager.GetResolvedIssues()?.ToList() ?? new List<LotLineSuccessfulOperation>();
            // The autofix fields come from a single locked snapshot, so busy, phase, issue and
            // request ids all belong to the same update.
            var autofixSession = GetAutofixSessionSnapshot();

            return new LotLinesType()
            {
                Issues = activeIssues,
                SuccessfulOperations = resolvedIssues,
                ButtonLabel = _nextButtonLabel,
                Title = _dynamicTitle,
                AutofixBusy = autofixSession.IsBusy,
                AutofixPhase = autofixSession.Phase,
                AutofixIssueId = autofixSession.IssueId,
                AutofixRequestId = autofixSession.RequestId,
                NextIssueId = autofixSession.NextIssueId,
                HostMessageSequence = Volatile.Read(ref _reviewMessageSequence),
                ReportProcessType = _currentProcessType.ToString(),
                ReportCreatedAtUtc = DateTime.UtcNow.ToString("O")
            };
        }

        private bool IsAutofixSessionBusy()
        {
            // The lock makes this read consistent with UpdateAutofixSessionSnapshot, which writes
            // several fields together.
            lock (_autofixSessionLock)
            {
                return _autofixSessionIsBusy;
            }
        }

        private AutofixSessionSnapshot GetAutofixSessionSnapshot()
        {
            lock (_autofixSessionLock)
            {
                return BuildAutofixSessionSnapshotNoLock();
            }
        }

        /// <summary>
        /// Writes all autofix session fields under the lock and returns the resulting snapshot. The
        /// request id is replaced only when one is passed or the phase starts a run. For example,
        /// phase "done" with a null requestId keeps "r1", while phase "running" with a null
        /// requestId clears it to null.
        /// </summary>
        private AutofixSessionSnapshot UpdateAutofixSessionSnapshot(
            bool isBusy,
            string phase,
            string issueId,
            string nextIssueId,
            string requestId)
        {
            lock (_autofixSessionLock)
            {
                if (requestId != null || phase == "running" || phase == "batch_running")
                {
                    _autofixSessionRequestId = requestId;
                }

                _autofixSessionIsBusy = isBusy;
                // A blank phase is derived from isBusy: busy maps to "busy" and not busy maps to
                // "idle".
                _autofixSessionPhase = string.IsNullOrWhiteSpace(phase)
                    ? (isBusy ? "busy" : "idle")
                    : phase;
                _autofixSessionIssueId = issueId;
                _autofixSessionNextIssueId = nextIssueId;
                // The timestamp is set on every update, including updates that change nothing
                // else.
                _autofixSessionUpdatedAtUtc = DateTimeOffset.UtcNow;

                return BuildAutofixSessionSnapshotNoLock();
            }
        }

        /// <summary>
        /// Reads the fields without locking, so the caller must already hold _autofixSessionLock.
        /// </summary>
        private AutofixSessionSnapshot BuildAutofixSessionSnapshotNoLock()
        {
            return new AutofixSessionSnapshot
            {
                IsBusy = _autofixSessionIsBusy,
                Phase = _autofixSessionPhase,
                IssueId = _autofixSessionIssueId,
                RequestId = _autofixSessionRequestId,
                NextIssueId = _autofixSessionNextIssueId,
                UpdatedAtUtc = _autofixSessionUpdatedAtUtc
            };
        }

        /// <summary>
        /// Decides whether an autofix attempt resolved its issue by checking whether the issue is
        /// still in the active list. A match is the same IssueId, ignoring case, when the issue has
        /// one, or the same LineId, FlagId and LotLineIssueType together.
        /// </summary>
        private AutofixSessionResult CaptureAutofixSessionResult(
            GradingElementPreparationStatus issue,
            string traceSessionOutcome,
            Exception traceSessionFault)
        {
            var activeIssues = _issueStateManager.GetActiveIssues()?.ToList() ?? new List<GradingElementPreparationStatus>();
            var issueStillActive = issue != null && activeIssues.Any(i =>
                (!string.IsNullOrWhiteSpace(issue.IssueId) && string.Equals(i.IssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(i.LineId, issue.LineId, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(i.FlagId, issue.FlagId, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(i.LotLineIssueType, issue.LotLineIssueType, StringComparison.OrdinalIgnoreCase)));
            // A null issue counts as not resolved, so the result is "no_change" with reason
            // "issue_still_active", unless a fault was passed.
            var resolved = issue != null && !issueStillActive;
            var faulted = traceSessionFault != null;
            // A fault takes precedence in Status and Reason, but Resolved is computed separately.
            // If the fix threw yet the issue is gone, the result is "faulted" with Resolved true
            // and a NextIssue chosen.
            var status = faulted ? "faulted" : resolved ? "resolved" : "no_change";

            return new AutofixSessionResult
            {
                Status = status,
                Outcome = traceSessionOutcome ?? status,
                Reason = faulted ? traceSessionFault.Message : resolved ? "issue_resolved" : "issue_still_active",
                Resolved = resolved,
                Faulted = faulted,
                NextIssue = resolved ? GetNextFocusableIssue(activeIssues, issue?.IssueId) : null
            };
        }

        /// <summary>
        /// This is an immutable copy of the autofix session fields, handed out so readers never
        /// touch the locked fields directly.
        /// </summary>
        private sealed class AutofixSessionSnapshot
        {
            public bool IsBusy { get; init; }
            public string Phase { get; init; } = "idle";
            public string IssueId { get; init; } = string.Empty;
            public string RequestId { get; init; } = string.Empty;
            public string NextIssueId { get; init; } = string.Empty;
            public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// This is the outcome of a single autofix attempt, as computed by
        /// CaptureAutofixSessionResult.
        /// </summary>
        private sealed class AutofixSessionResult
        {
            public string Status { get; init; } = "no_change";
            public string Outcome { get; init; }
            public string Reason { get; init; }
            public bool Resolved { get; init; }
            public bool Faulted { get; init; }
            public GradingElementPreparationStatus NextIssue { get; init; }
        }

        /// <summary>
        /// Updates the session under the lock, traces the change, and then publishes an
        /// "autofix_state" delta to the page in the background. The trace session falls back to the
        /// active autofix session when none is given.
        /// </summary>
        private void UpdateAutofixSessionState(
            bool isBusy,
            string phase,
            string issueId,
            string nextIssueId,
            string traceSessionId,
            string reason,
            string requestId = null)
        {
            var sessionSnapshot = UpdateAutofixSessionSnapshot(isBusy, phase, issueId, nextIssueId, requestId);

            // The trace phase only says busy or idle, and the detailed phase travels in the data.
            RecordAutofixUiTraceEvent(
                traceSessionId ?? _activeAutofixTraceSessionId,
                "autofix_state_change",
                "autofix",
                phase: isBusy ? "busy" : "idle",
                data: new Dictionary<string, object>
                {
                    { "phase", sessionSnapshot.Phase ?? string.Empty },
                    { "request_id", sessionSnapshot.RequestId ?? string.Empty },
                    { "issue_id", issueId ?? string.Empty },
                    { "next_issue_id", nextIssueId ?? string.Empty },
                    { "reason", reason ?? string.Empty }
                });

            // The busy, phase and requestId values come from the snapshot, so the page sees the
            // derived phase and the retained request id, not the raw arguments.
            QueueBackgroundTask(
                PublishReviewDeltaAsync(
                    "autofix_state",
                    new
                    {
                        busy = sessionSnapshot.IsBusy,
                        requestId = sessionSnapshot.RequestId,
                        phase = sessionSnapshot.Phase,
                        issueId = issueId ?? string.Empty,
                        nextIssueId = nextIssueId ?? string.Empty,
                        reason = reason ?? string.Empty,
                        updatedAtUtc = sessionSnapshot.UpdatedAtUtc
                    },
                    traceSessionId),
                "AutofixStateDelta");
        }

        /// <summary>
        /// Wraps a payload in a "review_delta" envelope. Every call takes a new sequence number,
        /// even if posting later fails.
        /// </summary>
        private Task PublishReviewDeltaAsync(string deltaType, object payload, string traceSessionId = null)
        {
            var message = new
            {
                messageType = "review_delta",
                deltaType = deltaType,
                sequence = NextReviewMessageSequence(),
                generatedAtUtc = DateTimeOffset.UtcNow,
                payload = payload
            };

            return PostWebViewPayloadAsync(message, $"review_delta:{deltaType}", traceSessionId);
        }

        /// <summary>
        /// Sends the full serialized review state to the page. Disposal is checked again after
        /// serialization, because the WebView can go away while the snapshot is built.
        /// TryDeferWebViewPublish may postpone the send, in which case nothing is posted now.
        /// </summary>
        private void PostWebMessageAsJson()
        {
            try
            {
                if (_disposed)
                    return;

                if (TryDeferWebViewPublish(nameof(PostWebMessageAsJson)))
                    return;

                if (_webView?.CoreWebView2 != null && !IsWebViewDisposed(_webView))
                {
                    if (_disposed || IsWebViewDisposed(_webView))
                        return;

                    // Web messages are enabled before every post, not only once at attach time.
                    _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                    var snapshotJson = SerializeIssues();
                    if (!_disposed && !IsWebViewDisposed(_webView))
                    {
                        // A refresh posts the full serialized snapshot, so the page gets complete
                        // state; deltas go out through PostWebViewPayloadAsync with their own
                        // payload.
                        _webView.CoreWebView2.PostWebMessageAsJson(snapshotJson);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed object or a COM failure from the control is treated as terminal.
                // Setting _disposed stops every later publish path.
                _disposed = true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                _disposed = true;
            }
            catch (System.Exception ex)
            {
                // Other errors are only logged, so a later refresh can still try again.
                _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".PostWebMessageAsJson",
                    "Error sending JSON message to WebView", ex);
            }
        }

        /// <summary>
        /// Check if WebView is disposed or being disposed by cleanup services
        /// </summary>
        private bool IsWebViewDisposed(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            // A null WebView counts as disposed. A WebView2ViewModel that is already disposed also
            // counts, even if the control itself still responds.
            if (webView == null) return true;

            // Check if this WebView is being disposed by a cleanup service
            if (webView.DataContext is WebView2ViewModel vm && vm.IsDisposed)
            {
                return true;
            }

            // The control is probed by reading Source and DocumentTitle, and any exception from
            // either read means the control is treated as disposed.
            try
            {
                // Try to access WebView properties to check if it's disposed
                _ = webView.Source;
                _ = webView.CoreWebView2?.DocumentTitle;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return true;
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                return true;
            }
            catch
            {
                return true;
            }
        }

        private string SerializeIssues()
        {
            try
            {
                // Ensure issues are loaded before serializing
                if (_issueStateManager == null)
                {
                    _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".SerializeIssues", 
                        "Issue state manager is null");
                    return string.Empty;
                }

                LotLinesType lotLines = BuildLotLinesSnapshot();
                
                // StringEnumConverter writes enums by name, and NullValueHandling.Include keeps
                // null properties in the output, so the page receives every key.
                var serializerSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    Converters = new System.Collections.Generic.List<JsonConverter> { new StringEnumConverter() },
                    NullValueHandling = NullValueHandling.Include
                };

                string json = JsonConvert.SerializeObject(lotLines, serializerSettings);

                return json ?? string.Empty;
            }
            catch (Exception ex)
            {
                // The error log records _buttonLabel, while the snapshot itself uses
                // _nextButtonLabel for ButtonLabel.
                _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".SerializeIssues", 
                    $"Error serializing issues", ex, new Dictionary<string, object>
                    {
                        { "HasIssueStateManager", _issueStateManager != null },
                        { "ButtonLabel", _buttonLabel ?? "null" },
                    });
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the current report JSON for display
        /// </summary>
        public string GetReportJson()
        {
            // This returns the same JSON that PostWebMessageAsJson sends, or "" on failure.
            return SerializeIssues();
        }

        /// <summary>
        /// Push current state to WebView
        /// </summary>
        public void PushStateToWebView()
        {
            // Both checks run before any thread switch, and they run again inside uiAction because
            // the state can change while waiting on the dispatcher.
            if (_disposed)
                return;

            if (_webView?.CoreWebView2 == null || IsWebViewDisposed(_webView))
                return;
            try
            {
                // Marshal to UI thread if needed
                void uiAction()
                {
                    if (_disposed)
                        return;
                    if (!IsWebViewDisposed(_webView))
                    {
                        PostWebMessageAsJson();
                    }
                }
                // This path uses the application dispatcher rather than GetWebViewDispatcher.
                // Invoke blocks the caller until the post finishes, and with no WPF application
                // the post runs on the calling thread.
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                        uiAction();
                    else
                        System.Windows.Application.Current.Dispatcher.Invoke(uiAction);
                }
                else
                {
                    uiAction();
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".PushStateToWebView",
                    "Error while pushing state to WebView.", ex);
            }
        }

        /// <summary>
        /// Allow external callers (e.g. controllers hosting review UI) to bind a WebView2 control.
        /// </summary>
        internal void AttachWizardWebView(WebView2 webView)
        {
            // Unsubscribe from any prior WebView's window-close events to avoid leaks
            if (_webView?.DataContext is WebView2ViewModel oldVm)
            {
                // The handler is removed from the previous WebView's view model, so closing that
                // old window no longer runs this view model's close cleanup. Attaching the same
                // WebView twice removes the handler and adds it again, leaving a single
                // subscription.
                try
                {
                    oldVm.WindowClosing -= OnWindowCloseRequested;
                    _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".AttachWizardWebView",
                        "Unsubscribed from previous wizard WebView WindowClosing");
                }
                catch (Exception ex)
                {
                    _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".AttachWizardWebView",
                        "Error unsubscribing from previous WindowClosing", ex);
                }
            }

            // The field is replaced even when the new WebView is null or has no WebView2ViewModel.
            // In that case no close handler is attached.
            _webView = webView;

            if (webView?.DataContext is WebView2ViewModel vm)
            {
                try
                {
                    vm.WindowClosing += OnWindowCloseRequested;
                    _logger.LogOperation(nameof(GradingFeatureLinesReviewViewModel) + ".AttachWizardWebView",
                        "Subscribed to wizard WebView WindowClosing for cleanup on close");
                }
                catch (Exception ex)
                {
                    _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".AttachWizardWebView",
                        "Error subscribing to wizard WindowClosing", ex);
                }
            }
        }

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            _webView = webView;

            // AddHostingObjects is hooked only when CoreWebView2 is already initialized at load
            // time.
            if (_webView?.CoreWebView2 != null)
            {
                _webView.CoreWebView2.NavigationCompleted += AddHostingObjects;
            }

            ((WebView2ViewModel)webView.DataContext).WindowClosing += OnWindowCloseRequested;
        }

        /// <summary>
        /// async void is used because this is an event handler. Non-critical exceptions are logged
        /// here, since nothing awaits this method, and critical ones propagate.
        /// </summary>
        private async void OnWindowCloseRequested(object sender, EventArgs e)
        {
            try
            {
                await RunWindowCloseCleanupAsync();
            }
            catch (Exception ex) when (!LORDETEC.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError(nameof(GradingFeatureLinesReviewViewModel) + ".OnWindowCloseRequested",
                    "Window close cleanup failed", ex);
            }
        }
    }
}
