/*
 * Watches CAD commands on one document and tracks which edges tied to active issues a manual edit
 * touches. The command start, end and cancel/fail handlers sort each command into manual edit,
 * view navigation or programmatic focus zoom, and record breadcrumbs and trace events for it. For
 * a manual edit, a per-command trace hooks the document database's object events and counts events
 * on candidate edges. The first candidate event subscribes an application Idle handler once per
 * trace. When the command ends, is cancelled or fails, the trace is detached, snapshotted and
 * reset, and a reconcile is scheduled. All `_manualCadActive*` state is read and written under
 * `_manualCadActiveCommandTraceLock`.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.Settings;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ApCad = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel
    {
        #region Manual CAD Command Reconcile
        /// <summary>
        /// Removes the four command handlers from the document stored when they were subscribed,
        /// not the current active document, so they come off the same document they were added to.
        /// Any running trace is stopped first, which also releases its database and Idle handlers.
        /// Any exception is logged and not rethrown.
        /// </summary>
        private void UnsubscribeFromManualCadCommandEvents()
        {
            try
            {
                // Copied to a local so the null check and every removal use one reference, and so
                // the log can still report whether a document existed after the field is cleared.
                var doc = _manualCadCommandEventDocument;
                if (doc != null)
                {
                    // The outcome "unsubscribe" is recorded with no command name. If no trace is
                    // running, this call returns without doing anything.
                    StopManualCadActiveCommandTrace(doc, "unsubscribe", null);
                    doc.CommandWillStart -= OnManualCadEditCommandWillStart;
                    doc.CommandEnded -= OnManualCadEditCommandEnded;
                    // One handler serves both the cancelled and failed events, so it has to be
                    // removed from both.
                    doc.CommandCancelled -= OnManualCadEditCommandCancelledOrFailed;
                    doc.CommandFailed -= OnManualCadEditCommandCancelledOrFailed;
                }

                // Cleared even when no document was stored, so the subscription state always ends
                // up reset.
                _manualCadCommandEventDocument = null;
                _manualCadCommandEventsSubscribed = false;

                _logger.LogOperation(
                    $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(UnsubscribeFromManualCadCommandEvents)}",
                    "Unsubscribed from manual CAD edit command events",
                    new Dictionary<string, object>
                    {
                        { "HadDocument", doc != null }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(UnsubscribeFromManualCadCommandEvents)}",
                    "Error while unsubscribing from manual CAD edit command events",
                    ex);
            }
        }

        /// <summary>
        /// Sorts the starting command, then clears the undo/redo autofocus hold unless the command
        /// is undo/redo or the focus zoom. A ZOOM counts as programmatic focus only when
        /// ZoomHelpers holds a pending instance for this CAD session. A user view-navigation
        /// command advances the view interaction sequence and cancels pending autofocus. Only a
        /// manual edit command starts the database trace.
        /// </summary>
        private void OnManualCadEditCommandWillStart(object sender, CommandEventArgs e)
        {
            // A null argument gives an empty name, which then flows through every classifier and
            // the undo/redo check.
            var commandName = e?.GlobalCommandName ?? string.Empty;
            var normalizedCommandName = NormalizeCadCommandName(commandName);
            var isManualEditCommand = IsManualCadEditCommand(commandName);
            var isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            if (!DocumentManager.IsUndoOrRedoCommand(commandName)
                && !string.Equals(normalizedCommandName, "CFB_REVIEW_FOCUS_ZOOM", StringComparison.OrdinalIgnoreCase))
            {
                // A new review navigation/edit command owns the sticky user-wait hold only if
                // it is not already a restore/undo/focus command. Otherwise Undo/focus commands
                // can clear their own flag immediately in CommandWillStart before restore work runs.
                _holdAutofocusAfterUndoRedo = false;
            }

            // Prefers the raising document and falls back to the stored subscription document when
            // the sender is not a `Document`.
            var doc = sender as Document ?? _manualCadCommandEventDocument;
            var liveDocSessionForBreadcrumb = TryGetCadSessionForBreadcrumb(doc);
            // Read with `Volatile` because the sequence is also changed through `Interlocked`. It
            // is bumped only below, for user navigation, so breadcrumbs for other commands report
            // the latest value unchanged.
            var viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            // Short-circuit: only a normalized ZOOM queries ZoomHelpers, keyed by the session id,
            // which may be null. When no pending instance is found, the out id stays 0 and the
            // command is treated as a user ZOOM.
            var isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                                                 && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(
                                                     liveDocSessionForBreadcrumb?.Id,
                                                     out programmaticFocusCommandInstanceId);
            // Only user navigation reaches this branch. The sequence goes up atomically, for
            // example from 4 to 5, and the breadcrumb below reports 5. Pending autofocus work is
            // cancelled with zoom operations invalidated, tagged with the command name.
            if (isViewNavigationCommand && !isProgrammaticFocusViewCommand)
            {
                viewInteractionSequence = Interlocked.Increment(ref _manualCadViewInteractionSequence);
                CancelPendingAutofocusWork(
                    $"ManualViewNavigation.{normalizedCommandName}",
                    invalidateZoomOperations: true);
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-started",
                    TryGetCadSessionForBreadcrumb(doc),
                    "review-view-navigation",
                    "started",
                    new Dictionary<string, object>
                    {
                        { "commandName", commandName },
                        { "normalizedCommandName", normalizedCommandName },
                        { "viewInteractionSequence", viewInteractionSequence },
                        { "isProgrammaticFocusViewCommand", isProgrammaticFocusViewCommand },
                        { "programmaticFocusCommandInstanceId", programmaticFocusCommandInstanceId },
                        { "focusedIssueId", _currentFocusedIssueId ?? string.Empty },
                        { "processType", _currentProcessType.ToString() },
                        { "autoFocusEnabled", _autoFocusEnabled }
                    },
                    captureCadState: true);
            }
            else if (isProgrammaticFocusViewCommand)
            {
                // A programmatic focus zoom leaves the sequence and pending autofocus untouched
                // and only records a breadcrumb tagged "started_programmatic_focus". This branch
                // is reached whenever the ZOOM matched ZoomHelpers, even if ZOOM is not classified
                // as view navigation.
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-started",
                    TryGetCadSessionForBreadcrumb(doc),
                    "review-view-navigation",
                    "started_programmatic_focus",
                    new Dictionary<string, object>
                    {
                        { "commandName", commandName },
                        { "normalizedCommandName", normalizedCommandName },
                        { "viewInteractionSequence", viewInteractionSequence },
                        { "isProgrammaticFocusViewCommand", true },
                        { "programmaticFocusCommandInstanceId", programmaticFocusCommandInstanceId },
                        { "focusedIssueId", _currentFocusedIssueId ?? string.Empty },
                        { "processType", _currentProcessType.ToString() },
                        { "autoFocusEnabled", _autoFocusEnabled }
                    },
                    captureCadState: true);
            }

            // Recorded for every command: a manual edit command is marked "candidate", anything
            // else "ignored", with the current active issue and grading edge counts.
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_started",
                "manual_edge_monitor",
                result: isManualEditCommand ? "candidate" : "ignored",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName },
                    { "normalized_command_name", normalizedCommandName },
                    { "is_manual_edit_command", isManualEditCommand },
                    { "is_view_navigation_command", isViewNavigationCommand },
                    { "is_programmatic_focus_view_command", isProgrammaticFocusViewCommand },
                    { "view_interaction_sequence", viewInteractionSequence },
                    { "active_issue_count", _issueStateManager.GetActiveIssues().Count },
                    { "grading_edge_count", _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0 },
                    { "programmatic_focus_command_instance_id", programmaticFocusCommandInstanceId }
                });

            // Commands that are not manual edits, including view navigation and undo/redo, return
            // here without starting a trace.
            if (!isManualEditCommand)
            {
                return;
            }

            StartManualCadActiveCommandTrace(doc, commandName);
        }

        /// <summary>
        /// Mirrors the start handler for a finished command. It records the navigation breadcrumb,
        /// completes a programmatic focus instance, schedules a flag-restore reconcile for
        /// undo/redo, and for manual edits stops the trace and schedules edge reconciliation.
        /// </summary>
        private void OnManualCadEditCommandEnded(object sender, CommandEventArgs e)
        {
            var commandName = e?.GlobalCommandName ?? string.Empty;
            var normalizedCommandName = NormalizeCadCommandName(commandName);
            var isManualEditCommand = IsManualCadEditCommand(commandName);
            var isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            var doc = sender as Document ?? _manualCadCommandEventDocument;
            var liveDocSessionForBreadcrumb = TryGetCadSessionForBreadcrumb(doc);
            var viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            // Repeats the lookup from start; the instance id found here is the one completed
            // below.
            var isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                                                 && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(
                                                     liveDocSessionForBreadcrumb?.Id,
                                                     out programmaticFocusCommandInstanceId);
            if (isViewNavigationCommand)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-ended",
                    TryGetCadSessionForBreadcrumb(doc),
                    "review-view-navigation",
                    isProgrammaticFocusViewCommand ? "ended_programmatic_focus" : "ended",
                    new Dictionary<string, object>
                    {
                        { "commandName", commandName },
                        { "normalizedCommandName", normalizedCommandName },
                        { "viewInteractionSequence", viewInteractionSequence },
                        { "isProgrammaticFocusViewCommand", isProgrammaticFocusViewCommand },
                        { "programmaticFocusCommandInstanceId", programmaticFocusCommandInstanceId },
                        { "focusedIssueId", _currentFocusedIssueId ?? string.Empty },
                        { "processType", _currentProcessType.ToString() },
                        { "autoFocusEnabled", _autoFocusEnabled }
                    },
                    captureCadState: true);
                // The ZoomHelpers instance is completed only inside the view-navigation branch, so
                // it depends on ZOOM also passing `IsManualCadViewNavigationCommand`.
                if (isProgrammaticFocusViewCommand)
                {
                    ZoomHelpers.CompleteProgrammaticFocusViewCommand(programmaticFocusCommandInstanceId);
                }
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_observed",
                "manual_edge_monitor",
                result: isManualEditCommand ? "candidate" : "ignored",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName },
                    { "normalized_command_name", normalizedCommandName },
                    { "is_manual_edit_command", isManualEditCommand },
                    { "is_view_navigation_command", isViewNavigationCommand },
                    { "is_programmatic_focus_view_command", isProgrammaticFocusViewCommand },
                    { "view_interaction_sequence", viewInteractionSequence },
                    { "active_issue_count", _issueStateManager.GetActiveIssues().Count },
                    { "grading_edge_count", _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0 },
                    { "programmatic_focus_command_instance_id", programmaticFocusCommandInstanceId }
                });

            // Runs before the manual-edit check, so undo and redo schedule the flag-restore
            // reconcile whether or not they count as manual edits.
            if (DocumentManager.IsUndoOrRedoCommand(commandName))
            {
                ScheduleUndoFlagRestoreReconcile(commandName);
            }

            if (!isManualEditCommand)
                return;

            // The trace is stopped before reconciliation is scheduled, so this command's counters
            // are logged and reset first. An empty trace is a no-op.
            StopManualCadActiveCommandTrace(doc, "ended", commandName);

            _logger.LogOperation(
                $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(OnManualCadEditCommandEnded)}",
                "Manual CAD edit command ended; scheduling edge reconciliation",
                new Dictionary<string, object>
                {
                    { "CommandName", commandName },
                    { "Disposed", _disposed },
                    { "TrimExtendAutofixInProgress", _trimExtendAutofixInProgress }
                });

            // Scheduled even if the trace never started, for example when the document had no
            // database.
            ScheduleManualCadCommandReconcile(commandName);
        }

        /// <summary>
        /// Same flow as the ended handler, but the breadcrumb and trace outcomes carry
        /// "cancelled_or_failed" labels. A manual edit command still stops the trace and schedules
        /// reconciliation, which the log calls conservative.
        /// </summary>
        private void OnManualCadEditCommandCancelledOrFailed(object sender, CommandEventArgs e)
        {
            var commandName = e?.GlobalCommandName ?? string.Empty;
            var normalizedCommandName = NormalizeCadCommandName(commandName);
            var isManualEditCommand = IsManualCadEditCommand(commandName);
            var isViewNavigationCommand = IsManualCadViewNavigationCommand(commandName);
            var doc = sender as Document ?? _manualCadCommandEventDocument;
            var liveDocSessionForBreadcrumb = TryGetCadSessionForBreadcrumb(doc);
            var viewInteractionSequence = Volatile.Read(ref _manualCadViewInteractionSequence);
            long programmaticFocusCommandInstanceId = 0;
            // Same session-keyed lookup as at start; a match is completed below so the cancelled
            // zoom's instance is also released.
            var isProgrammaticFocusViewCommand = string.Equals(normalizedCommandName, "ZOOM", StringComparison.OrdinalIgnoreCase)
                                                 && ZoomHelpers.TryGetProgrammaticFocusViewCommandInstanceId(
                                                     liveDocSessionForBreadcrumb?.Id,
                                                     out programmaticFocusCommandInstanceId);
            if (isViewNavigationCommand)
            {
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-view-command-ended",
                    TryGetCadSessionForBreadcrumb(doc),
                    "review-view-navigation",
                    isProgrammaticFocusViewCommand ? "cancelled_or_failed_programmatic_focus" : "cancelled_or_failed",
                    new Dictionary<string, object>
                    {
                        { "commandName", commandName },
                        { "normalizedCommandName", normalizedCommandName },
                        { "viewInteractionSequence", viewInteractionSequence },
                        { "isProgrammaticFocusViewCommand", isProgrammaticFocusViewCommand },
                        { "programmaticFocusCommandInstanceId", programmaticFocusCommandInstanceId },
                        { "focusedIssueId", _currentFocusedIssueId ?? string.Empty },
                        { "processType", _currentProcessType.ToString() },
                        { "autoFocusEnabled", _autoFocusEnabled }
                    },
                    captureCadState: true);
                // As in the ended handler, the instance is completed only when the command also
                // counted as view navigation.
                if (isProgrammaticFocusViewCommand)
                {
                    ZoomHelpers.CompleteProgrammaticFocusViewCommand(programmaticFocusCommandInstanceId);
                }
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_observed",
                "manual_edge_monitor",
                result: isManualEditCommand ? "candidate_cancelled_or_failed" : "ignored_cancelled_or_failed",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName },
                    { "normalized_command_name", normalizedCommandName },
                    { "is_manual_edit_command", isManualEditCommand },
                    { "is_view_navigation_command", isViewNavigationCommand },
                    { "is_programmatic_focus_view_command", isProgrammaticFocusViewCommand },
                    { "view_interaction_sequence", viewInteractionSequence },
                    { "active_issue_count", _issueStateManager.GetActiveIssues().Count },
                    { "grading_edge_count", _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0 },
                    { "programmatic_focus_command_instance_id", programmaticFocusCommandInstanceId }
                });

            // A cancelled or failed undo/redo also schedules the flag-restore reconcile, before
            // the manual-edit check.
            if (DocumentManager.IsUndoOrRedoCommand(commandName))
            {
                ScheduleUndoFlagRestoreReconcile(commandName);
            }

            if (!isManualEditCommand)
                return;

            // Outcome "cancelled_or_failed" is recorded; counters from the partial command are
            // logged and reset here.
            StopManualCadActiveCommandTrace(doc, "cancelled_or_failed", commandName);

            _logger.LogOperation(
                $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(OnManualCadEditCommandCancelledOrFailed)}",
                "Manual CAD edit command cancelled/failed; scheduling conservative reconciliation",
                new Dictionary<string, object>
                {
                    { "CommandName", commandName },
                    { "Disposed", _disposed }
                });

            // Reconciliation is scheduled for cancelled or failed edits exactly as for completed
            // ones.
            ScheduleManualCadCommandReconcile(commandName);
        }

        /// <summary>
        /// Gathers candidate edge ids outside the lock, then under the lock resets all counters and
        /// sets and attaches the three database handlers. The handlers take the same lock, so they
        /// never see a half-reset trace. If a trace is already running, its handlers on this
        /// document are removed first so each handler stays attached once.
        /// </summary>
        private void StartManualCadActiveCommandTrace(Document doc, string commandName)
        {
            // With no database nothing is attached and the running flag stays false, so the later
            // stop call returns early.
            if (_disposed || doc?.Database == null)
                return;

            // Built outside the lock because it reads the issue manager and the edge collection.
            var candidateEdges = GetManualCadCommandCandidateEdges();
            var candidateIds = new HashSet<AcDb.ObjectId>();
            foreach (var edge in candidateEdges)
            {
                // Null edges and null or invalid ids are skipped; the set collapses edges that
                // share an id.
                if (edge != null && !edge.ObjectId.IsNull && edge.ObjectId.IsValid)
                {
                    candidateIds.Add(edge.ObjectId);
                }
            }

            lock (_manualCadActiveCommandTraceLock)
            {
                if (_manualCadActiveCommandTraceRunning)
                {
                    // Removing before the `+=` below keeps a single subscription per handler if a
                    // second manual command starts before the first ends.
                    DetachManualCadActiveDatabaseTrace(doc);
                }

                _manualCadActiveCommandTraceRunning = true;
                _manualCadActiveCommandName = commandName ?? string.Empty;
                _manualCadActiveCommandStartedAtUtc = DateTimeOffset.UtcNow;
                _manualCadActiveCommandCandidateIds = candidateIds;
                // Handles are compared case-insensitively, so the same handle in different case is
                // stored once.
                _manualCadActiveCommandTouchedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _manualCadActiveDirtyCandidateIds = new HashSet<AcDb.ObjectId>();
                _manualCadActiveOpenedForModifyCount = 0;
                _manualCadActiveModifiedCount = 0;
                _manualCadActiveErasedCount = 0;
                _manualCadActiveCandidateEventCount = 0;
                // `MinValue` is the sentinel for "no candidate has been dirtied yet in this
                // command".
                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;

                // Attached only after the running flag and fresh sets are in place, so events
                // raised right away are counted against this command.
                doc.Database.ObjectOpenedForModify += OnManualCadDatabaseObjectOpenedForModify;
                doc.Database.ObjectModified += OnManualCadDatabaseObjectModified;
                doc.Database.ObjectErased += OnManualCadDatabaseObjectErased;
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_command_trace_started",
                "manual_edge_monitor",
                result: "started",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName ?? string.Empty },
                    { "candidate_edge_count", candidateIds.Count },
                    { "active_issue_count", _issueStateManager.GetActiveIssues().Count }
                });
        }

        /// <summary>
        /// Returns grading edges whose handle matches the `LineId` of any active issue. For
        /// example, with edges A, B, C and one issue whose `LineId` matches B, the result is [B].
        /// Each edge is checked against every issue. With no grading lines or no active issues the
        /// list is empty, so the trace has no candidates.
        /// </summary>
        private List<EdgeWrapperBase> GetManualCadCommandCandidateEdges()
        {
            var activeIssues = _issueStateManager.GetActiveIssues();
            if (_gradingLotLines == null || activeIssues.Count == 0)
            {
                return new List<EdgeWrapperBase>();
            }

            return _gradingLotLines
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null
                               && activeIssues.Any(issue => EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge)))
                .ToList();
        }

        /// <summary>
        /// Under the lock, detaches the database and Idle handlers, copies the counters to locals,
        /// and resets every field to its start state. The trace event is written after the lock is
        /// released. Returns early when no trace is running, so repeated stops, such as one at
        /// command end and another at unsubscribe, do nothing.
        /// </summary>
        private void StopManualCadActiveCommandTrace(Document doc, string outcome, string commandName)
        {
            string activeCommandName;
            DateTimeOffset startedAt;
            int openedForModifyCount;
            int modifiedCount;
            int erasedCount;
            int candidateEventCount;
            int touchedCandidateCount;
            string touchedHandles;

            lock (_manualCadActiveCommandTraceLock)
            {
                if (!_manualCadActiveCommandTraceRunning)
                    return;

                DetachManualCadActiveDatabaseTrace(doc);
                DetachManualCadActiveIdleReconcile();

                activeCommandName = _manualCadActiveCommandName;
                startedAt = _manualCadActiveCommandStartedAtUtc;
                openedForModifyCount = _manualCadActiveOpenedForModifyCount;
                modifiedCount = _manualCadActiveModifiedCount;
                erasedCount = _manualCadActiveErasedCount;
                candidateEventCount = _manualCadActiveCandidateEventCount;
                // This is the size of the candidate id set collected at trace start, not a count
                // of touched edges, and it is logged as `candidate_edge_count`.
                touchedCandidateCount = _manualCadActiveCommandCandidateIds?.Count ?? 0;
                // At most 20 handles are joined, in the set's enumeration order.
                touchedHandles = string.Join(",", _manualCadActiveCommandTouchedHandles.Take(20));

                _manualCadActiveCommandTraceRunning = false;
                _manualCadActiveCommandName = string.Empty;
                _manualCadActiveCommandStartedAtUtc = DateTimeOffset.MinValue;
                // Replaced with new empty sets, not null, so later `Contains` and `Add` calls work
                // on a clean state.
                _manualCadActiveCommandCandidateIds = new HashSet<AcDb.ObjectId>();
                _manualCadActiveCommandTouchedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _manualCadActiveDirtyCandidateIds = new HashSet<AcDb.ObjectId>();
                _manualCadActiveOpenedForModifyCount = 0;
                _manualCadActiveModifiedCount = 0;
                _manualCadActiveErasedCount = 0;
                _manualCadActiveCandidateEventCount = 0;
                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;
            }

            // Gives 0 when no start time was recorded. For example, a start at 10:00:00.000 and a
            // stop at 10:00:01.250 give 1250 ms, and `Math.Max` turns a negative span into 0.
            var durationMs = startedAt == DateTimeOffset.MinValue
                ? 0L
                : (long)Math.Max(0, (DateTimeOffset.UtcNow - startedAt).TotalMilliseconds);

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_command_trace_stopped",
                "manual_edge_monitor",
                durationMs,
                outcome ?? "stopped",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName ?? string.Empty },
                    { "active_command_name", activeCommandName ?? string.Empty },
                    { "candidate_edge_count", touchedCandidateCount },
                    { "opened_for_modify_count", openedForModifyCount },
                    { "modified_count", modifiedCount },
                    { "erased_count", erasedCount },
                    { "candidate_event_count", candidateEventCount },
                    { "touched_candidate_handles", touchedHandles }
                });
        }

        /// <summary>
        /// Removes the three database handlers from the given document. A null document or database
        /// returns quietly, and any exception is logged and swallowed so stop and start can go on.
        /// </summary>
        private void DetachManualCadActiveDatabaseTrace(Document doc)
        {
            try
            {
                if (doc?.Database == null)
                    return;

                doc.Database.ObjectOpenedForModify -= OnManualCadDatabaseObjectOpenedForModify;
                doc.Database.ObjectModified -= OnManualCadDatabaseObjectModified;
                doc.Database.ObjectErased -= OnManualCadDatabaseObjectErased;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(DetachManualCadActiveDatabaseTrace)}",
                    "Error detaching manual CAD active database trace",
                    ex);
            }
        }

        /// <summary>
        /// Removes the Idle handler only when the flag says it was added. The flag is cleared in
        /// `finally` even if removal throws, so a later candidate event can subscribe again.
        /// Callers in this file hold the trace lock.
        /// </summary>
        private void DetachManualCadActiveIdleReconcile()
        {
            if (!_manualCadActiveIdleReconcileSubscribed)
                return;

            try
            {
                ApCad.Idle -= OnManualCadActiveCommandIdleReconcile;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(DetachManualCadActiveIdleReconcile)}",
                    "Error detaching manual CAD active idle reconcile",
                    ex);
            }
            finally
            {
                _manualCadActiveIdleReconcileSubscribed = false;
            }
        }

        private void OnManualCadDatabaseObjectOpenedForModify(object sender, AcDb.ObjectEventArgs e)
        {
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "opened_for_modify");
        }

        private void OnManualCadDatabaseObjectModified(object sender, AcDb.ObjectEventArgs e)
        {
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "modified");
        }

        private void OnManualCadDatabaseObjectErased(object sender, AcDb.ObjectErasedEventArgs e)
        {
            // For erase events, `e.Erased` distinguishes an erase from an unerase, and is passed
            // on for the trace event.
            RecordManualCadActiveDatabaseEvent(e?.DBObject, "erased", e?.Erased);
        }

        /// <summary>
        /// Counts one database event for the running trace. Every event adds to its kind's counter,
        /// but only objects whose `ObjectId` is in the candidate set also raise the candidate
        /// count, record their handle, schedule the idle reconcile and write a trace event. Events
        /// that arrive after the trace stops are dropped.
        /// </summary>
        private void RecordManualCadActiveDatabaseEvent(AcDb.DBObject dbObject, string eventKind, bool? erased = null)
        {
            if (dbObject == null)
                return;

            // The handle is read before taking the lock; any exception while reading leaves it
            // empty, and the event is still counted.
            string handle = string.Empty;
            try
            {
                handle = dbObject.Handle.ToString();
            }
            catch
            {
                handle = string.Empty;
            }

            string activeCommandName;
            bool isCandidate;
            int candidateEventCount;
            int openedForModifyCount;
            int modifiedCount;
            int erasedCount;
            long elapsedMs;

            lock (_manualCadActiveCommandTraceLock)
            {
                // The running flag is checked under the lock, so an event racing with stop is
                // either fully counted or ignored.
                if (!_manualCadActiveCommandTraceRunning)
                    return;

                activeCommandName = _manualCadActiveCommandName;
                isCandidate = _manualCadActiveCommandCandidateIds != null
                              && _manualCadActiveCommandCandidateIds.Contains(dbObject.ObjectId);

                // An event kind outside these three leaves every kind counter unchanged but still
                // goes through the candidate check.
                if (string.Equals(eventKind, "opened_for_modify", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveOpenedForModifyCount++;
                }
                else if (string.Equals(eventKind, "modified", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveModifiedCount++;
                }
                else if (string.Equals(eventKind, "erased", StringComparison.OrdinalIgnoreCase))
                {
                    _manualCadActiveErasedCount++;
                }

                if (isCandidate)
                {
                    _manualCadActiveCandidateEventCount++;
                    candidateEventCount = _manualCadActiveCandidateEventCount;
                    // An empty handle still counts as a candidate event but is not added to the
                    // handle set.
                    if (!string.IsNullOrWhiteSpace(handle))
                    {
                        _manualCadActiveCommandTouchedHandles.Add(handle);
                    }
                }
                else
                {
                    candidateEventCount = _manualCadActiveCandidateEventCount;
                }

                openedForModifyCount = _manualCadActiveOpenedForModifyCount;
                modifiedCount = _manualCadActiveModifiedCount;
                erasedCount = _manualCadActiveErasedCount;
                // Milliseconds since the command trace started, with the same sentinel and clamp
                // as the stop duration.
                elapsedMs = _manualCadActiveCommandStartedAtUtc == DateTimeOffset.MinValue
                    ? 0L
                    : (long)Math.Max(0, (DateTimeOffset.UtcNow - _manualCadActiveCommandStartedAtUtc).TotalMilliseconds);
            }

            // Non-candidate events end here once counted, so unrelated objects never schedule a
            // reconcile.
            if (!isCandidate)
                return;

            // Called outside the lock; it takes the lock again and rechecks that the trace is
            // still running.
            ScheduleManualCadActiveCommandIdleReconcile(dbObject.ObjectId, handle, eventKind);

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_database_event",
                "manual_edge_monitor",
                elapsedMs,
                "candidate_" + eventKind,
                details: new Dictionary<string, object>
                {
                    { "command_name", activeCommandName ?? string.Empty },
                    { "event_kind", eventKind ?? string.Empty },
                    { "object_handle", handle },
                    { "erased", erased.HasValue ? (object)erased.Value : string.Empty },
                    { "candidate_event_count", candidateEventCount },
                    { "opened_for_modify_count", openedForModifyCount },
                    { "modified_count", modifiedCount },
                    { "erased_count", erasedCount }
                });
        }

        /// <summary>
        /// Marks a candidate as dirty and makes sure one Idle handler is attached for the current
        /// trace. The flag is set under the lock while the `+=` runs outside it, so only the caller
        /// that flips the flag subscribes. A failed subscription resets the flag so the next
        /// candidate event retries.
        /// </summary>
        private void ScheduleManualCadActiveCommandIdleReconcile(AcDb.ObjectId objectId, string handle, string eventKind)
        {
            bool subscribeNow = false;
            int dirtyCount;
            string commandName;

            lock (_manualCadActiveCommandTraceLock)
            {
                // Rechecked because the trace may have stopped, or the view model may have been
                // disposed, after the event was counted.
                if (!_manualCadActiveCommandTraceRunning || _disposed)
                    return;

                // Invalid ids are not stored, but the last-dirty time still moves. Two events on
                // the same edge leave the dirty count at 1.
                if (!objectId.IsNull && objectId.IsValid)
                {
                    _manualCadActiveDirtyCandidateIds.Add(objectId);
                }

                _manualCadActiveLastDirtyAtUtc = DateTimeOffset.UtcNow;
                dirtyCount = _manualCadActiveDirtyCandidateIds.Count;
                commandName = _manualCadActiveCommandName;

                // Claiming the flag inside the lock keeps a second event from adding the Idle
                // handler twice.
                if (!_manualCadActiveIdleReconcileSubscribed)
                {
                    _manualCadActiveIdleReconcileSubscribed = true;
                    subscribeNow = true;
                }
            }

            if (subscribeNow)
            {
                try
                {
                    ApCad.Idle += OnManualCadActiveCommandIdleReconcile;
                }
                catch (Exception ex)
                {
                    // Resetting the flag lets a later candidate event try the subscription again.
                    lock (_manualCadActiveCommandTraceLock)
                    {
                        _manualCadActiveIdleReconcileSubscribed = false;
                    }

                    _logger.LogError(
                        $"{nameof(GradingFeatureLinesReviewViewModel)}.{nameof(ScheduleManualCadActiveCommandIdleReconcile)}",
                        "Error subscribing manual CAD active idle reconcile",
                        ex);

                    RecordAutofixUiTraceEvent(
                        null,
                        "manual_cad_active_reconcile_fault",
                        "manual_edge_monitor",
                        result: "idle_subscribe_failed",
                        fault: ex,
                        details: new Dictionary<string, object>
                        {
                            { "command_name", commandName ?? string.Empty },
                            { "object_handle", handle ?? string.Empty },
                            { "event_kind", eventKind ?? string.Empty }
                        });
                    // Returns before the "scheduled" event, so a failed subscription is logged
                    // only as a fault.
                    return;
                }
            }

            // Written for every candidate event that gets here, whether this call subscribed or
            // the handler was already attached. It reports the dirty count and the configured
            // quiet period.
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_reconcile_scheduled",
                "manual_edge_monitor",
                result: "scheduled",
                details: new Dictionary<string, object>
                {
                    { "command_name", commandName ?? string.Empty },
                    { "object_handle", handle ?? string.Empty },
                    { "event_kind", eventKind ?? string.Empty },
                    { "dirty_candidate_count", dirtyCount },
                    { "quiet_ms", ManualCadActiveReconcileQuietMs }
                });
        }
        #endregion
    }
}
