/*
 * Runs one "fix all" pass over every active review issue in a fixed order: validate the request,
 * build a plan from the active issues, suspend autofocus and publishing, clear review highlights
 * and the CAD selection, then work through the plan. The plan is applied as dismissals, then
 * skips, then the overlap group in one gated CAD operation, then trim/extend chunks that each
 * cross the CAD command gate. Flags collected along the way are cleared in one serialized pass at
 * the end. The view-model fields it toggles, the shared progress tracker and the flag target list
 * tie the steps together. Nested finally blocks restore that state even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Autofix;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// The payload must be a JObject whose "requestId" parses as a GUID, or this throws before
        /// any state changes. Without an editor it returns silently. Exceptions raised after setup
        /// are logged, shown in the editor and traced as a faulted session, not rethrown.
        /// </summary>
        private async Task OnAutoFixAllItems(object requestPayload)
        {
            // A non-JObject payload or a missing key leaves requestId null, and TryParse then
            // fails. Only the format is checked: the original string, not the parsed Guid, is
            // passed on to the session-state updates.
            var requestId = (requestPayload as Newtonsoft.Json.Linq.JObject)?.Value<string>("requestId");
            if (!Guid.TryParse(requestId, out _))
            {
                throw new ArgumentException("Autofix All requires a requestId UUID.", nameof(requestPayload));
            }

            // With no active session, document or editor, the method returns before any trace
            // session, flag or suppression scope is created.
            var autoFixAllSession = LORDETEC.Civil3D.Common.Helpers.CadCommandGate.GetActiveSession();
            var ed = autoFixAllSession?.Document?.Editor;
            if (ed is null)
            {
                return;
            }

            // Each issue is keyed by its candidate so that plan items, which carry only
            // candidates, can be mapped back to issues. Indexer assignment means a candidate equal
            // to an earlier one replaces that entry instead of throwing.
            var issues = _issueStateManager.GetActiveIssues();
            var issuesByCandidate = new Dictionary<BulkAutofixCandidate, GradingElementPreparationStatus>();
            foreach (var issue in issues)
            {
                issuesByCandidate[BuildBulkAutofixCandidate(issue, autoFixAllSession)] = issue;
            }

            // The planner sees only the candidates and the hang-length bounds taken from
            // DocumentManager. It sorts them into dismissals, skips, overlaps and trim/extend
            // chunks.
            var plan = BulkAutofixPlanner.Build(
                issuesByCandidate.Keys,
                new BulkAutofixPlanOptions
                {
                    MinHangLength = Managers.DocumentManager.MinIssueLengthToFlag,
                    MaxHangLength = Managers.DocumentManager.MaxIssueLengthToFlag
                });
            // The dictionary indexer throws KeyNotFoundException if a work item carries a
            // candidate that was not built above.
            Func<BulkAutofixWorkItem, GradingElementPreparationStatus> resolveIssue =
                item => issuesByCandidate[item.Candidate];

            // The summary is written before the empty check, so an empty plan still prints its
            // zero counts.
            ed.WriteMessage(
                $"\n=== AUTO-FIX ALL: {plan.TotalCount} issues " +
                $"({plan.FixableCount} fixable, {plan.Dismissals.Count} dismissable, " +
                $"{plan.TrimExtendChunks.Count} trim/extend chunks) ===\n");
            // An empty plan exits before the tracker or trace session exists, so no progress or
            // completion event is published.
            if (plan.TotalCount == 0)
            {
                return;
            }

            var tracker = new BulkAutofixProgressTracker(plan.TotalCount, TimeSpan.FromMilliseconds(250));
            // Dismissals, the overlap group and trim/extend results all add to this list.
            // Duplicates and blanks are removed before the single cleanup near the end.
            var flagCleanupTargets = new List<(string IssueId, string FlagId)>();
            // The trace session is opened under a synthetic issue with IssueId "bulk", and the
            // plan's counts are its starting payload. The id may come back blank, which the
            // finally block checks before completing or faulting the session.
            var traceSessionId = BeginAutofixTraceSession(
                new GradingElementPreparationStatus
                {
                    IssueId = "bulk",
                    LineId = string.Empty,
                    FlagId = string.Empty,
                    LotLineIssueType = "BulkAutofix",
                    Description = "Fix All"
                },
                "2d_review_autofix_all",
                new Dictionary<string, object?>
                {
                    ["process_type"] = _currentProcessType.ToString(),
                    ["total"] = plan.TotalCount,
                    ["fixable"] = plan.FixableCount,
                    ["dismissable"] = plan.Dismissals.Count,
                    ["overlaps"] = plan.Overlaps.Count,
                    ["trim_extend"] = plan.TrimExtendCount,
                    ["pre_skipped"] = plan.Skipped.Count,
                    ["chunk_count"] = plan.TrimExtendChunks.Count
                });

            // These locals record which setup steps finished, so the finally block undoes only
            // what was started. autofocusWasEnabled is captured before autofocus is forced off so
            // that it can be restored exactly.
            var batchFinalized = false;
            var webViewSuppressed = false;
            var autofocusWasEnabled = _autoFocusEnabled;
            IDisposable? suppression = null;
            Exception? failure = null;
            var chunkNumber = 0;

            try
            {
                try
                {
                    // These are also reset in the inner finally below, autofocus to what it was
                    // before the run. That way they are reset even if ending the publish batch or
                    // cancelling autofocus throws.
                    _bulkAutofixInProgress = true;
                    _autoFocusEnabled = false;
                    _pendingAutofixAutofocusAnchor = null;
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "bulk_focus_suspended",
                        "bulk_autofix",
                        detail: "suspended",
                        payload: new Dictionary<string, object?>
                        {
                            ["autofocus_was_enabled"] = autofocusWasEnabled,
                            ["focused_issue_id"] = _currentFocusedIssueId ?? string.Empty
                        });
                    CancelPendingAutofocusWork(
                        "OnAutoFixAllItems.Start",
                        traceSessionId);
                    BeginAutofixPublishBatch("OnAutoFixAllItems", traceSessionId);
                    // Set only after BeginAutofixPublishBatch returns, so the batch is ended in
                    // the finally block only if it was actually opened.
                    batchFinalized = true;

                    // Bulk publishes a bounded number of geometry changes. Batch signals and
                    // final-publish them once rather than pausing/resuming a watcher per item.
                    EnterWebViewPublishSuppression("OnAutoFixAllItems", traceSessionId);
                    webViewSuppressed = true;
                    // The live-sync suppression handle is disposed in the outer finally, before
                    // the final state publish.
                    suppression = ProjectLayersLiveSyncService.Instance.SuppressNotifications();

                    // Marks trim/extend work as running for the whole run, not per chunk. It is
                    // the first thing cleared in the outer finally.
                    _trimExtendAutofixInProgress = true;
                    MarkAutofixActivity();
                    UpdateAutofixSessionState(true, "batch_running", null, null, traceSessionId, reason: "OnAutoFixAllItems.Start", requestId: requestId);
                    PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                    UnfocusElement("OnAutoFixAllItems.Start");
                    // The highlight cleanup must report Executed. Any other outcome aborts the
                    // whole run before issues are changed, because fixes would otherwise start
                    // with stale review highlights.
                    var cleanupOutcome = await ZoomHelpers.ClearReviewHighlightsAsync(AcDb.ObjectId.Null);
                    // Any outcome other than Executed throws here, which lands in the catch below
                    // and marks the run faulted before any issue is touched.
                    if (cleanupOutcome != CadWorkOutcome.Executed)
                    {
                        throw new InvalidOperationException(
                            $"Pre-autofix highlight cleanup was not completed: {cleanupOutcome}.");
                    }

                    // Unlike the highlight cleanup, a selection clear that does not report
                    // Executed is only traced as "not_cleared" and the run continues.
                    var selectionOutcome = await LORDETEC.Civil3D.Common.Helpers.BulkAutofixSelectionGuard
                        .ClearAsync(autoFixAllSession, "OnAutoFixAllItems.Start");
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "pickfirst_cleared",
                        "bulk_autofix",
                        detail: selectionOutcome == LORDETEC.Civil3D.Common.Helpers.CadWorkOutcome.Executed ? "cleared" : "not_cleared",
                        payload: new Dictionary<string, object?> { ["cad_outcome"] = selectionOutcome.ToString() });

                    foreach (var item in plan.Dismissals)
                    {
                        // Dismissal goes through the issue state manager without CAD work. The
                        // attribute reset and the flag cleanup target are added only when
                        // ResolveIssue reports success. A false return counts as Failed in the
                        // tracker.
                        var issue = resolveIssue(item);
                        var dismissed = _issueStateManager.ResolveIssue(
                            issue.LineId,
                            issue.FlagId,
                            issue.LotLineIssueType,
                            "Manually resolved - flag cleared and issue removed");
                        if (dismissed)
                        {
                            UpdateAttributeToNone(issue);
                            flagCleanupTargets.Add((issue.IssueId, issue.FlagId));
                        }

                        RecordBulkAutofixItem(
                            tracker,
                            traceSessionId,
                            issue,
                            item.Kind,
                            dismissed
                                ? BulkAutofixItemOutcome.Dismissed
                                : BulkAutofixItemOutcome.Failed,
                            dismissed ? "dismissed" : "dismiss_failed");
                    }

                    // Preflight/eligible skips never enter CAD I/O and are final state, not
                    // successful issue preparation.
                    foreach (var item in plan.Skipped)
                    {
                        // Skipped issues are given command status "Error" with a message built
                        // from the skip reason and candidate. In the tracker they count as
                        // Skipped, not Failed.
                        var issue = resolveIssue(item);
                        _issueStateManager.UpdateCommandStatus(
                            issue.LineId,
                            issue.FlagId,
                            issue.LotLineIssueType,
                            "Error",
                            commandSuccess: false,
                            BulkAutofixSkipMessage(item.SkipReason, item.Candidate));
                        RecordBulkAutofixItem(
                            tracker,
                            traceSessionId,
                            issue,
                            item.Kind,
                            BulkAutofixItemOutcome.Skipped,
                            item.SkipReason);
                    }

                    // All overlap issues are fixed together in one gated operation, before any
                    // trim/extend chunk runs.
                    if (plan.Overlaps.Count > 0)
                    {
                        var overlapIssues = plan.Overlaps.Select(resolveIssue).ToList();
                        var overlapGroupRan = false;
                        // RequireQuiescence is passed as the gate policy. The key joins the
                        // session id with an interlocked sequence number, so each enqueue from
                        // this view model gets a distinct key.
                        var overlapOutcome = await CadCommandGate.EnqueueAsyncOperation(
                            autoFixAllSession,
                            $"review-autofix:bulk:overlaps:{autoFixAllSession?.Id ?? string.Empty}:{Interlocked.Increment(ref _reviewCadWorkSequence)}",
                            async _ =>
                            {
                                overlapGroupRan = true;
                                await FixOverlapGroupAsync(overlapIssues, autoFixAllSession, traceSessionId, tracker, flagCleanupTargets).ConfigureAwait(false);
                                return true;
                            },
                            CancellationToken.None,
                            policy: LORDETEC.Civil3D.Common.Helpers.CadWorkPolicy.RequireQuiescence)
                            .ConfigureAwait(false);
                        // An outcome other than Executed aborts the run only if the delegate never
                        // started. Once overlapGroupRan is set, the group has reported its own
                        // results through the tracker, and the run goes on to trim/extend.
                        if (overlapOutcome != CadWorkOutcome.Executed && !overlapGroupRan)
                        {
                            throw new InvalidOperationException(
                                $"Bulk overlap autofix CAD work was not executed: {overlapOutcome}.");
                        }

                        MarkAutofixActivity();
                        PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                        // The session is used without a null check here because ed was read
                        // through it, so it is known non-null at this point.
                        AutofixTraceService.FlushForDocument(autoFixAllSession.Document);
                    }

                    // Every chunk crosses through CadCommandGate. Yield after each chunk
                    // under the one batch publish-suppression scope.
                    for (var start = 0; start < plan.TrimExtendChunks.Count; start++)
                    {
                        // chunkNumber is 1-based and appears in the error message when a chunk's
                        // CAD work does not execute.
                        chunkNumber = start + 1;
                        var chunk = plan.TrimExtendChunks[start];
                        var chunkIssues = chunk.Select(resolveIssue).ToList();
                        // commandByIssue maps each resolved issue to its planned command.
                        // BuildChunkTrimExtendRequest looks the command up when the executor asks
                        // for a request.
                        var commandByIssue = new Dictionary<GradingElementPreparationStatus, string>();
                        foreach (var item in chunk)
                        {
                            commandByIssue[resolveIssue(item)] = item.Command;
                        }

                        var chunkRan = false;
                        var chunkOutcome = await CadCommandGate.EnqueueAsync(
                            autoFixAllSession,
                            $"review-autofix:bulk:trim-extend:{autoFixAllSession?.Id ?? string.Empty}:{Interlocked.Increment(ref _reviewCadWorkSequence)}",
                            doc =>
                            {
                                // Set at delegate entry so that the check after the await can tell
                                // "never ran" apart from "ran and reported an outcome".
                                chunkRan = true;
                                // The chunk runs in one host transaction (BulkTrimExtendExecutor). A fault
                                // that escapes it reports every issue of the chunk as chunk_aborted; each
                                // result then updates its issue, the progress and the flags to clear.
                                IReadOnlyList<BulkTrimExtendItemResult> chunkResults;
                                try
                                {
                                    chunkResults = BulkTrimExtendExecutor.ExecuteChunk(
                                        doc,
                                        chunkIssues,
                                        issue => BuildChunkTrimExtendRequest(issue, commandByIssue),
                                        IsIssueStillActive,
                                        _gradingLotLines.OfType<EdgeWrapperBase>(),
                                        null);
                                }
                                catch (Exception chunkEx) when (!ExceptionHelper.IsCriticalException(chunkEx))
                                {
                                    // Any non-critical fault from ExecuteChunk turns into one
                                    // aborted result per chunk issue, so every issue still reaches
                                    // the tracker and Completed stays consistent with Total.
                                    // Critical exceptions are not caught and escape to the gate.
                                    chunkResults = chunkIssues
                                        .Select(issue => CreateChunkAbortedResult(issue, commandByIssue, chunkEx))
                                        .ToList();
                                }

                                foreach (var chunkResult in chunkResults)
                                {
                                    // Each result updates its issue, the tracker and possibly the
                                    // flag cleanup list, inside the gated delegate.
                                    ApplyBulkTrimExtendResult(chunkResult, traceSessionId, tracker, flagCleanupTargets);
                                }

                                return true;
                            },
                            CancellationToken.None,
                            policy: LORDETEC.Civil3D.Common.Helpers.CadWorkPolicy.RequireQuiescence,
                            falseOutcome: LORDETEC.Civil3D.Common.Helpers.CadWorkOutcome.Failed)
                            .ConfigureAwait(false);
                        // Same rule as the overlap group: a non-Executed outcome aborts the run
                        // only if the delegate was never entered.
                        if (chunkOutcome != CadWorkOutcome.Executed && !chunkRan)
                        {
                            throw new InvalidOperationException(
                                $"Bulk trim/extend autofix CAD work was not executed: {chunkOutcome} (chunk {chunkNumber}).");
                        }

                        MarkAutofixActivity();
                        PublishBulkAutofixProgress(tracker, "running", true, traceSessionId);
                        AutofixTraceService.FlushForDocument(autoFixAllSession.Document);
                        // Yields between chunks so other queued continuations can run before the
                        // next chunk is enqueued.
                        await Task.Yield();
                    }

                    if (flagCleanupTargets.Count > 0)
                    {
                        // Entries with both IssueId and FlagId blank are dropped. Distinct uses
                        // value-tuple equality, so a pair reported twice is cleared once.
                        var targets = flagCleanupTargets
                            .Where(target => !string.IsNullOrWhiteSpace(target.IssueId)
                                || !string.IsNullOrWhiteSpace(target.FlagId))
                            .Distinct()
                            .ToList();

                        // Cleanup goes through the serialized flag-cleanup path bound to this
                        // run's session. A count below the request is only traced as "incomplete"
                        // and does not fail the run.
                        var cleaned = await RunSerializedFlagCleanupAsync(
                            () => ClearFlagTargetsInline(targets),
                            operationName: "ClearBulkAutofixFlags",
                            traceMetadata: new Dictionary<string, object?>
                            {
                                ["flag_count"] = targets.Count,
                                ["cleanup_path"] = "autofix_all_cad_gate"
                            },
                            sessionOverride: autoFixAllSession)
                            .ConfigureAwait(false);
                        RecordAutofixTraceEvent(
                            traceSessionId,
                            "bulk_flag_cleanup_complete",
                            "flag_cleanup",
                            detail: cleaned == targets.Count ? "completed" : "incomplete",
                            payload: new Dictionary<string, object?>
                            {
                                ["requested"] = targets.Count,
                                ["cleared"] = cleaned
                            });
                    }

                    // The resolved count is shown against FixableCount, not TotalCount, because
                    // dismissals and skips are reported separately.
                    ed.WriteMessage($"=== AUTO-FIX ALL DONE: {tracker.Resolved}/{plan.FixableCount} fixable issues resolved, {tracker.Failed} failed, {tracker.Skipped} skipped, {tracker.Dismissed} dismissed ===\n");
                }
                catch (Exception ex)
                {
                    // The exception is kept, not rethrown. It sets finalState to "faulted", faults
                    // the trace session and skips the drawing refresh in the finally block.
                    failure = ex;
                    _logger.LogError($"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(OnAutoFixAllItems)}", "=== FAILED TO AUTO-FIX ALL ISSUES ===", ex, new Dictionary<string, object?>
                    {
                        ["Completed"] = tracker.Completed,
                        ["Total"] = tracker.Total
                    });
                    // Writing to the editor is wrapped so that a UI failure while reporting the
                    // error cannot replace the original exception. Critical exceptions still
                    // propagate.
                    try
                    {
                        ed.WriteMessage($"=== AUTO-FIX ALL FAILED after {tracker.Completed}/{tracker.Total} issues: {ex.Message} ===\n");
                    }
                    catch (Exception uiEx) when (!LORDETEC.Civil3D.Common.Helpers.ExceptionHelper.IsCriticalException(uiEx)) { }
                }
            }
            finally
            {
                // The suppression scopes are unwound before the final publish and progress events,
                // so those events are not swallowed by the suppression they belong to.
                _trimExtendAutofixInProgress = false;
                suppression?.Dispose();
                suppression = null;
                if (webViewSuppressed)
                {
                    ExitWebViewPublishSuppression("OnAutoFixAllItems", traceSessionId);
                }

                var finalState = failure is null ? "completed" : "faulted";
                var finalPayload = new Dictionary<string, object?>
                {
                    ["total"] = tracker.Total,
                    ["completed"] = tracker.Completed,
                    ["resolved"] = tracker.Resolved,
                    ["failed"] = tracker.Failed,
                    ["skipped"] = tracker.Skipped,
                    ["dismissed"] = tracker.Dismissed
                };
                // The state publish is queued only while the view model is not disposed. The final
                // progress event below is published either way.
                if (!_disposed)
                {
                    QueueBackgroundTask(
                        PublishStateAsync("OnAutoFixAllItems", true, true, $"Auto-fix all {finalState}", traceSessionId),
                        "AutofixAllPublish");
                }
                PublishBulkAutofixProgress(tracker, finalState, true, traceSessionId);
                // Completing or faulting the trace session is skipped when its id is blank.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    if (failure is null)
                    {
                        CompleteAutofixTraceSession(traceSessionId, "completed", finalPayload);
                    }
                    else
                    {
                        FaultAutofixTraceSession(traceSessionId, failure, "faulted", finalPayload);
                    }
                }
                // This inner try/finally restores autofocus and the idle session state even if
                // ending the publish batch, cancelling autofocus or refreshing the drawing throws.
                try
                {
                    if (batchFinalized)
                    {
                        await EndAutofixPublishBatchAsync("OnAutoFixAllItems", traceSessionId).ConfigureAwait(false);
                    }

                    // Cleared before pending autofocus work is cancelled. The inner finally clears
                    // it again in case the batch end threw first.
                    _bulkAutofixInProgress = false;
                    CancelPendingAutofocusWork(
                        "OnAutoFixAllItems.End",
                        traceSessionId);
                    // The drawing refresh runs only after a run without failure on a live view
                    // model.
                    if (!_disposed && failure is null)
                    {
                        await ForceDrawingRefreshAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    _bulkAutofixInProgress = false;
                    // Autofocus goes back to its value from before the run rather than to true, so
                    // a user who had it off keeps it off.
                    _autoFocusEnabled = autofocusWasEnabled;
                    // The session returns to "idle" with the same requestId, and the reason
                    // records whether the run completed or faulted.
                    UpdateAutofixSessionState(false, "idle", null, null, traceSessionId, reason: $"OnAutoFixAllItems.{finalState}", requestId: requestId);
                }
            }
        }
    }
}
