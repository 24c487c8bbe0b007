/*
 * Removes review flags from the drawing, either at once or through a deferred queue that waits for
 * autofix activity to quiet down. CleanupFlagCore maps a flag ID to an issue through the issue
 * state manager and asks the flag manager to remove that issue's flag. It falls back to a direct
 * erase when no issue matches, when no managed container exists or when the managed removal fails.
 * Deferred work starts with CreateDeferredFlagCleanupRequest, which records the issue and document
 * identity; QueueDeferredFlagCleanup hands the request to the shared coordinator, and when the
 * coordinator signals it, a drain loop is started on the UI dispatcher. The drain loop takes
 * requests one at a time, waits for the trace session to end, for the autofix session to stop
 * being busy and for an idle window, then runs the cleanup through RunSerializedFlagCleanupAsync,
 * recording a trace event at each stage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Resolvers;
using GradingDtos = LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Dtos;
using Point = Autodesk.AutoCAD.Geometry.Point3d;
using LotLineOperationDto = LORDETEC.Civil3D.Dtos.LotLineSuccessfulOperation;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true when the flag was removed, either by the flag manager or by the direct-erase
    /// fallback. Returns false on an empty ID, on a failed cleanup or on any caught exception.
    /// traceSessionId falls back to the active autofix session. cleanupIssue only supplies trace
    /// context and IDs for the fallback. allowFocusCleanupBeforeErase decides whether a
    /// before-erase callback goes to the managed removal, and it is also passed on to the direct
    /// erase.
    /// </summary>
    private bool CleanupFlagCore(string flagId, string traceSessionId = null, GradingDtos.GradingElementPreparationStatus cleanupIssue = null, bool allowFocusCleanupBeforeErase = false)
    {
        // A null or empty ID returns false before any manager is touched. A whitespace-only ID
        // passes this check and goes on to the lookups.
        if (string.IsNullOrEmpty(flagId))
        {
            _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
                "Skipping cleanup - flag ID is null or empty");
            return false;
        }

        _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
            "Starting flag cleanup using FlagManager", new System.Collections.Generic.Dictionary<string, object>
            {
                ["FlagId"] = flagId
            });

        try
        {
            // issueId stays null until one of the two lookups below finds a match; a null value at
            // the branch further down selects the direct-erase path.
            string? issueId = null;
            GradingDtos.GradingElementPreparationStatus? updatedIssue = null;
            // The stats are read once, before any removal, so every log and trace entry written by
            // this call reports the same totals from before the flag was removed.
            var flagManagerStats = _flagManager.GetStats();
            // This observer carries the caller's cleanupIssue context. Once an issue has been
            // matched, a separate observer is built from the matched issue's IDs.
            var stateTraceObserver = CreateCleanupTraceObserver(
                traceSessionId ?? _activeAutofixTraceSessionId,
                flagId,
                cleanupIssue?.IssueId,
                cleanupIssue?.LineId,
                cleanupIssue?.LotLineIssueType,
                "CleanupFlag");

            var issueStateStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // First lookup: the issue state manager is queried by flag ID. On a hit, IssueNumber
            // becomes issueId, the key used for every flag manager call below.
            var matchedIssueState = _issueStateManager.GetIssueByFlagId(flagId);
            if (matchedIssueState != null)
            {
                issueId = matchedIssueState.IssueNumber;
                updatedIssue = matchedIssueState.ToGradingElementPreparationStatus();
            }
            issueStateStopwatch.Stop();

            stateTraceObserver?.Invoke(
                "flag_cleanup_issue_state_lookup_complete",
                issueStateStopwatch.ElapsedMilliseconds,
                matchedIssueState != null ? "found" : "not_found",
                null,
                new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["matched_issue_id"] = issueId ?? string.Empty
                });

            // When the direct lookup misses, every known issue is scanned instead. An issue
            // matches when its managed flag container has this ID as its FlagId or as its TextId,
            // so the ID of the flag's text object also resolves to the issue.
            if (issueId == null)
            {
                var knownIssueScanStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Resolved issues are turned into preparation status records with Resolved set and
                // an empty issue type, so active and resolved issues are matched the same way.
                // Entries with a blank IssueId are dropped because IssueId is the flag manager
                // key.
                var knownIssues = _issueStateManager.GetActiveIssues()
                    .Concat(_issueStateManager.GetResolvedIssues().Select(r => new GradingDtos.GradingElementPreparationStatus
                    {
                        LineId = r.LineId,
                        FlagId = r.FlagId,
                        LotLineIssueType = string.Empty,
                        IssueId = r.IssueId,
                        Resolved = true,
                        Description = r.Description
                    }))
                    .Where(issue => !string.IsNullOrWhiteSpace(issue.IssueId))
                    .ToList();

                foreach (var issue in knownIssues)
                {
                    // Each known issue costs one GetFlag call, and issues with no container are
                    // passed over. The comparison ignores case, and the first match ends the scan.
                    var flagContainer = _flagManager.GetFlag(issue.IssueId);
                    if (flagContainer == null)
                        continue;

                    if (string.Equals(flagContainer.FlagId, flagId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(flagContainer.TextId, flagId, StringComparison.OrdinalIgnoreCase))
                    {
                        issueId = issue.IssueId;
                        updatedIssue = issue;
                        break;
                    }
                }
                knownIssueScanStopwatch.Stop();

                stateTraceObserver?.Invoke(
                    "flag_cleanup_known_issue_scan_complete",
                    knownIssueScanStopwatch.ElapsedMilliseconds,
                    issueId != null ? "found" : "not_found",
                    null,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["known_issue_count"] = knownIssues.Count,
                        ["matched_issue_id"] = issueId ?? string.Empty
                    });
            }

            // Matched branch: the issue is known, so removal goes through the flag manager. The
            // direct erase is used only when that path cannot finish.
            if (issueId != null)
            {
                // This observer is built from the matched issue rather than from cleanupIssue, so
                // managed-path traces carry the resolved issue ID, line ID and issue type.
                var traceObserver = CreateCleanupTraceObserver(
                    traceSessionId ?? _activeAutofixTraceSessionId,
                    flagId,
                    issueId,
                    updatedIssue?.LineId,
                    updatedIssue?.LotLineIssueType,
                    "CleanupFlag.Managed");

                // The caller's flag is kept unchanged. The trace below records whether
                // before-erase focus cleanup is enabled or suppressed for this removal.
                var focusCleanupBeforeErase = allowFocusCleanupBeforeErase;
                traceObserver?.Invoke(
                    "flag_cleanup_before_erase_policy",
                    null,
                    focusCleanupBeforeErase ? "enabled" : "suppressed",
                    null,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["issue_id"] = issueId ?? string.Empty,
                        ["flag_id"] = flagId ?? string.Empty,
                        ["allow_focus_cleanup_before_erase"] = focusCleanupBeforeErase
                    });

                // The container is looked up by issue ID. A missing container means the issue is
                // known but the flag manager holds no flag for it, so the flag is erased directly
                // by its own ID.
                var managedFlag = _flagManager.GetFlag(issueId);
                if (managedFlag == null)
                {
                    traceObserver?.Invoke(
                        "flag_cleanup_managed_container_missing",
                        null,
                        "direct_fallback",
                        null,
                        new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["flag_id"] = flagId ?? string.Empty,
                            ["flag_manager_total_flags"] = flagManagerStats.totalFlags,
                            ["flag_manager_valid_flags"] = flagManagerStats.validFlags
                        });

                    // Line ID and issue type come from the matched issue when there is one,
                    // otherwise from cleanupIssue. The metadata records why the direct path ran,
                    // together with the flag manager totals.
                    return EraseFlagDirectlyInline(
                        flagId,
                        CreateCleanupTraceObserver(
                            traceSessionId ?? _activeAutofixTraceSessionId,
                            flagId,
                            issueId,
                            (updatedIssue ?? cleanupIssue)?.LineId,
                            (updatedIssue ?? cleanupIssue)?.LotLineIssueType,
                            "CleanupFlag.ManagedMissing.Direct"),
                        new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["lookup_result"] = "managed_container_missing",
                            ["issue_id"] = issueId ?? string.Empty,
                            ["flag_manager_total_flags"] = flagManagerStats.totalFlags,
                            ["flag_manager_valid_flags"] = flagManagerStats.validFlags
                        },
                        focusCleanupBeforeErase);
                }

                // Managed removal is keyed by issue ID, not flag ID. The before-erase callback is
                // built only when focus cleanup is allowed; otherwise null is passed and no
                // callback runs.
                var removalResult = _flagManager.RemoveFlagInline(
                    issueId,
                    focusCleanupBeforeErase
                        ? CreateBeforeFlagEraseCallback(updatedIssue, flagId, "CleanupFlag.BeforeManagedErase")
                        : null,
                    traceObserver,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["flag_manager_total_flags"] = flagManagerStats.totalFlags,
                        ["flag_manager_valid_flags"] = flagManagerStats.validFlags
                    });

                traceObserver?.Invoke(
                    "flag_cleanup_managed_remove_returned",
                    0,
                    removalResult ? "completed" : "failed",
                    null,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["issue_id"] = issueId ?? string.Empty,
                        ["success"] = removalResult
                    });

                // A failed managed removal falls back to the same direct erase, so in that case
                // this method returns the direct erase's result, not the managed one.
                if (!removalResult)
                {
                    traceObserver?.Invoke(
                        "flag_cleanup_managed_remove_failed",
                        null,
                        "direct_fallback",
                        null,
                        new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["issue_id"] = issueId ?? string.Empty,
                            ["flag_id"] = flagId ?? string.Empty
                        });

                    return EraseFlagDirectlyInline(
                        flagId,
                        CreateCleanupTraceObserver(
                            traceSessionId ?? _activeAutofixTraceSessionId,
                            flagId,
                            issueId,
                            (updatedIssue ?? cleanupIssue)?.LineId,
                            (updatedIssue ?? cleanupIssue)?.LotLineIssueType,
                            "CleanupFlag.ManagedFailure.Direct"),
                        new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["lookup_result"] = "managed_remove_failed",
                            ["issue_id"] = issueId ?? string.Empty,
                            ["flag_manager_total_flags"] = flagManagerStats.totalFlags,
                            ["flag_manager_valid_flags"] = flagManagerStats.validFlags
                        },
                        focusCleanupBeforeErase);
                }

                // Times only the success log call; the elapsed time is reported in the trace event
                // that follows.
                var managedSuccessLogStopwatch = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
                    "Flag cleanup completed using FlagManager - atomic deletion in single undo operation", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["IssueId"] = issueId,
                        ["Success"] = removalResult,
                        ["FlagManagerStats"] = $"Total: {flagManagerStats.totalFlags}, Valid: {flagManagerStats.validFlags}"
                    });
                managedSuccessLogStopwatch.Stop();

                traceObserver?.Invoke(
                    "flag_cleanup_managed_success_log_complete",
                    managedSuccessLogStopwatch.ElapsedMilliseconds,
                    "completed",
                    null,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["issue_id"] = issueId ?? string.Empty,
                        ["success"] = removalResult
                    });

                // At this point removalResult is true, because the false case returned through the
                // direct fallback above.
                return removalResult;
            }
            else
            {
                // Neither lookup matched an issue, so the flag manager cannot be used and the
                // object is erased directly by its flag ID.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
                    "Flag not found in FlagManager - attempting direct AutoCAD cleanup", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["Reason"] = "Flag not registered in FlagManager"
                    });

                // With no matched issue, the trace context comes from the caller's cleanupIssue,
                // and the caller's focus setting is passed on as given.
                var directCleanupResult = EraseFlagDirectlyInline(
                    flagId,
                    CreateCleanupTraceObserver(
                        traceSessionId ?? _activeAutofixTraceSessionId,
                        flagId,
                        cleanupIssue?.IssueId,
                        cleanupIssue?.LineId,
                        cleanupIssue?.LotLineIssueType,
                        "CleanupFlag.Direct"),
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["lookup_result"] = "flag_manager_not_found"
                    },
                    allowFocusCleanupBeforeErase);
                if (directCleanupResult)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
                        "Direct flag cleanup successful", new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["Method"] = "Direct AutoCAD Erase"
                        });
                    return true;
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.CleanupFlag",
                    "All cleanup methods failed", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["FlagManagerLookup"] = false,
                        ["DirectCleanup"] = directCleanupResult
                    });
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the lookups, the managers or the erase is logged with its type
            // and message and then swallowed, so callers only ever see false and need no handler
            // of their own.
            _logger.LogError("SimplifiedGradingReviewViewModel.CleanupFlag",
                "Error cleaning up flag", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["FlagId"] = flagId,
                    ["ExceptionType"] = ex.GetType().Name,
                    ["ExceptionMessage"] = ex.Message
                });
            return false;
        }
    }


    /// <summary>
    /// Captures everything a later cleanup needs, so the request stays meaningful after the issue
    /// or the active document changes. Returns null when the issue or its FlagId is missing, and
    /// callers pass that null to QueueDeferredFlagCleanup, which rejects it. QueuedAtUtc is the
    /// start point for the queue wait measured in the drain loop.
    /// </summary>
    private DeferredFlagCleanupRequest? CreateDeferredFlagCleanupRequest(
        GradingDtos.GradingElementPreparationStatus issue,
        string reason,
        string source,
        string? traceSessionId = null,
        bool viewerFocusCleanupFirst = false)
    {
        if (issue == null || string.IsNullOrWhiteSpace(issue.FlagId))
            return null;

        // The active document is read when the request is created, not when it is executed. With
        // no active document, DrawingId, PersistentFileId and DocumentName are all empty.
        var activeDocument = DocumentManager.ActiveDocument;
        var telemetryContext = activeDocument != null
            ? PluginTelemetryContextFactory.Create(activeDocument)
            : null;

        // DrawingId is empty when the telemetry context has no drawing_id entry, and null when the
        // entry exists with a null value. PersistentFileId is read first and created only if
        // absent, so creating a request can give the document a persistent ID.
        return new DeferredFlagCleanupRequest
        {
            IssueId = issue.IssueId,
            LineId = issue.LineId,
            FlagId = issue.FlagId,
            IssueType = issue.LotLineIssueType,
            Reason = reason ?? string.Empty,
            Source = source ?? string.Empty,
            TraceSessionId = traceSessionId ?? _activeAutofixTraceSessionId,
            DrawingId = telemetryContext != null &&
                       telemetryContext.TryGetValue("drawing_id", out var drawingIdValue)
                ? drawingIdValue?.ToString()
                : string.Empty,
            PersistentFileId = activeDocument != null
                ? (PersistentFileIdService.GetPersistentFileId(activeDocument) ??
                   PersistentFileIdService.GetOrCreatePersistentFileId(activeDocument))
                : string.Empty,
            DocumentName = activeDocument?.Name ?? string.Empty,
            ViewerFocusCleanupFirst = viewerFocusCleanupFirst,
            QueuedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns true only for a request that was newly added to the queue. Null requests, requests
    /// with a blank FlagId, duplicates and refused requests return false.
    /// </summary>
    private bool QueueDeferredFlagCleanup(DeferredFlagCleanupRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            return false;

        // Enqueue reports three things: whether the request was added, whether a drain worker must
        // be started, and whether an equal request was already waiting.
        var enqueued = _deferredFlagCleanupCoordinator.Enqueue(request, out var startProcessor, out var dedupedExisting);
        // A duplicate is traced as skipped with the reason already_queued and returns false before
        // the enqueued check, so it is never traced as queued.
        if (dedupedExisting)
        {
            RecordAutofixTraceEvent(
                request.TraceSessionId,
                "flag_cleanup_deferred_skipped",
                "flag_cleanup",
                outcome: "deduped",
                metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["skip_reason"] = "already_queued"
                }),
                includeSessionTelemetry: true);

            return false;
        }

        if (!enqueued)
            return false;

        RecordAutofixTraceEvent(
            request.TraceSessionId,
            "flag_cleanup_queued",
            "flag_cleanup",
            outcome: "queued",
            metadata: BuildDeferredCleanupTraceMetadata(request),
            includeSessionTelemetry: true);

        // The drain is started only when the coordinator signals it; other enqueues only add to
        // the queue.
        if (startProcessor)
            StartDeferredFlagCleanupWorkerOnDispatcher();

        return true;
    }

    private void StartDeferredFlagCleanupWorkerOnDispatcher()
    {
        // Prefers the dispatcher held by this view model and falls back to the application's
        // dispatcher.
        var dispatcher = _owningUiDispatcher ?? Application.Current?.Dispatcher;
        // With no dispatcher, or one that is shutting down, the drain is called directly. It runs
        // on the calling thread up to its first await and is then tracked as a background task.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            var fallbackDrainTask = DrainDeferredFlagCleanupQueueAsync();
            QueueBackgroundTask(fallbackDrainTask, "DeferredFlagCleanupDrain.NoDispatcher");
            return;
        }

        // InvokeAsync with an async lambda returns an operation whose Task is a Task of Task.
        // Unwrap gives the task that finishes when the drain itself ends, so the background
        // tracking covers the whole drain and not just its start.
        var drainTask = dispatcher.InvokeAsync(
                async () => await DrainDeferredFlagCleanupQueueAsync(),
                DispatcherPriority.Normal)
            .Task
            .Unwrap();
        QueueBackgroundTask(drainTask, "DeferredFlagCleanupDrain.Dispatcher");
    }

    /// <summary>
    /// Loops until TryDequeue finds nothing. For each request it runs the three waits in order,
    /// records the queue wait, executes the cleanup and traces the result, and a fault also
    /// publishes a review delta. Exceptions are traced per request so one bad request does not stop
    /// the rest of the queue.
    /// </summary>
    private async Task DrainDeferredFlagCleanupQueueAsync()
    {
        while (_deferredFlagCleanupCoordinator.TryDequeue(out var request))
        {
            try
            {
                // The waits run one after another, so in the worst case their timeouts add up. A
                // timed-out wait only changes the traced outcome; the cleanup still goes ahead.
                var traceBoundaryWaitResult = await WaitForAutofixTraceBoundaryAsync(request.TraceSessionId);
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_trace_boundary_wait_complete",
                    "flag_cleanup",
                    traceBoundaryWaitResult.DurationMs,
                    traceBoundaryWaitResult.Outcome,
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["attempts"] = traceBoundaryWaitResult.Attempts,
                        ["timed_out"] = traceBoundaryWaitResult.TimedOut
                    }),
                    includeSessionTelemetry: true);

                var hotPathWaitResult = await WaitForAutofixHotPathToSettleAsync();
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_hot_path_wait_complete",
                    "flag_cleanup",
                    hotPathWaitResult.DurationMs,
                    hotPathWaitResult.Outcome,
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["attempts"] = hotPathWaitResult.Attempts,
                        ["timed_out"] = hotPathWaitResult.TimedOut
                    }),
                    includeSessionTelemetry: true);

                var idleWindowWaitResult = await WaitForDeferredCleanupIdleWindowAsync(request);
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_idle_window_complete",
                    "flag_cleanup",
                    idleWindowWaitResult.DurationMs,
                    idleWindowWaitResult.Outcome,
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["attempts"] = idleWindowWaitResult.Attempts,
                        ["timed_out"] = idleWindowWaitResult.TimedOut,
                        ["wait_reason"] = idleWindowWaitResult.WaitReason ?? string.Empty
                    }),
                    includeSessionTelemetry: true);

                // Count is read after this request was dequeued, so it leaves out the request now
                // being handled.
                var remainingQueueDepth = _deferredFlagCleanupCoordinator.Count;
                // Measured from when the request was created. For example, a request queued 340 ms
                // ago gives 340. Math.Max keeps the value at zero or above if the clock reading
                // goes backwards.
                var deferredQueueWaitMs = Math.Max(
                    0,
                    (long)(DateTimeOffset.UtcNow - request.QueuedAtUtc).TotalMilliseconds);
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_queue_wait_complete",
                    "flag_cleanup",
                    deferredQueueWaitMs,
                    "ready",
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["queue_depth_on_enqueue"] = request.QueueDepthOnEnqueue,
                        ["queue_depth_remaining"] = remainingQueueDepth
                    }),
                    includeSessionTelemetry: true);

                var deferredExecutionStopwatch = System.Diagnostics.Stopwatch.StartNew();
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_start",
                    "flag_cleanup",
                    outcome: "started",
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["queue_wait_ms"] = deferredQueueWaitMs,
                        ["queue_depth_on_enqueue"] = request.QueueDepthOnEnqueue,
                        ["queue_depth_remaining"] = remainingQueueDepth
                    }),
                    includeSessionTelemetry: true);

                // Execution returns a result with Success, Skipped, Outcome, SkipReason and
                // Exception, and the branches below publish from these fields.
                var result = await ExecuteDeferredFlagCleanupAsync(request);
                deferredExecutionStopwatch.Stop();

                // When Outcome is null the trace outcome is derived: completed when Success is
                // set, else skipped when Skipped is set, else faulted.
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_execution_complete",
                    "flag_cleanup",
                    deferredExecutionStopwatch.ElapsedMilliseconds,
                    result.Outcome ?? (result.Success ? "completed" : result.Skipped ? "skipped" : "faulted"),
                    metadata: BuildDeferredCleanupTraceMetadata(request),
                    includeSessionTelemetry: true);

                var resultPublishStopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Skipped is tested first, so a skipped result never reaches the fault branch or
                // publishes a fault delta.
                if (result.Skipped)
                {
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_skipped",
                        "flag_cleanup",
                        deferredExecutionStopwatch.ElapsedMilliseconds,
                        result.Outcome,
                        metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["skip_reason"] = result.SkipReason ?? string.Empty
                        }),
                        includeSessionTelemetry: true);
                }
                else if (result.Success)
                {
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_complete",
                        "flag_cleanup",
                        deferredExecutionStopwatch.ElapsedMilliseconds,
                        result.Outcome ?? "completed",
                        metadata: BuildDeferredCleanupTraceMetadata(request),
                        includeSessionTelemetry: true);
                }
                else
                {
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_fault",
                        "flag_cleanup",
                        deferredExecutionStopwatch.ElapsedMilliseconds,
                        result.Outcome ?? "faulted",
                        result.Exception,
                        metadata: BuildDeferredCleanupTraceMetadata(request),
                        includeSessionTelemetry: true);

                    // The fault delta carries the request's identity fields with nulls turned into
                    // empty strings, plus the exception message or a fixed text when there is no
                    // exception. It is queued as a background task so the drain loop does not wait
                    // for the publish.
                    QueueBackgroundTask(PublishReviewDeltaAsync(
                        "autofix_cleanup_fault",
                        (request.IssueId ?? string.Empty,
                            request.LineId ?? string.Empty,
                            request.FlagId ?? string.Empty,
                            request.IssueType ?? string.Empty,
                            request.Reason ?? string.Empty,
                            request.Source ?? string.Empty,
                            result.Exception?.Message ?? "Deferred flag cleanup failed"),
                        request.TraceSessionId), "AutofixCleanupFaultDelta");
                }
                // This time covers the trace calls and the queuing of the publish task, not the
                // publish itself.
                resultPublishStopwatch.Stop();

                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_result_publish_complete",
                    "flag_cleanup",
                    resultPublishStopwatch.ElapsedMilliseconds,
                    result.Outcome ?? (result.Success ? "completed" : result.Skipped ? "skipped" : "faulted"),
                    metadata: BuildDeferredCleanupTraceMetadata(request),
                    includeSessionTelemetry: true);
            }
            catch (Exception ex) when (!LORDETEC.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
            {
                // The filter lets critical exceptions escape the loop and end the drain. The
                // finally block still runs for the request that threw.
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_fault",
                    "flag_cleanup",
                    outcome: "faulted",
                    exception: ex,
                    metadata: BuildDeferredCleanupTraceMetadata(request),
                    includeSessionTelemetry: true);
            }
            finally
            {
                // Runs for every dequeued request whatever happened above, so the coordinator
                // hears the end of each request it handed out.
                _deferredFlagCleanupCoordinator.Complete(request);
            }
        }
    }

    /// <summary>
    /// Waits until the active autofix trace session is no longer the one that queued the request. A
    /// blank session ID returns not_applicable at once. Otherwise it polls every 10 ms for up to
    /// AutofixQuietWaitPollMs attempts, so the time limit is roughly ten times that value in
    /// milliseconds, plus delay overshoot.
    /// </summary>
    private async Task<CleanupWaitResult> WaitForAutofixTraceBoundaryAsync(string? traceSessionId)
    {
        var waitStopwatch = System.Diagnostics.Stopwatch.StartNew();

        if (string.IsNullOrWhiteSpace(traceSessionId))
        {
            waitStopwatch.Stop();
            return CleanupWaitResult.Completed(waitStopwatch.ElapsedMilliseconds, 0, "not_applicable");
        }

        for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
        {
            // The check ignores case, and a null active session also counts as different, so the
            // wait ends as soon as the session is cleared.
            if (!string.Equals(_activeAutofixTraceSessionId, traceSessionId, StringComparison.OrdinalIgnoreCase))
            {
                waitStopwatch.Stop();
                return CleanupWaitResult.Completed(waitStopwatch.ElapsedMilliseconds, attempt, "ready");
            }

            // ConfigureAwait(false) applies only inside this method. The drain loop's own awaits
            // still resume on the drain's context.
            await Task.Delay(10).ConfigureAwait(false);
        }

        waitStopwatch.Stop();
        // On timeout, the attempt count reported is the full limit.
        return CleanupWaitResult.TimedOutResult(
            waitStopwatch.ElapsedMilliseconds,
            AutofixQuietWaitPollMs,
            "timed_out");
    }

    /// <summary>
    /// Same polling pattern as the trace-boundary wait, but it waits for IsAutofixSessionBusy to
    /// report false. On success it reports the attempt on which the session was first seen idle.
    /// </summary>
    private async Task<CleanupWaitResult> WaitForAutofixHotPathToSettleAsync()
    {
        var waitStopwatch = System.Diagnostics.Stopwatch.StartNew();

        for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
        {
            if (!IsAutofixSessionBusy())
            {
                waitStopwatch.Stop();
                return CleanupWaitResult.Completed(waitStopwatch.ElapsedMilliseconds, attempt, "ready");
            }

            await Task.Delay(10).ConfigureAwait(false);
        }

        waitStopwatch.Stop();
        return CleanupWaitResult.TimedOutResult(
            waitStopwatch.ElapsedMilliseconds,
            AutofixQuietWaitPollMs,
            "timed_out");
    }


    /// <summary>
    /// Requires the session to be not busy and free of recent autofix activity, polling every 25 ms
    /// for up to 100 attempts, about 2.5 seconds. Example: if the session is busy on attempts 0 to
    /// 3 and quiet on attempt 4, the result is yielded_ready with 4 attempts, reason autofix_busy
    /// and roughly 100 ms elapsed.
    /// </summary>
    private async Task<CleanupWaitResult> WaitForDeferredCleanupIdleWindowAsync(DeferredFlagCleanupRequest request)
    {
        var waitStopwatch = System.Diagnostics.Stopwatch.StartNew();

        // A null request reports completed with missing_request and emits no yield events, because
        // those events need the request's trace metadata.
        if (request == null)
        {
            waitStopwatch.Stop();
            return CleanupWaitResult.Completed(waitStopwatch.ElapsedMilliseconds, 0, "missing_request");
        }

        var yielded = false;
        var waitReason = string.Empty;

        for (var attempt = 0; attempt < 100; attempt++)
        {
            var isAutofixBusy = IsAutofixSessionBusy();
            var msSinceLastAutofix = GetMsSinceLastAutofixActivity();
            // True while autofix activity happened less than 250 ms ago.
            // It treats a recent fix as a chain that may still be running, so cleanup waits for a
            // quarter second of quiet as well as for the session to stop being busy.
            var recentAutofixActivity = msSinceLastAutofix < AutofixChainQuietMs;

            // Ready case: a yield-complete event is written only if an earlier attempt had started
            // a yield, so an immediately ready request produces no yield events.
            if (!isAutofixBusy && !recentAutofixActivity)
            {
                if (yielded)
                {
                    RecordAutofixTraceEvent(
                        request.TraceSessionId,
                        "flag_cleanup_deferred_yield_complete",
                        "flag_cleanup",
                        outcome: "ready",
                        metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["wait_reason"] = waitReason,
                            ["attempts"] = attempt,
                            ["ms_since_last_autofix"] = msSinceLastAutofix
                        }),
                        includeSessionTelemetry: true);
                }

                waitStopwatch.Stop();
                return CleanupWaitResult.Completed(
                    waitStopwatch.ElapsedMilliseconds,
                    attempt,
                    yielded ? "yielded_ready" : "ready",
                    waitReason);
            }

            if (!yielded)
            {
                // The reason is taken only from the first blocked attempt. If the session later
                // stops being busy but activity is still recent, the reported reason stays
                // autofix_busy.
                waitReason = isAutofixBusy ? "autofix_busy" : "autofix_chain_active";
                yielded = true;
                RecordAutofixTraceEvent(
                    request.TraceSessionId,
                    "flag_cleanup_deferred_yield_start",
                    "flag_cleanup",
                    outcome: "waiting",
                    metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["wait_reason"] = waitReason,
                        ["ms_since_last_autofix"] = msSinceLastAutofix
                    }),
                    includeSessionTelemetry: true);
            }

            // Fixed 25 ms pause between checks. With ConfigureAwait(false) the following checks
            // may run on a pool thread.
            await Task.Delay(25).ConfigureAwait(false);
        }

        // Every attempt that did not return sets yielded, so reaching this point after all 100
        // attempts records the timeout event. The cleanup then goes ahead anyway.
        if (yielded)
        {
            RecordAutofixTraceEvent(
                request.TraceSessionId,
                "flag_cleanup_deferred_yield_timeout",
                "flag_cleanup",
                outcome: "proceeding",
                metadata: BuildDeferredCleanupTraceMetadata(request, new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["wait_reason"] = waitReason,
                    ["ms_since_last_autofix"] = GetMsSinceLastAutofixActivity()
                }),
                includeSessionTelemetry: true);
        }

        waitStopwatch.Stop();
        return CleanupWaitResult.TimedOutResult(
            waitStopwatch.ElapsedMilliseconds,
            100,
            yielded ? waitReason : string.Empty);
    }

    /// <summary>
    /// Waits for the trace boundary first, then polls every 10 ms until web view publishing is no
    /// longer suppressed. After AutofixQuietWaitPollMs attempts it returns without any signal, so
    /// callers cannot tell a release from a timeout.
    /// </summary>
    private async Task WaitForAutofixPublishReleaseAsync(string? traceSessionId)
    {
        await WaitForAutofixTraceBoundaryAsync(traceSessionId).ConfigureAwait(false);

        for (var attempt = 0; attempt < AutofixQuietWaitPollMs; attempt++)
        {
            if (!IsWebViewPublishSuppressed())
                return;

            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Passes the flag ID to the coordinator so callers can check whether a deferred cleanup is
    /// tracked for that flag.
    /// </summary>
    private bool IsDeferredFlagCleanupActive(string? flagId)
    {
        return _deferredFlagCleanupCoordinator.IsActive(flagId);
    }


    /// <summary>
    /// Missing request data yields a skipped result with reason missing_flag_id, which the drain
    /// loop traces as skipped. Otherwise the work goes to RunSerializedFlagCleanupAsync with a
    /// delegate that calls ExecuteDeferredFlagCleanupOnApplicationThread. Non-critical exceptions
    /// become a faulted result, which the drain loop traces and publishes as a fault delta.
    /// </summary>
    private async Task<DeferredFlagCleanupResult> ExecuteDeferredFlagCleanupAsync(DeferredFlagCleanupRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            return DeferredFlagCleanupResult.SkippedResult("missing_flag_id");

        try
        {
            // Only the issue, line, flag and type IDs are copied from the request; every other
            // field keeps its default.
            var cleanupIssue = new GradingDtos.GradingElementPreparationStatus
            {
                IssueId = request.IssueId,
                LineId = request.LineId,
                FlagId = request.FlagId,
                LotLineIssueType = request.IssueType
            };

            var bridgeTraceObserver = CreateCleanupTraceObserver(
                request.TraceSessionId ?? _activeAutofixTraceSessionId,
                request.FlagId,
                cleanupIssue.IssueId,
                cleanupIssue.LineId,
                cleanupIssue.LotLineIssueType,
                "CleanupFlag.Bridge");
            // The metadata marks this path as deferred_serialized_app_thread and records
            // allow_focus_cleanup_before_erase as false for every deferred cleanup.
            var bridgeTraceMetadata = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["flag_id"] = request.FlagId ?? string.Empty,
                ["issue_id"] = cleanupIssue.IssueId ?? string.Empty,
                ["line_id"] = cleanupIssue.LineId ?? string.Empty,
                ["issue_type"] = cleanupIssue.LotLineIssueType ?? string.Empty,
                ["allow_focus_cleanup_before_erase"] = false,
                ["cleanup_path"] = "deferred_serialized_app_thread"
            };

            // The same observer and metadata go to both the runner and the delegate, so their
            // trace events share one context. The method resumes without capturing the caller's
            // context.
            return await RunSerializedFlagCleanupAsync(
                    () => ExecuteDeferredFlagCleanupOnApplicationThread(
                        request,
                        cleanupIssue,
                        bridgeTraceObserver,
                        bridgeTraceMetadata),
                    "CleanupFlagDeferred",
                    bridgeTraceObserver,
                    bridgeTraceMetadata)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!LORDETEC.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(ex))
        {
            return DeferredFlagCleanupResult.Faulted(ex);
        }
    }
}
