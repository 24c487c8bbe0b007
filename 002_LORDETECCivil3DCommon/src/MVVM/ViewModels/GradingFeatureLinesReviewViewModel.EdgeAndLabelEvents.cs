/*
 * Keeps the grading review's issue list, focus and autofocus in step with changes made in the
 * drawing: edge modifications, edge deletions and issue-flag label deletions. Each handler first
 * checks its gates (cleanup, disposal, trim/extend autofix, re-entry) and then takes the shared
 * _isUpdatingFromEvent guard, so an event raised while another handler is still working is dropped
 * rather than queued. Issues are resolved through _issueStateManager, and a deleted edge's flags
 * are removed by queuing deferred cleanup requests. Focus is cleared before autofocus moves on,
 * and the UI is refreshed last. The focus helpers at the end compare the single focused flag id,
 * or the focused issue id, against a given issue or flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Simplified event handler for edge modification events
        /// </summary>
        private void OnEdgeModified(object sender, EdgeModifiedEventArgs e)
        {
            // The disposal check comes before everything else, so events that arrive after
            // teardown are only logged; e may be null at this point, hence the null-conditional
            // chain in the log entry.
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Event received after disposal - ignoring",
                    new Dictionary<string, object> { { "EdgeId", e?.Edge?.ObjectId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            // This is the shared re-entry guard. If another edge or label handler is still
            // running, including an edge deletion whose async completion has not finished, this
            // event is dropped and not replayed later.
            if (_isUpdatingFromEvent)
                return;

            // The guard is set before any work, so events raised synchronously by the cleanup or
            // collection updates below stop at the check above. The finally clears it on every
            // exit, including the NoChange return.
            _isUpdatingFromEvent = true;
            try
            {
                if (e.Edge != null)
                {
                    // Stores the event args on the edge object itself, so code that later receives
                    // only the edge can still read the original and new endpoints and the
                    // modification type.
                    e.Edge.ModifiedEventArgs = e;
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "=== EDGE MODIFIED EVENT RECEIVED IN REVIEW VIEW MODEL ===",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", e.Edge.ObjectId.Handle.Value },
                        { "EdgeType", e.Edge.GetType().Name },
                        { "ModificationType", e.ModificationType },
                        { "IsUpdatingFromEvent", _isUpdatingFromEvent },
                        { "OriginalStartPoint", e.OriginalStartPoint != null ? $"({e.OriginalStartPoint.X:F6}, {e.OriginalStartPoint.Y:F6}, {e.OriginalStartPoint.Z:F6})" : "null" },
                        { "OriginalEndPoint", e.OriginalEndPoint != null ? $"({e.OriginalEndPoint.X:F6}, {e.OriginalEndPoint.Y:F6}, {e.OriginalEndPoint.Z:F6})" : "null" },
                        { "NewStartPoint", e.NewStartPoint != null ? $"({e.NewStartPoint.X:F6}, {e.NewStartPoint.Y:F6}, {e.NewStartPoint.Z:F6})" : "null" },
                        { "NewEndPoint", e.NewEndPoint != null ? $"({e.NewEndPoint.X:F6}, {e.NewEndPoint.Y:F6}, {e.NewEndPoint.Z:F6})" : "null" },
                        { "HasGeometryData", e.OriginalStartPoint != null && e.OriginalEndPoint != null && e.NewStartPoint != null && e.NewEndPoint != null }
                    });

                // Log geometry changes for debugging
                if (e.OriginalStartPoint != null && e.OriginalEndPoint != null &&
                    e.NewStartPoint != null && e.NewEndPoint != null)
                {
                    var startPointChange = Math.Sqrt(
                        Math.Pow(e.NewStartPoint.X - e.OriginalStartPoint.X, 2) +
                        Math.Pow(e.NewStartPoint.Y - e.OriginalStartPoint.Y, 2) +
                        Math.Pow(e.NewStartPoint.Z - e.OriginalStartPoint.Z, 2));

                    // Same distance for the end point. Together with the start distance it only
                    // feeds the diagnostic log below.
                    var endPointChange = Math.Sqrt(
                        Math.Pow(e.NewEndPoint.X - e.OriginalEndPoint.X, 2) +
                        Math.Pow(e.NewEndPoint.Y - e.OriginalEndPoint.Y, 2) +
                        Math.Pow(e.NewEndPoint.Z - e.OriginalEndPoint.Z, 2));

                    // The "changed significantly" values compare each distance with
                    // DocumentManager.GlobalEqualPointTolerance for diagnostics only. The switch
                    // below branches on ModificationType alone, so an edge that moved less than
                    // the tolerance is still processed as modified.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "=== GEOMETRY CHANGE ANALYSIS IN VIEW MODEL ===",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", e.Edge.ObjectId.Handle.Value },
                            { "StartPointChangeDistance", startPointChange },
                            { "EndPointChangeDistance", endPointChange },
                            { "StartPointChangedSignificantly", startPointChange > DocumentManager.GlobalEqualPointTolerance },
                            { "EndPointChangedSignificantly", endPointChange > DocumentManager.GlobalEqualPointTolerance },
                            { "GlobalTolerance", DocumentManager.GlobalEqualPointTolerance },
                            { "TotalGeometricChange", startPointChange + endPointChange }
                        });
                }

                // Handle undo specially - don't touch issues, flags will restore via label events
                switch (e.ModificationType)
                {
                    // CleanupFlagsForEdgeModification is not called here, so issue state is left
                    // as it is, and no viewer refresh is scheduled. Only the shared RefreshUI
                    // after the switch runs.
                    case "Undo":
                        // Undo - just update the edge collections, don't touch issues or flags
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Undo detected - updating edge collection only, individual flags will restore via label events",
                            new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });

                        UpdateEdgeInCollection(e.Edge, false); // false = don't update predicted connections during undo
                        break;

                    // Flag cleanup runs before the collection update, and the viewer refresh is
                    // scheduled last, once the collection holds the modified edge with its
                    // predicted connections recomputed.
                    case "Modified":
                        // Simple case - existing edge was modified (drag operations only)
                        // Undo operations are now handled by the "Undo" case above
                        CleanupFlagsForEdgeModification(e.Edge, e.ModificationType);
                        UpdateEdgeInCollection(e.Edge, true);

                        ScheduleManualEdgeModifiedViewerRefresh(e.Edge, e.ModificationType);

                        // Note: Regular modification events for drags still use RefreshUI
                        // to ensure proper UI updates for interactive operations
                        break;

                    // Returning from inside the try still runs the finally, which releases the
                    // guard, but the RefreshUI call after the switch is skipped.
                    case "NoChange":
                        // Skip processing for NoChange events - no actual modification occurred
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "No change detected - skipping all processing",
                            new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });
                        return;

                    // Performs the same three steps as "Modified" and differs only in its log
                    // entry. Because the C# string switch is case-sensitive, a value such as
                    // "modified" also lands here.
                    default:
                        // Unknown modification type - clean up conservatively and refresh
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeModified", "Unknown modification type - applying conservative cleanup",
                            new Dictionary<string, object>
                            {
                                { "EdgeId", e.Edge.ObjectId.Handle.Value },
                                { "ModificationType", e.ModificationType }
                            });

                        CleanupFlagsForEdgeModification(e.Edge, e.ModificationType);
                        UpdateEdgeInCollection(e.Edge, true);

                        ScheduleManualEdgeModifiedViewerRefresh(e.Edge, e.ModificationType);
                        break;
                }

                // Refresh the UI unless disposed
                if (!_disposed && !_trimExtendAutofixInProgress) // Suppress this refresh during the trim/extend autofix run.
                {
                    // The reason text is the lower-cased type; for example, "Modified" gives "Edge
                    // modified". Disposal is checked again because the steps above may have run
                    // for some time.
                    RefreshUI($"Edge {e.ModificationType.ToLower()}");
                }
            }
            finally
            {
                // Clearing the guard in finally means an exception in any step cannot leave it
                // set. A guard left set would make every later edge and label event return
                // silently.
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// Simplified event handler for edge deletion events
        /// </summary>
        private void OnEdgeDeleted(object sender, EdgeEventArgs e)
        {
            // Same disposal gate as OnEdgeModified: late events are only logged, with null-safe
            // access to e.
            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Event received after disposal - ignoring",
                    new Dictionary<string, object> { { "EdgeId", e?.Edge?.ObjectId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            if (_isUpdatingFromEvent)
                return;

            // Unlike OnEdgeModified there is no finally here. On success the guard stays set until
            // CompleteEdgeDeletedAsync finishes, so edge and label events fired while the JSON
            // write is pending are dropped. Only the catch below clears it early.
            _isUpdatingFromEvent = true;
            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Edge manually deleted - resolving all associated issues",
                    new Dictionary<string, object> { { "EdgeId", e.Edge.ObjectId.Handle.Value } });

                // The handle's string form serves as the edge key in logs and is passed to the
                // async completion. Issue matching uses DtoHandleMatchesEdge instead.
                var edgeId = e.Edge.ObjectId.Handle.ToString();

                // STEP: Find active issues whose LineId matches the deleted edge's handle.
                // Match by handle (not the managed edge wrapper) because the wrapper's ObjectIdValue may
                // be stale after a sweep-qualification delete-and-recreate operation changes the entity handle.
                var issuesForDeletedEdge = _issueStateManager.GetActiveIssues()
                    .Where(i => e.Edge != null && EdgeWrapperBase.DtoHandleMatchesEdge(i.LineId, e.Edge))
                    .ToList();

                // The matches were materialized with ToList before any issue is resolved, so the
                // loop below walks a fixed snapshot even if resolving changes what GetActiveIssues
                // returns.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Found active issues for deleted edge",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeId },
                        { "ActiveIssuesCount", issuesForDeletedEdge.Count },
                        { "IssueIds", string.Join(", ", issuesForDeletedEdge.Select(i => i.IssueId)) }
                    });

                // Capture whether focus is currently on ANY issue flag BEFORE resolving
                bool wasAnyIssueFocused = false;
                string wasAnyIssueFocusedIssueId = null;
                // Focus is checked before anything is resolved or queued for cleanup. The search
                // stops at the first match, since _focusedFlagObjectId holds a single flag. If no
                // flag is focused, or the id is invalid, no issue is tested.
                if (_focusedFlagObjectId != ObjectId.Null && _focusedFlagObjectId.IsValid)
                {
                    foreach (var issue in issuesForDeletedEdge)
                    {
                        if (IsFocusedOnIssueFlag(issue.FlagId))
                        {
                            wasAnyIssueFocused = true;
                            wasAnyIssueFocusedIssueId = issue.IssueId;
                            break;
                        }
                    }
                }

                // If the focused issue has no id, fall back to the currently focused issue id as the autofocus anchor
                if (wasAnyIssueFocused && string.IsNullOrEmpty(wasAnyIssueFocusedIssueId))
                {
                    // Used when the focused issue carries a null or empty IssueId: the view
                    // model's current focused issue id becomes the anchor that autofocus advances
                    // from. It can itself be null.
                    wasAnyIssueFocusedIssueId = _currentFocusedIssueId;
                }

                // Resolve all issues for the deleted edge and unfocus if needed
                foreach (var issue in issuesForDeletedEdge)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "STEP 1: Processing issue for deleted edge",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "IssueId", issue.IssueId },
                            { "IssueType", issue.LotLineIssueType },
                            { "FlagId", issue.FlagId }
                        });

                    // ResolveIssue is keyed by line, flag and issue type and reports success as a
                    // bool. A false result queues no flag cleanup, and that outcome is only
                    // logged.
                    var didResolve = _issueStateManager.ResolveIssue(
                        issue.LineId,
                        issue.FlagId,
                        issue.LotLineIssueType,
                        "Edge manually deleted");

                    // Queue a deferred flag cleanup so the AutoCAD flag geometry is deleted.
                    if (didResolve)
                    {
                        // Each request carries the resolved issue, the reason and source name, the
                        // active autofix trace session id, and whether focus was on one of this
                        // edge's flags.
                        QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                            issue,
                            "Edge manually deleted",
                            "OnEdgeDeleted",
                            _activeAutofixTraceSessionId,
                            wasAnyIssueFocused));
                    }

                    // DeferredCleanupQueued and IssueResolved log the same boolean, because
                    // cleanup is queued exactly when resolution succeeds.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Issue resolution result",
                        new Dictionary<string, object>
                        {
                            { "EdgeId", edgeId },
                            { "IssueId", issue.IssueId },
                            { "IssueType", issue.LotLineIssueType },
                            { "FlagId", issue.FlagId },
                            { "DeferredCleanupQueued", didResolve },
                            { "IssueResolved", didResolve }
                        });
                }

                // Unfocus if focus was on an issue flag of the deleted edge when this operation started.
                if (wasAnyIssueFocused)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "A focused issue was on the deleted edge - unfocusing and jumping to next issue",
                        new Dictionary<string, object> { { "EdgeId", edgeId }, { "AutoFocusEnabled", _autoFocusEnabled } });

                    // Focus is cleared before autofocus moves on, so the advance never starts from
                    // a flag whose issue was just resolved. If autofocus is off, focus is simply
                    // cleared and nothing else gets focus.
                    UnfocusElement(caller: "OnEdgeDeleted");

                    // Advance to the next issue if autofocus is enabled
                    // This ensures focus doesn't vanish when the focused issue disappears
                    if (_autoFocusEnabled)
                    {
                        // The anchor is the focused issue's id, or the fallback chosen above.
                        // After that, the edge is removed from the managed collection, and the
                        // completion task is started and discarded with _. The task releases the
                        // guard once the JSON update has been awaited.
                        TriggerAutofixChainAutofocus(
                            wasAnyIssueFocusedIssueId);
                    }
                }

                // Remove the edge from the managed collection
                RemoveEdgeFromCollection(e.Edge);

                // Update the issue JSON before the refresh so the dependent-issue count
                // in the issues panel is current.
                _ = CompleteEdgeDeletedAsync(
                    edgeId,
                    issuesForDeletedEdge.Count,
                    wasAnyIssueFocused);

            }
            catch
            {
                // Only exceptions thrown before the completion task is created land here.
                // Exceptions inside an async method are captured in its task, so failures of
                // CompleteEdgeDeletedAsync never reach this catch. The guard is released before
                // rethrowing so later events are not blocked.
                _isUpdatingFromEvent = false;
                throw;
            }
        }

        /// <summary>
        /// Completes the edge-deletion UI update after the issue JSON file has been
        /// refreshed. Awaits the JSON write directly so the dependent-issue count in
        /// the panel is current when RefreshUI fires.
        /// </summary>
        private async Task CompleteEdgeDeletedAsync(
            string edgeId,
            int resolvedIssuesCount,
            bool wasAnyIssueFocused)
        {
            // The caller discards this task, so failures have to be handled here or they would go
            // unobserved. Exceptions that ExceptionHelper.IsCriticalException accepts bypass the
            // catch and end up in the discarded task.
            try
            {
                await UpdateJsonDataAsync("OnEdgeDeleted");

                // Disposal is rechecked after the await because the view model may have been
                // disposed while the JSON write was pending.
                if (!_disposed)
                {
                    RefreshUI("Edge manually deleted - issues resolved");
                }

                // Both counts are the number of issues matched to the deleted edge, not the number
                // ResolveIssue accepted.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnEdgeDeleted", "Completed processing manual edge deletion",
                    new Dictionary<string, object>
                    {
                        { "EdgeId", edgeId },
                        { "ResolvedIssuesCount", resolvedIssuesCount },
                        { "DeferredCleanupRequests", resolvedIssuesCount },
                        { "WasAnyIssueFocused", wasAnyIssueFocused }
                    });
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // A failed JSON update is logged and not rethrown. The UI refresh is skipped in
                // that case, but the edge has already been removed and its issues resolved.
                _logger.LogError("SimplifiedGradingReviewViewModel.CompleteEdgeDeletedAsync",
                    "Could not persist the managed edge-deletion update", ex,
                    new Dictionary<string, object> { { "EdgeId", edgeId } });
            }
            finally
            {
                // This is where the guard taken by OnEdgeDeleted is normally released, whether the
                // write succeeded, failed and was logged, or threw an exception the filter let
                // through.
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// Handles deletion of an issue-flag label. The label's handle string is the flag key, and
        /// the active issue whose FlagId equals it is resolved. The handler then clears focus from
        /// the deleted flag and may advance autofocus, unless a deferred flag cleanup for that flag
        /// is in progress.
        /// </summary>
        private void OnLabelDeleted(object sender, LabelDeletedEventArgs e)
        {
            // CRITICAL FIX: Ignore events during cleanup
            if (_isCleaningUp)
            {
                // The cleanup flag is tested before disposal, so label deletions caused by the
                // view model's own cleanup are ignored even before it is marked disposed.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                    "Event received during cleanup - ignoring (brute force flag)",
                    new Dictionary<string, object> { { "LabelId", e?.LabelId.Handle.ToString() ?? "null" }, { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" }, { "IsCleaningUp", _isCleaningUp } });
                return;
            }

            if (_disposed)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Event received after disposal - ignoring",
                    new Dictionary<string, object> { { "LabelId", e?.LabelId.Handle.ToString() ?? "null" }, { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" }, { "Disposed", _disposed } });
                return;
            }

            // During a trim/extend autofix run, label deletions are skipped entirely, not
            // deferred. Any issue tied to such a flag is left for that run to handle.
            if (_trimExtendAutofixInProgress)
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelDeleted",
                    "Skipping OnLabelDeleted during trim/extend autofix",
                    new Dictionary<string, object>
                    {
                        { "LabelId", e?.LabelId.Handle.ToString() ?? "null" },
                        { "EdgeId", e?.EdgeId.Handle.ToString() ?? "null" }
                    });
                return;
            }

            // Re-entry is checked before throttling, so an event dropped here does not count
            // toward the throttle state.
            if (_isUpdatingFromEvent)
                return;

            // Add null check for event args
            if (e == null)
            {
                // Reached only when none of the earlier gates fired. Those gates use e?., so a
                // null e passes through them to this point.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                    "CRITICAL: Event args are null - this should never happen", null, null);
                return;
            }

            // Enhanced null checking for event args
            if (e.LabelId == ObjectId.Null || !e.LabelId.IsValid)
            {
                // The label id must be non-null and valid because its handle string becomes the
                // flag key used to find the issue.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                    "CRITICAL: LabelId is null or invalid", null,
                    new Dictionary<string, object>
                    {
                        { "LabelIdIsNull", e.LabelId == ObjectId.Null },
                        { "LabelIdIsValid", e.LabelId.IsValid },
                        { "EdgeId", e.EdgeId.IsNull ? "null" : e.EdgeId.Handle.ToString() },
                        { "AttributeType", e.AttributeType.ToString() }
                    });
                return;
            }

            if (e.EdgeId == ObjectId.Null || !e.EdgeId.IsValid)
            {
                // The edge id is also required, although issue matching uses only the flag key.
                // Its handle string appears in the failure and no-match logs.
                _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                    "CRITICAL: EdgeId is null or invalid", null,
                    new Dictionary<string, object>
                    {
                        { "LabelId", e.LabelId.Handle.Value },
                        { "EdgeIdIsNull", e.EdgeId == ObjectId.Null },
                        { "EdgeIdIsValid", e.EdgeId.IsValid },
                        { "AttributeType", e.AttributeType.ToString() }
                    });
                return;
            }

            // The flag key is the label handle's string form. It is compared with issue FlagId
            // values using ordinal, case-sensitive equality.
            var flagId = e.LabelId.Handle.ToString();
            var edgeIdStr = e.EdgeId.Handle.ToString();

            // Check if we should process this event
            if (ShouldThrottleEvent(_lastLabelDeletedEvents, e.LabelId.Handle.ToString(), "OnLabelDeleted"))
                return;

            // An event for which ShouldThrottleEvent returns true, keyed by label handle in
            // _lastLabelDeletedEvents, exits before the guard is set, so a throttled event leaves
            // no state behind.
            _isUpdatingFromEvent = true;
            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Flag manually deleted - resolving associated issue",
                    new Dictionary<string, object>
                    {
                        { "LabelId", e.LabelId.Handle.Value },
                        { "EdgeId", e.EdgeId.Handle.Value },
                        { "AttributeType", e.AttributeType.ToString() },
                        { "FlagId", flagId },
                        { "EdgeIdString", edgeIdStr }
                    });

                // Determine the issue type based on the process type
                var issueType = DetermineIssueTypeFromProcessType(e.AttributeType);
                // issueType only appears in the no-match log below; resolution uses the matched
                // issue's own LotLineIssueType. The deferred-cleanup state is read once here, and
                // every later decision uses that snapshot.
                var deferredFlagCleanupActive = IsDeferredFlagCleanupActive(flagId);

                // CRITICAL FIX: Check if the deleted flag was the focused element BEFORE resolving the issue
                // This must happen first to prevent OnDependentIssueResolved from trying to focus the flag
                bool wasFocusedOnDeletedFlag = SafeFocusedFlagEquals(e.LabelId);

                // Find and resolve the associated issue
                var associatedIssue = _issueStateManager.GetActiveIssues()
                    .FirstOrDefault(i => i.FlagId == flagId);

                // With no active issue for this flag, the manager is still asked to resolve by
                // flag id alone. Its result is ignored, and control falls through to the no-issue
                // path after the block below.
                if (associatedIssue == null)
                {
                    _issueStateManager.ResolveActiveIssueByFlagId(flagId, "Flag manually deleted");
                }

                // The first active issue with this FlagId is taken. If several share the flag,
                // only that one is resolved.
                if (associatedIssue != null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Found issue for deleted flag",
                        new Dictionary<string, object>
                        {
                            { "IssueId", associatedIssue.IssueId },
                            { "FlagId", flagId },
                            { "IssueType", associatedIssue.LotLineIssueType },
                            { "WasCurrentlyFocused", wasFocusedOnDeletedFlag },
                            { "DeferredCleanupInProgress", deferredFlagCleanupActive }
                        });

                    // Resolve the specific issue
                    if (_issueStateManager.ResolveIssue(
                        associatedIssue.LineId,
                        associatedIssue.FlagId,
                        associatedIssue.LotLineIssueType,
                        "Flag manually deleted"))
                    {
                        // Everything from here to the return runs only when ResolveIssue accepted
                        // the resolution.
                        _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Successfully resolved issue for manually deleted flag",
                            new Dictionary<string, object>
                            {
                                { "IssueId", associatedIssue.IssueId },
                                { "FlagId", flagId },
                                { "IssueType", associatedIssue.LotLineIssueType }
                            });

                        // Determine if we should advance autofocus (even when no element is focused)
                        var pendingAnchorMatchesResolvedIssue =
                            !string.IsNullOrEmpty(_pendingAutofixAutofocusAnchor) &&
                            string.Equals(
                                associatedIssue.IssueId,
                                _pendingAutofixAutofocusAnchor,
                                StringComparison.OrdinalIgnoreCase);
                        // Example: autofocus on, no deferred cleanup, the flag not focused, and
                        // _pendingAutofixAutofocusAnchor equal to this IssueId ignoring case: the
                        // advance happens. An active deferred cleanup for the flag blocks the
                        // advance whatever the focus state, and that suppression is traced below.
                        var shouldAdvanceAutofocus =
                            _autoFocusEnabled &&
                            !deferredFlagCleanupActive &&
                            (wasFocusedOnDeletedFlag || pendingAnchorMatchesResolvedIssue);

                        // CRITICAL FIX: Unfocus the deleted flag BEFORE advancing autofocus
                        // This prevents OnDependentIssueResolved from trying to focus the deleted flag
                        if (wasFocusedOnDeletedFlag)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                                "Deleted flag was focused - unfocusing before autofocus advance",
                                new Dictionary<string, object>
                                {
                                    { "FlagId", flagId },
                                    { "IssueId", associatedIssue.IssueId },
                                    { "AutoFocusEnabled", _autoFocusEnabled }
                                });
                            // Focus is cleared whenever the deleted flag was focused, even if
                            // autofocus is off or suppressed. Only the advance depends on
                            // shouldAdvanceAutofocus.
                            UnfocusElement(caller: "OnLabelDeleted");
                        }

                        if (deferredFlagCleanupActive)
                        {
                            // Records that the advance was held back for this flag. A null IssueId
                            // is written as an empty string so the payload has no null values.
                            RecordAutofixUiTraceEvent(
                                _activeAutofixTraceSessionId,
                                "autofocus_cleanup_bounce_suppressed",
                                stage: "post_fix_autofocus",
                                outcome: "suppressed",
                                payload: new Dictionary<string, object>
                                {
                                    { "flag_id", flagId },
                                    { "issue_id", associatedIssue.IssueId ?? string.Empty },
                                    { "source", "OnLabelDeleted.ResolvedIssue" }
                                });
                        }

                        if (shouldAdvanceAutofocus)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted",
                                "Advancing autofocus after issue resolved",
                                new Dictionary<string, object>
                                {
                                    { "FlagId", flagId },
                                    { "IssueId", associatedIssue.IssueId },
                                    { "WasCurrentlyFocused", wasFocusedOnDeletedFlag },
                                    { "PendingAutofixAnchor", pendingAnchorMatchesResolvedIssue }
                                });
                            // The resolved issue's id is the anchor that autofocus advances from.
                            RequestAutofixAutofocusAdvance(
                                associatedIssue.IssueId,
                                "OnLabelDeleted.ResolvedIssue");
                        }

                        // Refresh UI after resolving the issue
                        if (!_disposed)
                        {
                            // RefreshUI runs only on this success path. The failed-resolution path
                            // and the no-issue path return without refreshing.
                            RefreshUI("Flag manually deleted - issue resolved");
                        }

                        // Returning here still runs the finally, which releases the guard.
                        return; // Early return since we've handled the issue resolution
                    }
                    else
                    {
                        // When resolution fails, the failure is only logged. Focus is not cleared,
                        // even if the deleted flag was focused, and no autofocus or refresh
                        // follows.
                        _logger.LogError("SimplifiedGradingReviewViewModel.OnLabelDeleted", "Failed to resolve issue for manually deleted flag",
                            null,
                            new Dictionary<string, object> { { "FlagId", flagId }, { "IssueType", associatedIssue.LotLineIssueType }, { "EdgeId", edgeIdStr } });
                        return;
                    }
                }

                // If no active issue was found for the deleted flag, avoid resolving unrelated issues on the same line.
                _logger.LogOperation("SimplifiedGradingReviewViewModel.OnLabelDeleted", "No active issue found for deleted flag - not resolving other issues on same lot line",
                    new Dictionary<string, object> { { "FlagId", flagId }, { "IssueType", issueType }, { "EdgeId", edgeIdStr }, { "DeferredCleanupInProgress", deferredFlagCleanupActive } });

                // A pending autofix anchor asks for a fallback advance only when no deferred
                // cleanup is running for this flag.
                var pendingAnchorNeedsFallbackAdvance =
                    !deferredFlagCleanupActive &&
                    !string.IsNullOrEmpty(_pendingAutofixAutofocusAnchor);

                // This branch runs if the deleted flag was focused, whatever the autofocus
                // setting, or if autofocus is on and the pending anchor qualifies. A focused flag
                // enters it even while a deferred cleanup is active.
                if (wasFocusedOnDeletedFlag ||
                    (_autoFocusEnabled && pendingAnchorNeedsFallbackAdvance))
                {
                    // The anchor is read before UnfocusElement runs. ?? prefers the current
                    // focused issue id whenever it is non-null. For example, current id "" with
                    // pending anchor "X" yields "", and the advance check below then fails.
                    var fallbackAnchor = _currentFocusedIssueId ?? _pendingAutofixAutofocusAnchor;

                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelDeleted",
                        "Deleted flag resolved without active issue row - advancing autofocus",
                        new Dictionary<string, object>
                        {
                            { "FlagId", flagId },
                            { "AnchorIssueId", fallbackAnchor ?? "none" },
                            { "WasCurrentlyFocused", wasFocusedOnDeletedFlag },
                            { "AutoFocusEnabled", _autoFocusEnabled }
                        });

                    if (wasFocusedOnDeletedFlag)
                    {
                        UnfocusElement(caller: "OnLabelDeleted.Fallback");
                    }

                    // The advance needs autofocus on and a non-empty anchor. Otherwise this branch
                    // only clears focus.
                    if (_autoFocusEnabled && !string.IsNullOrEmpty(fallbackAnchor))
                    {
                        RequestAutofixAutofocusAdvance(
                            fallbackAnchor,
                            "OnLabelDeleted.ResolvedWithoutActiveIssue");
                    }
                }
                else if (deferredFlagCleanupActive)
                {
                    // The suppression is traced only when neither focus nor a fallback advance
                    // applied and a deferred cleanup for this flag is active.
                    RecordAutofixUiTraceEvent(
                        _activeAutofixTraceSessionId,
                        "autofocus_cleanup_bounce_suppressed",
                        stage: "post_fix_autofocus",
                        outcome: "suppressed",
                        payload: new Dictionary<string, object>
                        {
                            { "flag_id", flagId },
                            { "issue_id", string.Empty },
                            { "source", "OnLabelDeleted.ResolvedWithoutActiveIssue" }
                        });
                }
            }
            finally
            {
                // The guard is released on every path after it was set, including both early
                // returns in the resolved-issue block.
                _isUpdatingFromEvent = false;
            }
        }

        /// <summary>
        /// Safely compares the currently focused ObjectId with the provided target ObjectId.
        /// Handles cleanup/transactions gracefully.
        /// </summary>
        private bool SafeFocusedFlagEquals(ObjectId targetId)
        {
            // Any exception is treated as "not equal", so a failing id check never aborts the
            // calling handler.
            try
            {
                // Both ids must be non-null, valid and not erased; otherwise the result is false
                // without comparing anything.
                if (_focusedFlagObjectId == ObjectId.Null || !_focusedFlagObjectId.IsValid || _focusedFlagObjectId.IsErased)
                    return false;

                if (targetId == ObjectId.Null || !targetId.IsValid || targetId.IsErased)
                    return false;

                // Handle values are compared rather than ObjectId instances.
                return _focusedFlagObjectId.Handle.Value == targetId.Handle.Value;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Turns the hex flag id into an ObjectId through ObjectHelpers.TryGetObjectIdFromHandle
        /// and compares it with the focused flag id. A string that cannot be converted gives false.
        /// Unlike SafeFocusedFlagEquals, the target's erased state is not checked, and any
        /// exception gives false.
        /// </summary>
        private bool IsFocusedOnIssueFlag(string flagIdHex)
        {
            try
            {
                // no focus => not on this flag
                if (_focusedFlagObjectId == ObjectId.Null || !_focusedFlagObjectId.IsValid || _focusedFlagObjectId.IsErased)
                    return false;

                // convert the hex string into an ObjectId safely
                if (!ObjectHelpers.TryGetObjectIdFromHandle(flagIdHex, out var targetId))
                    return false;

                // compare ObjectIds instead of Handle.Value's
                return targetId == _focusedFlagObjectId;
            }
            catch (System.Exception)
            {
                // be conservative: treat exceptions as "not focused"
                return false;
            }
        }

        /// <summary>
        /// The focused issue id is matched first, ignoring case, and the flag is checked only if
        /// that fails. For example, focused id "abc" matches an issue "ABC" even when a different
        /// flag is focused. A null issue is never focused.
        /// </summary>
        private bool IsFocusedOnIssue(GradingElementPreparationStatus issue)
        {
            if (issue == null)
                return false;

            // IssueId is the most reliable rendering key, but still verify flag focus so
            // DOM state cannot make Civil 3D focus a different row/CAD flag than the user saw.
            if (!string.IsNullOrEmpty(_currentFocusedIssueId) &&
                string.Equals(_currentFocusedIssueId, issue.IssueId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsFocusedOnIssueFlag(issue.FlagId);
        }

        /// <summary>
        /// Clears focus only when IsFocusedOnIssue reports focus on this issue; otherwise it logs
        /// the skip and returns. A null issue does nothing.
        /// </summary>
        private void UnfocusIfFocusedOnIssue(GradingElementPreparationStatus issue, string caller)
        {
            if (issue == null)
                return;

            var wasFocusedOnIssue = IsFocusedOnIssue(issue);
            if (!wasFocusedOnIssue)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusIfFocusedOnIssue",
                    "Skipping unfocus - no focus on resolved issue",
                    new Dictionary<string, object>
                    {
                        { "Caller", caller },
                        { "IssueId", issue.IssueId },
                        { "FlagId", issue.FlagId },
                        { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" }
                    });
                return;
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.UnfocusIfFocusedOnIssue",
                "Unfocusing resolved issue",
                new Dictionary<string, object>
                {
                    { "Caller", caller },
                    { "IssueId", issue.IssueId },
                    { "FlagId", issue.FlagId },
                    { "FocusedOnIssue", wasFocusedOnIssue }
                });

            // Unlike the handlers above, the issue id is passed along with the caller name.
            UnfocusElement(caller, issue.IssueId);
        }
    }
}
