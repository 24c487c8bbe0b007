/*
 * Debounces review-state publishing after bursts of Autofix work, records Autofix trace events,
 * and runs flag cleanup in CAD. Trace events go to the persistent session for an issue when an id
 * is known, and to a document-scoped trace otherwise. _activeAutofixTraceSessionId links the
 * pieces: BeginAutofixTraceSession sets it, Complete and Fault clear it only for their own id, and
 * the UI trace and CleanupFlag paths fall back to it. CleanupFlag builds a trace observer and then
 * waits on _flagCleanupSemaphore. It then enqueues the work through CadCommandGate, which clears
 * the document's SessionInitialized user data while CleanupFlagCore runs. Each stage reports its
 * timing to the observer.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using static LORDETEC.Civil3D.Common.Resolvers.ObjectEraser;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Dtos;
using LORDETEC.Civil3D.Common.Utils;
using Exception = System.Exception;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ImpliedFeatureLines = System.Collections.Generic.Dictionary<Autodesk.AutoCAD.DatabaseServices.DBObject, System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.DBObject>>;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.MVVM.ViewModels;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Sentry;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using System;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Dtos;
namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Each call adds one request to the held batch and restarts a 1500 ms quiet timer. The
        /// batch is published only when a call is followed by 1500 ms with no further call. For
        /// example, with calls at 0, 500 and 1000 ms, the first two delays are cancelled. Only the
        /// timer started at 1000 ms fires, at 2500 ms, and it takes whatever the publisher holds
        /// for batch at that moment.
        /// </summary>
        private void ScheduleStatePublishAfterAutofixBurst(
            ReviewStatePublishRequest request,
            string operationName)
        {
            _statePublisher.Enqueue(request, holdForBatch: true);

            CancellationTokenSource debounceCts;
            // Cancel, dispose and replace run under one lock, which
            // StopPendingStatePublishDebounce also takes. Without it, two overlapping bursts could
            // each leave a live token, and both timers would fire.
            lock (_statePublishDebounceLock)
            {
                _statePublishDebounceCancellation?.Cancel();
                _statePublishDebounceCancellation?.Dispose();
                debounceCts = new CancellationTokenSource();
                _statePublishDebounceCancellation = debounceCts;
            }

            // The token is captured before Task.Run, so the delay watches this burst's source even
            // after a later call replaces the field.
            CancellationToken cancellationToken = debounceCts.Token;
            var debounceTask = Task.Run(async () =>
            {
                try
                {
                    // Cancelling during the delay throws TaskCanceledException, which derives from
                    // OperationCanceledException. The catch below handles it, so a superseded
                    // burst never reaches the publish call.
                    await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
                    ScheduleStatePublishInBackground(_statePublisher.TakePendingForBatch(), operationName);
                }
                catch (OperationCanceledException)
                {
                    // Superseded by a later burst or stopped.
                }
            });

            // The debounce task is passed to QueueBackgroundTask under the operation name with
            // "Debounce" appended.
            QueueBackgroundTask(debounceTask, operationName + "Debounce");
        }

        /// <summary>
        /// This cancels the pending timer, so the debounce never publishes the held batch. Setting
        /// the field to null lets the next burst's null-conditional Cancel and Dispose skip
        /// cleanly.
        /// </summary>
        private void StopPendingStatePublishDebounce()
        {
            lock (_statePublishDebounceLock)
            {
                _statePublishDebounceCancellation?.Cancel();
                _statePublishDebounceCancellation?.Dispose();
                _statePublishDebounceCancellation = null;
            }
        }

        /// <summary>
        /// Records a forced-flush "publish_gate_owner_leak" event in two cases. The first is when
        /// the WebView publish suppression depth is still above zero after an Autofix step. The
        /// second is when an Autofix-owned gate owner belongs to this session, or has no session id
        /// at all. It only records the event and does not release the gate.
        /// </summary>
        private void ValidateAutofixPublishGateBoundary(
            string? traceSessionId,
            string reason)
        {
            // With no session id there is nothing to attribute a leak to, so nothing is checked.
            if (string.IsNullOrWhiteSpace(traceSessionId))
            {
                return;
            }

            // The owners are copied to an array under the gate lock, so the enumeration below is
            // not disturbed by concurrent changes. The depth is read on its own with
            // Volatile.Read.
            int suppressionDepth = Volatile.Read(ref _webViewPublishSuppressionDepth);
            PublishGateOwnerInfo[] owners;
            lock (_webViewPublishGateLock)
            {
                owners = _webViewPublishSuppressionOwners.ToArray();
            }

            if (suppressionDepth <= 0 || owners.Length == 0)
            {
                return;
            }

            // An Autofix-owned owner with a blank TraceSessionId also counts as a match. Session
            // ids are compared case-insensitively.
            bool ownerRemainsFromThisSession = owners.Any(owner =>
                owner != null
                && owner.AutofixOwned
                && (string.IsNullOrWhiteSpace(owner.TraceSessionId)
                    || string.Equals(
                        owner.TraceSessionId,
                        traceSessionId,
                        StringComparison.OrdinalIgnoreCase)));

            if (!ownerRemainsFromThisSession)
            {
                return;
            }

            // Each owner is written as
            // Reason:TraceSessionId:DepthOnEnter:EnteredAtUtc:AutofixOwned, with the time in
            // round-trip "O" format. Owners are joined with " | ", and a null owner is written as
            // "null".
            RecordAutofixUiTraceEvent(
            traceSessionId,
            "publish_gate_owner_leak",
            phaseName: "post_fix_ui",
            outcome: "leaked",
            metadata: new Dictionary<string, object>
            {
                ["reason"] = reason ?? string.Empty,
                ["suppression_depth"] = suppressionDepth,
                ["owners"] = string.Join(
                " | ",
                owners.Select(owner => owner == null
                ? "null"
                : $"{owner.Reason}:{owner.TraceSessionId}:{owner.DepthOnEnter}:{owner.EnteredAtUtc:O}:{owner.AutofixOwned}"))
            },
            forceFlush: true);
        }

        /// <summary>
        /// Starts a persistent Autofix trace session for a single issue remediation step.
        /// </summary>
        /// <param name="issue">The issue being repaired.</param>
        /// <param name="operationName">A stable operation name describing the repair attempt.</param>
        /// <param name="metadata">Optional metadata to attach to the trace session.</param>
        /// <returns>The generated trace session identifier, or <see langword="null"/> when the issue is missing.</returns>
        private string? BeginAutofixTraceSession(
            GradingElementPreparationStatus issue,
            string operationName,
            Dictionary<string, object>? metadata = null)
        {
            // A null issue returns null without calling the trace service, and the active session
            // id is left unchanged.
            if (issue == null) return null;

            // Only a non-blank id becomes the active session. If BeginFix returns blank, the
            // earlier active id stays in place and the blank value is still returned.
            string? sessionId = AutofixTraceService.BeginFix(DocumentManager.ActiveDocument, issue, operationName, _currentProcessType, metadata);
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                _activeAutofixTraceSessionId = sessionId;
            }

            return sessionId;
        }

        /// <summary>
        /// A null list from the issue state manager is counted as zero.
        /// </summary>
        internal int GetActiveIssueCountForTrace()
        {
            return _issueStateManager.GetActiveIssues()?.Count ?? 0;
        }

        internal int GetResolvedIssueCountForTrace()
        {
            return _issueStateManager.GetResolvedIssues()?.Count ?? 0;
        }

        /// <summary>
        /// Builds a JSON snapshot of review and Autofix state. "total" is active plus resolved: for
        /// example, 3 active and 2 resolved give 5, and a null list counts as 0. A null Autofix
        /// phase is reported as "idle".
        /// </summary>
        internal JObject GetLiveInspectionState()
        {
            var active = _issueStateManager.GetActiveIssues();
            var resolved = _issueStateManager.GetResolvedIssues();
            var autofixSnapshot = GetAutofixSessionSnapshot();

            return new JObject
            {
                ["available"] = true,
                ["active"] = active?.Count ?? 0,
                ["resolved"] = resolved?.Count ?? 0,
                ["total"] = (active?.Count ?? 0) + (resolved?.Count ?? 0),
                ["process_type"] = _currentProcessType.ToString(),
                ["autofix_busy"] = autofixSnapshot.IsBusy,
                ["autofix_phase"] = autofixSnapshot.Phase ?? "idle",
                ["autofix_issue_id"] = autofixSnapshot.IssueId,
                ["next_issue_id"] = autofixSnapshot.NextIssueId,
                ["message_sequence"] = Volatile.Read(ref _reviewMessageSequence),
                ["disposed"] = _disposed
            };
        }

        /// <summary>
        /// Records a completed Autofix phase under the active persistent trace session for an issue.
        /// </summary>
        private void RecordAutofixTraceEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string? outcome = null,
            Exception? exception = null,
            Dictionary<string, object>? metadata = null,
            bool forceFlush = false,
            // The names other pieces of this class pass the same fields under.
            string? status = null,
            object? detail = null,
            object? payload = null,
            object? fields = null,
            object? extra = null,
            bool force = false,
            bool includeSessionTelemetry = false,
            bool includeUiState = false)
        {
            // The alias parameters are folded into the metadata before the service call. Outcome
            // wins over status. Either flush flag forces a flush. Either include flag adds the
            // Autofix session snapshot.
            metadata = MergeTraceMetadata(metadata, includeSessionTelemetry || includeUiState,
                ("detail", detail), ("payload", payload), ("fields", fields), ("extra", extra));
            AutofixTraceService.RecordEvent(sessionId, eventName, phaseName, durationMs, outcome ?? status, exception, metadata, forceFlush || force);
        }

        /// <summary>
        /// Copies the caller's metadata and adds each extra part: a dictionary's entries one by one,
        /// any other value under its own name. With includeSession, the autofix session state is added.
        /// </summary>
        private Dictionary<string, object>? MergeTraceMetadata(
            Dictionary<string, object>? metadata,
            bool includeSession,
            params (string Name, object? Value)[] parts)
        {
            // With nothing to add, the caller's own dictionary instance is returned, not a copy.
            if (!includeSession && parts.All(p => p.Value == null))
                return metadata;

            // Copying leaves the caller's dictionary unchanged. The copy uses the default
            // case-sensitive comparer, whatever comparer the source used.
            var merged = metadata == null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(metadata);
            foreach (var (name, value) in parts)
            {
                // A dictionary part is flattened into the result, while any other non-null part is
                // stored under its own name. Later parts overwrite earlier keys and the caller's
                // keys. For example, detail {"a":1} with payload 5 gives {"a":1,"payload":5} on
                // top of the caller's entries.
                if (value is System.Collections.IDictionary dictionary)
                {
                    foreach (System.Collections.DictionaryEntry entry in dictionary)
                        merged[entry.Key.ToString()] = entry.Value;
                }
                else if (value != null)
                {
                    merged[name] = value;
                }
            }

            // The session keys are written last, so they overwrite any same-named key from the
            // caller or the parts. Null phase and issue id become empty strings.
            if (includeSession)
            {
                var session = GetAutofixSessionSnapshot();
                merged["autofix_session_busy"] = session.IsBusy;
                merged["autofix_session_phase"] = session.Phase ?? string.Empty;
                merged["autofix_session_issue_id"] = session.IssueId ?? string.Empty;
            }

            return merged;
        }

        /// <summary>
        /// Accepts the many parameter names other callers use and resolves each to one field. The
        /// event is recorded under an explicit or active session when either is present, and as a
        /// document-scoped event otherwise.
        /// </summary>
        private void RecordAutofixUiTraceEvent(
            string? sessionId = null,
            string? eventName = null,
            string? phaseName = null,
            long? durationMs = null,
            string? outcome = null,
            Exception? exception = null,
            Dictionary<string, object>? metadata = null,
            bool forceFlush = true,
            // The names other pieces of this class pass the same fields under.
            string? requestId = null,
            string? operationName = null,
            string? action = null,
            string? source = null,
            string? sourceSurface = null,
            string? stage = null,
            string? phase = null,
            string? status = null,
            string? state = null,
            string? result = null,
            string? reason = null,
            string? boundaryName = null,
            object? data = null,
            object? details = null,
            object? detail = null,
            object? fields = null,
            object? payload = null,
            object? extra = null,
            Exception? ex = null,
            Exception? fault = null,
            bool force = false,
            bool flushImmediately = false,
            bool isPromotionCritical = false,
            bool includeUiState = false)
        {
            // A missing session id falls back to requestId. A missing event name falls back to
            // operationName, then action.
            sessionId ??= requestId;
            eventName ??= operationName ?? action;
            // "phase" names the phase when none is given; after a phase name it is the step reached.
            if (phaseName == null)
                phaseName = sourceSurface ?? source ?? stage ?? phase;
            else if (phase != null)
                outcome ??= phase;
            // The first non-null of status, state, result, reason and boundaryName fills a
            // still-missing outcome, in that order.
            outcome ??= status ?? state ?? result ?? reason ?? boundaryName;
            exception ??= ex ?? fault;
            metadata = MergeTraceMetadata(metadata, includeUiState,
                ("data", data), ("details", details), ("detail", detail), ("fields", fields), ("payload", payload), ("extra", extra));

            // A blank explicit id falls back to _activeAutofixTraceSessionId. When both are blank,
            // the event takes the document path below.
            string? effectiveSessionId = string.IsNullOrWhiteSpace(sessionId)
                ? _activeAutofixTraceSessionId
                : sessionId;

            if (!string.IsNullOrWhiteSpace(effectiveSessionId))
            {
                RecordAutofixTraceEvent(
                    effectiveSessionId!,
                    eventName,
                    phaseName,
                    durationMs,
                    outcome,
                    exception,
                    metadata,
                    forceFlush);
                return;
            }

            // With no session and no active document, the event is dropped without error.
            Document? document = DocumentManager.ActiveDocument;
            if (document == null)
            {
                return;
            }

            // The copy uses a case-insensitive comparer, so the ContainsKey checks below also
            // match keys such as "Trace_Mode". Two caller keys that differ only in case make this
            // constructor throw ArgumentException.
            Dictionary<string, object> document_metadata = metadata == null
                ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(
                    metadata,
                    StringComparer.OrdinalIgnoreCase);

            // Defaults are added only when absent, so a caller's own trace_mode or session_scope
            // is kept.
            if (!document_metadata.ContainsKey("trace_mode"))
            {
                document_metadata["trace_mode"] = "document";
            }

            if (!document_metadata.ContainsKey("session_scope"))
            {
                document_metadata["session_scope"] = "review";
            }

            AutofixTraceService.RecordDocumentEvent(
                document,
                _currentProcessType,
                eventName,
                phaseName,
                null,
                outcome,
                exception,
                document_metadata,
                forceFlush);
        }

        /// <summary>
        /// Returns null when both inputs are null or empty. Otherwise extras overwrite base entries
        /// case-insensitively, and the key keeps its first spelling. For example, base
        /// {"flag_id":"A"} with extras {"FLAG_ID":"B"} gives {"flag_id":"B"}.
        /// </summary>
        private static Dictionary<string, object>? MergeCleanupTraceMetadata(
        Dictionary<string, object>? baseMetadata,
        Dictionary<string, object>? extras)
        {
            if ((baseMetadata == null || baseMetadata.Count == 0)
            && (extras == null || extras.Count == 0))
            {
                return null;
            }

            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (baseMetadata != null)
            {
                foreach (KeyValuePair<string, object> pair in baseMetadata)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            if (extras != null)
            {
                foreach (KeyValuePair<string, object> pair in extras)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Returns a closure for erase and cleanup stages that fixes the session id and identifiers
        /// at creation time. A later change to the active session does not redirect events from an
        /// observer already built. Every event uses phase "flag_cleanup" and forces a flush.
        /// </summary>
        private EraseTraceObserver CreateCleanupTraceObserver(
        string? traceSessionId,
        string flagId,
        string? issueId = null,
        string? lineId = null,
        string? issueType = null,
        string? source = null)
        {
            return (eventName, durationMs, outcome, exception, metadata) =>
            {
                // The fixed identifying fields form the base, so metadata from each stage
                // overrides them when keys collide. Null identifiers are written as empty strings.
                Dictionary<string, object>? document_metadata = MergeCleanupTraceMetadata(
                new Dictionary<string, object>
                {
                    ["flag_id"] = flagId ?? string.Empty,
                    ["issue_id"] = issueId ?? string.Empty,
                    ["line_id"] = lineId ?? string.Empty,
                    ["issue_type"] = issueType ?? string.Empty,
                    ["cleanup_trace_source"] = source ?? string.Empty
                },
                metadata);

                // With a session id the event joins that Autofix session. Without one, it goes to
                // the scoped document trace under the current document key and process type.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    RecordAutofixTraceEvent(
                    traceSessionId!,
                    eventName,
                    "flag_cleanup",
                    durationMs,
                    outcome,
                    exception,
                    document_metadata,
                    forceFlush: true);
                    return;
                }

                if (document_metadata == null)
                {
                    document_metadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }

                if (!document_metadata.ContainsKey("trace_mode"))
                {
                    document_metadata["trace_mode"] = "document";
                }

                if (!document_metadata.ContainsKey("session_scope"))
                {
                    document_metadata["session_scope"] = "review";
                }

                AutofixTraceService.RecordScopedDocumentEvent(
                GetCurrentDocumentTraceKey(),
                _currentProcessType.ToString(),
                eventName,
                "flag_cleanup",
                durationMs,
                outcome,
                exception,
                document_metadata,
                forceFlush: true);
            };
        }

        /// <summary>
        /// The active id is cleared only when it matches this session, compared case-insensitively.
        /// Completing an older session therefore leaves a newer active one in place.
        /// </summary>
        private void CompleteAutofixTraceSession(
            string sessionId,
            string outcome,
            Dictionary<string, object>? metadata = null)
        {
            AutofixTraceService.CompleteFix(sessionId, outcome, metadata);
            if (string.Equals(_activeAutofixTraceSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                _activeAutofixTraceSessionId = null;
            }
        }

        /// <summary>
        /// The same matching rule as CompleteAutofixTraceSession applies, so faulting one session
        /// never clears another's active id.
        /// </summary>
        private void FaultAutofixTraceSession(
            string sessionId,
            Exception exception,
            string outcome,
            Dictionary<string, object>? metadata = null)
        {
            AutofixTraceService.FaultFix(sessionId, exception, outcome, metadata);
            if (string.Equals(_activeAutofixTraceSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                _activeAutofixTraceSessionId = null;
            }
        }

        /// <summary>
        /// Runs a synchronous operation as a work item on CadCommandGate and returns its result. It
        /// throws before any trace when neither an override nor an active gate session exists. The
        /// "dispatch_posted" event records the managed thread id of the calling thread, not the
        /// thread that runs the work.
        /// </summary>
        private async Task<T> RunOnApplicationThreadAsync<T>(
            Func<T> operation,
            string operationName,
            EraseTraceObserver? traceObserver = null,
            Dictionary<string, object>? traceMetadata = null,
            CadDocumentSession? sessionOverride = null)
        {
            CadDocumentSession session = sessionOverride ?? CadCommandGate.GetActiveSession()
                ?? throw new InvalidOperationException("Review CAD cleanup has no active document session.");
            Stopwatch dispatchStopwatch = Stopwatch.StartNew();
            Dictionary<string, object>? cleanupMetadata = MergeCleanupTraceMetadata(
            traceMetadata,
            new Dictionary<string, object>
            {
                ["operation_name"] = operationName ?? string.Empty,
                ["execution_path"] = "cad_command_gate",
                ["cad_session_id"] = session.Id,
                ["managed_thread_id"] = Environment.CurrentManagedThreadId
            });
            traceObserver?.Invoke(
                "flag_cleanup_app_thread_dispatch_posted",
                0L,
                "queued",
                null,
                cleanupMetadata);

            T? result = default;
            // Interlocked.Increment gives each call a distinct sequence. For example, session 7,
            // operation CleanupFlag and sequence 12 give "review-cad:7:CleanupFlag:12". A null
            // operation name becomes "operation".
            var work_id = "review-cad:" + session.Id + ":" + (operationName ?? "operation") + ":" + Interlocked.Increment(ref _reviewCadWorkSequence);
            CadWorkOutcome outcome = await CadCommandGate.Observe(
                CadCommandGate.EnqueueAsync(
                    session,
                    work_id,
                    document =>
                    {
                        // SessionInitialized is set to false while the operation runs. The finally
                        // restores the earlier value, which may be null, even when the operation
                        // throws, so the document keeps its prior state afterward.
                        object? previous_session_state = document
                            .GetUserData(ReviewDocumentUserData.SessionInitialized);
                        document.SetUserData(
                            ReviewDocumentUserData.SessionInitialized,
                            false);
                        try
                        {
                            // The result is passed out through the captured local, because the
                            // gate delegate itself only returns true.
                            result = operation();
                            return true;
                        }
                        finally
                        {
                            document.SetUserData(
                                ReviewDocumentUserData.SessionInitialized,
                                previous_session_state);
                        }
                    },
                    CancellationToken.None,
                    CadWorkPolicy.RequireQuiescence),
                operationName).ConfigureAwait(false);
            // Any outcome other than Executed throws after tracing, so the default result is
            // never returned to the caller.
            if (outcome != CadWorkOutcome.Executed)
            {
                // The fault event carries the time since posting and the gate outcome as both
                // outcome and metadata. It is recorded before the exception is thrown.
                var gate_exception = new InvalidOperationException(
                    "Review CAD cleanup was not executed: " + outcome + ".");
                traceObserver?.Invoke(
                    "flag_cleanup_app_thread_dispatch_fault",
                    dispatchStopwatch.ElapsedMilliseconds,
                    outcome.ToString(),
                    gate_exception,
                    MergeCleanupTraceMetadata(
                        cleanupMetadata,
                        new Dictionary<string, object> { ["gate_outcome"] = outcome.ToString() }));
                throw gate_exception;
            }

            // This line is reached only when the outcome is Executed, which means the operation
            // ran and assigned the result.
            return result!;
        }

        /// <summary>
        /// Only the synchronous part of the async operation, up to its first incomplete await, runs
        /// inside the gate work item. The rest completes after the gate returns, and this method
        /// awaits it there. A null task from the operation throws InvalidOperationException.
        /// </summary>
        private async Task<T> RunAsyncOperationOnApplicationThreadAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CadDocumentSession? sessionOverride = null)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            Task<T>? operationTask = await RunOnApplicationThreadAsync(
                    () => operation(),
                    operationName,
                    sessionOverride: sessionOverride)
                .ConfigureAwait(false);

            if (operationTask == null)
            {
                throw new InvalidOperationException(operationName + " returned no operation task.");
            }

            return await operationTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Each call holds one slot of _flagCleanupSemaphore from before the gate dispatch until
        /// the dispatch returns or throws. It traces how long the slot took to acquire and how long
        /// the application-thread run took.
        /// </summary>
        private async Task<T> RunSerializedFlagCleanupAsync<T>(
            Func<T> operation,
            string operationName,
            EraseTraceObserver? traceObserver = null,
            Dictionary<string, object>? traceMetadata = null,
            CadDocumentSession? sessionOverride = null)
        {
            Stopwatch semaphoreWaitStopwatch = Stopwatch.StartNew();
            // The wait has no cancellation and no timeout, so a caller waits until a slot is
            // released.
            await _flagCleanupSemaphore.WaitAsync();
            semaphoreWaitStopwatch.Stop();
            traceObserver?.Invoke(
                "flag_cleanup_serialized_wait_complete",
                semaphoreWaitStopwatch.ElapsedMilliseconds,
                "acquired",
                null,
                MergeCleanupTraceMetadata(
                    traceMetadata,
                    new Dictionary<string, object>
                    {
                        ["operation_name"] = operationName ?? string.Empty
                    }));

            try
            {
                Stopwatch appThreadReturnStopwatch = Stopwatch.StartNew();
                T result = await RunOnApplicationThreadAsync(
                        operation,
                        operationName,
                        traceObserver,
                        traceMetadata,
                        sessionOverride)
                    .ConfigureAwait(false);
                appThreadReturnStopwatch.Stop();
                traceObserver?.Invoke(
                    "flag_cleanup_serialized_app_thread_return_complete",
                    appThreadReturnStopwatch.ElapsedMilliseconds,
                    "completed",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["operation_name"] = operationName ?? string.Empty
                        }));
                return result;
            }
            finally
            {
                // Release is in the finally, so a gate outcome other than Executed, or an
                // exception from the operation, still frees the slot. The release event is logged
                // on both the success and the failure paths.
                _flagCleanupSemaphore.Release();
                traceObserver?.Invoke(
                    "flag_cleanup_serialized_release_complete",
                    0L,
                    "released",
                    null,
                    MergeCleanupTraceMetadata(
                        traceMetadata,
                        new Dictionary<string, object>
                        {
                            ["operation_name"] = operationName ?? string.Empty
                        }));
            }
        }

        /// <summary>
        /// Runs CleanupFlagCore through the semaphore and the CAD gate. The bridge events bracket
        /// the whole wait, with "removed" or "not_removed" on return and "faulted" before
        /// rethrowing. The observer falls back to the active session id. CleanupFlagCore receives
        /// only the id the caller passed, which may be null.
        /// </summary>
        private async Task<bool> CleanupFlag(
    string flagId,
    string? traceSessionId = null,
    GradingElementPreparationStatus? cleanupIssue = null,
    bool allowFocusCleanupBeforeErase = false)
        {
            EraseTraceObserver bridgeTraceObserver = CreateCleanupTraceObserver(
            traceSessionId ?? _activeAutofixTraceSessionId,
            flagId,
            cleanupIssue?.IssueId,
            cleanupIssue?.LineId,
            cleanupIssue?.LotLineIssueType,
            source: "CleanupFlag.Bridge");
            var cleanupTraceMetadata = new Dictionary<string, object>
            {
                ["flag_id"] = flagId ?? string.Empty,
                ["issue_id"] = cleanupIssue?.IssueId ?? string.Empty,
                ["line_id"] = cleanupIssue?.LineId ?? string.Empty,
                ["issue_type"] = cleanupIssue?.LotLineIssueType ?? string.Empty,
                ["allow_focus_cleanup_before_erase"] = allowFocusCleanupBeforeErase
            };
            bridgeTraceObserver?.Invoke(
            "flag_cleanup_bridge_wait_start",
            0L,
            "started",
            null,
            cleanupTraceMetadata);

            Stopwatch cleanupBridgeStopwatch = Stopwatch.StartNew();
            try
            {
                bool removed = await RunSerializedFlagCleanupAsync(
                        () => CleanupFlagCore(flagId, traceSessionId, cleanupIssue, allowFocusCleanupBeforeErase),
                        operationName: nameof(CleanupFlag),
                        traceObserver: bridgeTraceObserver,
                        traceMetadata: cleanupTraceMetadata)
                    .ConfigureAwait(false);
                cleanupBridgeStopwatch.Stop();
                bridgeTraceObserver?.Invoke(
                "flag_cleanup_bridge_return_complete",
                cleanupBridgeStopwatch.ElapsedMilliseconds,
                removed ? "removed" : "not_removed",
                null,
                cleanupTraceMetadata);
                return removed;
            }
            catch (Exception ex)
            {
                cleanupBridgeStopwatch.Stop();
                bridgeTraceObserver?.Invoke(
                "flag_cleanup_bridge_fault",
                cleanupBridgeStopwatch.ElapsedMilliseconds,
                "faulted",
                ex,
                cleanupTraceMetadata);
                // A bare throw rethrows with the original stack trace after the fault event is
                // recorded.
                throw;
            }
        }

        /// <summary>
        /// Calls CleanupFlagCore directly on the calling thread. It skips the semaphore, the CAD
        /// gate, the SessionInitialized toggle and the bridge trace events.
        /// </summary>
        private bool CleanupFlagInline(
            string flagId,
            string? traceSessionId = null,
            GradingElementPreparationStatus? cleanupIssue = null,
            bool allowFocusCleanupBeforeErase = false)
        {
            return CleanupFlagCore(flagId, traceSessionId, cleanupIssue, allowFocusCleanupBeforeErase);
        }

        /// <summary>
        /// Returns false without calling CleanupFlagCore when the issue is null or its FlagId is
        /// blank. Otherwise it cleans up inline with the issue as the cleanup issue, and focus
        /// cleanup before erase is not allowed.
        /// </summary>
        private bool EraseIssueFlagWithinAutofixStep(GradingElementPreparationStatus issue, string traceSessionId)
        {
            if (issue == null || string.IsNullOrWhiteSpace(issue.FlagId))
            {
                return false;
            }

            return CleanupFlagCore(issue.FlagId, traceSessionId, issue);
        }
    }
}
