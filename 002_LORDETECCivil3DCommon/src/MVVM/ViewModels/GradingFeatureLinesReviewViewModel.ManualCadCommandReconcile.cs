/*
 * Detects and applies endpoint changes or deletions made by manual TRIM, EXTEND or ERASE commands
 * to the edges that still carry active review issues. There are two entry points.
 * ScheduleManualCadCommandReconcile runs at once from a command event.
 * OnManualCadActiveCommandIdleReconcile runs on Application.Idle and waits until the dirty
 * candidate set has been quiet for ManualCadActiveReconcileQuietMs. Both call
 * CaptureManualCadCommandReconcileResult, which reads each candidate's current geometry from the
 * active drawing and sorts edges into deleted and changed; the result is then processed on the UI
 * dispatcher. _manualCadActiveCommandTraceLock guards the shared trace fields, and
 * _manualCadCommandReconcileSequence gives every request, from either path, its own number for
 * trace events.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Text.Json;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using System.Windows.Threading;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Private Methods - Focus Flow

        /// <summary>
        /// Coalesces Application.Idle reconciliation for command activity captured from TRIM/EXTEND/ERASE.
        /// This gives AutoCAD a short quiet period to write the edited geometry before ACAT reads it.
        /// </summary>
        private void OnManualCadActiveCommandIdleReconcile(object sender, EventArgs e)
        {
            // When disposed, or while the autofix trim/extend flag is set, no reconciliation runs,
            // and the handler unhooks itself so later idle events no longer reach it.
            if (_disposed || _trimExtendAutofixInProgress)
            {
                DetachManualCadActiveIdleReconcile();
                return;
            }

            string commandName;
            int dirtyCandidateCount;
            DateTimeOffset lastDirtyAtUtc;

            // Takes one snapshot of the running flag, dirty candidate count, command name and last
            // dirty time under the lock that guards these fields, so the values read belong
            // together.
            lock (_manualCadActiveCommandTraceLock)
            {
                // With tracing stopped or nothing dirty there is no work, so the handler detaches
                // itself instead of firing on every idle tick.
                if (!_manualCadActiveCommandTraceRunning)
                {
                    DetachManualCadActiveIdleReconcile();
                    return;
                }

                dirtyCandidateCount = _manualCadActiveDirtyCandidateIds.Count;
                if (dirtyCandidateCount == 0)
                {
                    DetachManualCadActiveIdleReconcile();
                    return;
                }

                commandName = _manualCadActiveCommandName;
                lastDirtyAtUtc = _manualCadActiveLastDirtyAtUtc;
            }

            // MinValue means no dirty time was recorded, and quietMs is then set to exactly the
            // threshold so the check below passes. Otherwise it is the time elapsed since the last
            // dirty mark, clamped at 0. With a threshold of 300 ms and a last mark 120 ms ago,
            // quietMs is 120 and the handler returns.
            long quietMs = lastDirtyAtUtc == DateTimeOffset.MinValue
                ? ManualCadActiveReconcileQuietMs
                : (long)Math.Max(0, (DateTimeOffset.UtcNow - lastDirtyAtUtc).TotalMilliseconds);

            // Returns while staying attached, so a later Idle event checks again; a burst of edits
            // therefore collapses into one reconciliation once the quiet period has passed.
            if (quietMs < ManualCadActiveReconcileQuietMs)
            {
                return;
            }

            // Empties the dirty set before capture, so marks that arrive during or after this
            // capture begin a new batch.
            lock (_manualCadActiveCommandTraceLock)
            {
                _manualCadActiveDirtyCandidateIds.Clear();
            }

            // Detaching before the capture makes this batch run only once. The sequence comes from
            // the same counter as the command-event path, so numbers in the trace stay unique
            // across both paths.
            DetachManualCadActiveIdleReconcile();
            var sequence = Interlocked.Increment(ref _manualCadCommandReconcileSequence);
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_reconcile_requested",
                "manual_edge_monitor",
                null,
                "requested",
                null,
                new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["dirty_candidate_count"] = dirtyCandidateCount,
                    ["quiet_ms"] = quietMs,
                    ["execution_path"] = "application_idle_inline"
                });

            // The capture runs inline in the idle handler. A failure is logged and traced with a
            // capture_failed outcome, and nothing is queued.
            ManualCadCommandReconcileResult result;
            try
            {
                result = CaptureManualCadCommandReconcileResult(commandName ?? string.Empty, sequence);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnManualCadActiveCommandIdleReconcile",
                    "Manual CAD active command reconciliation failed while reading CAD state",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["CommandName"] = commandName ?? string.Empty,
                        ["Sequence"] = sequence
                    });
                RecordAutofixUiTraceEvent(
                    null,
                    "manual_cad_active_reconcile_fault",
                    "manual_edge_monitor",
                    null,
                    "capture_failed",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence
                    });
                return;
            }

            // Disposal can happen while the capture reads CAD state, so it is checked again before
            // anything is queued.
            if (_disposed || result == null)
            {
                return;
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_active_reconcile_captured",
                "manual_edge_monitor",
                null,
                result.ChangedEdges.Count > 0 || result.DeletedEdges.Count > 0 ? "changes_found" : "no_changes_found",
                null,
                new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["candidate_edge_count"] = result.CandidateEdgeCount,
                    ["changed_edge_count"] = result.ChangedEdges.Count,
                    ["deleted_edge_count"] = result.DeletedEdges.Count
                });

            // Only a result that found changes or deletions is queued here. The command-event path
            // queues any non-null result, even an empty one.
            if (result.ChangedEdges.Count == 0 && result.DeletedEdges.Count == 0)
            {
                return;
            }

            QueueBackgroundTask(
                ProcessManualCadCommandReconcileResultOnDispatcherAsync(commandName, sequence, result),
                "ManualCadActiveCommandReconcile.Process");
        }

        /// <summary>
        /// Reconciles straight from a command event, with no quiet period and no dirty-set check.
        /// Every non-null capture result is queued for dispatcher processing, so its completion
        /// trace is recorded even when nothing changed.
        /// </summary>
        private void ScheduleManualCadCommandReconcile(string commandName)
        {
            if (_disposed || _trimExtendAutofixInProgress)
            {
                return;
            }

            var sequence = Interlocked.Increment(ref _manualCadCommandReconcileSequence);
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_reconcile_requested",
                "manual_edge_monitor",
                null,
                "requested",
                null,
                new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["execution_path"] = "command_event_inline"
                });

            ManualCadCommandReconcileResult result;
            try
            {
                result = CaptureManualCadCommandReconcileResult(commandName, sequence);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ScheduleManualCadCommandReconcile",
                    "Manual CAD command reconciliation failed while reading CAD state",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["CommandName"] = commandName ?? string.Empty,
                        ["Sequence"] = sequence
                    });
                RecordAutofixUiTraceEvent(
                    null,
                    "manual_cad_command_reconcile_fault",
                    "manual_edge_monitor",
                    null,
                    "faulted",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence,
                        ["phase"] = "capture"
                    });
                return;
            }

            if (_disposed || result == null)
            {
                return;
            }

            QueueBackgroundTask(
                ProcessManualCadCommandReconcileResultOnDispatcherAsync(commandName, sequence, result),
                "ManualCadCommandReconcile.Process");
        }

        /// <summary>
        /// Runs processing on the UI dispatcher. It uses the owning dispatcher, or the
        /// application's when none is set. If there is no dispatcher, if it is shutting down, or if
        /// the caller is already on its thread, processing is called directly and its task is
        /// returned.
        /// </summary>
        private Task ProcessManualCadCommandReconcileResultOnDispatcherAsync(
            string commandName,
            int sequence,
            ManualCadCommandReconcileResult result)
        {
            var dispatcher = _owningUiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null
                || dispatcher.HasShutdownStarted
                || dispatcher.HasShutdownFinished
                || dispatcher.CheckAccess())
            {
                return ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result);
            }

            // BeginInvoke with an async lambda only returns once the first await is reached. The
            // completion source lets QueueBackgroundTask observe the real end of processing and
            // any fault. RunContinuationsAsynchronously keeps the awaiting caller's continuation
            // from running inline on the dispatcher thread when the result or fault is set.
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Background priority queues the work behind higher-priority dispatcher work such as
            // input and rendering.
            dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await ProcessManualCadCommandReconcileResultAsync(commandName, sequence, result);
                    completion.SetResult(null);
                }
                catch (Exception ex)
                {
                    // A fault is logged and traced here with the process_on_dispatcher phase, then
                    // passed to the completion source, so the task returned to QueueBackgroundTask
                    // faults as well.
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ProcessManualCadCommandReconcileResultOnDispatcher",
                        "Manual CAD command reconciliation failed while processing review state",
                        ex,
                        new Dictionary<string, object>
                        {
                            ["CommandName"] = commandName ?? string.Empty,
                            ["Sequence"] = sequence
                        });
                    RecordAutofixUiTraceEvent(
                        null,
                        "manual_cad_command_reconcile_fault",
                        "manual_edge_monitor",
                        null,
                        "faulted",
                        ex,
                        new Dictionary<string, object>
                        {
                            ["command_name"] = commandName ?? string.Empty,
                            ["sequence"] = sequence,
                            ["phase"] = "process_on_dispatcher"
                        });
                    completion.SetException(ex);
                }
            }), DispatcherPriority.Background);
            return completion.Task;
        }

        /// <summary>
        /// Applies a capture result to the review state. All deleted edges are handled first, one
        /// after another, each awaited in turn. Changed edges are handled next. The JSON data is
        /// saved only when something was deleted, and the UI is refreshed once at the end rather
        /// than once per edge.
        /// </summary>
        private async Task ProcessManualCadCommandReconcileResultAsync(
            string commandName,
            int sequence,
            ManualCadCommandReconcileResult result)
        {
            if (_disposed || result == null)
            {
                return;
            }

            var resolvedDeletedCount = 0;
            // Adds up the issues resolved across all deleted edges. Two deleted edges that resolve
            // 2 and 1 issues give 3 in the completion trace.
            foreach (EdgeWrapperBase deletedEdge in result.DeletedEdges)
            {
                resolvedDeletedCount += await ResolveIssuesForCommandDeletedEdgeAsync(deletedEdge, commandName);
            }

            foreach (var changedEdge in result.ChangedEdges)
            {
                var edge = changedEdge.Edge;
                // The wrapper takes the captured endpoints first. The event args then record both
                // the old and the new endpoints from the capture, and are set before flag cleanup,
                // the collection update and the viewer refresh run for this edge.
                ApplyCapturedManualEdgeGeometry(edge, changedEdge.NewStartPoint, changedEdge.NewEndPoint);

                edge.ModifiedEventArgs = new EdgeModifiedEventArgs
                {
                    Edge = edge,
                    ModificationType = "Modified",
                    OriginalStartPoint = changedEdge.OriginalStartPoint,
                    OriginalEndPoint = changedEdge.OriginalEndPoint,
                    NewStartPoint = changedEdge.NewStartPoint,
                    NewEndPoint = changedEdge.NewEndPoint
                };

                CleanupFlagsForEdgeModification(edge, "Modified");
                UpdateEdgeInCollection(edge);
                ScheduleManualEdgeModifiedViewerRefresh(edge, "Modified");
            }

            // Only deletions trigger the JSON save on this path; changed edges are reflected
            // through the collection update and the viewer refresh.
            if (result.DeletedEdges.Count > 0)
            {
                await UpdateJsonDataAsync("ManualCadCommandReconcile.DeletedEdges");
            }

            // An empty result from the command-event path skips the UI refresh but still records
            // the completion trace below.
            if (result.ChangedEdges.Count > 0 || result.DeletedEdges.Count > 0)
            {
                if (!_disposed)
                {
                    RefreshUI("Manual CAD edit reconciled");
                }
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_reconcile_complete",
                "manual_edge_monitor",
                null,
                result.ChangedEdges.Count > 0 || result.DeletedEdges.Count > 0 ? "changes_found" : "no_changes",
                null,
                new Dictionary<string, object>
                {
                    ["command_name"] = commandName ?? string.Empty,
                    ["sequence"] = sequence,
                    ["candidate_edge_count"] = result.CandidateEdgeCount,
                    ["changed_edge_count"] = result.ChangedEdges.Count,
                    ["deleted_edge_count"] = result.DeletedEdges.Count,
                    ["resolved_deleted_issue_count"] = resolvedDeletedCount
                });
        }

        /// <summary>
        /// Each endpoint is copied separately through ClonePoint, so the edge, its two nodes and
        /// the capture result never share a Point3dWrapper instance. A null point stays null. The
        /// nodes' OriginalPosition is also moved to the new endpoints, which makes the edited
        /// geometry their new baseline.
        /// </summary>
        private static void ApplyCapturedManualEdgeGeometry(
            EdgeWrapperBase edge,
            Point3dWrapper newStartPoint,
            Point3dWrapper newEndPoint)
        {
            if (edge == null)
            {
                return;
            }

            edge.StartPoint = ClonePoint(newStartPoint);
            edge.EndPoint = ClonePoint(newEndPoint);

            if (edge.StartNode != null)
            {
                edge.StartNode.OriginalPosition = ClonePoint(newStartPoint);
            }

            if (edge.EndNode != null)
            {
                edge.EndNode.OriginalPosition = ClonePoint(newEndPoint);
            }
        }

        /// <summary>
        /// Candidates are the edges in _gradingLotLines whose handle matches the LineId of at least
        /// one active issue, found by checking every issue for every edge. Each candidate that is
        /// unavailable in CAD is counted as deleted. A candidate whose endpoints cannot be read is
        /// traced as read_failed and left out of both lists. Any other candidate is listed as
        /// changed when either endpoint moved. When disposed or when there are no lot lines, an
        /// empty result is returned.
        /// </summary>
        private ManualCadCommandReconcileResult CaptureManualCadCommandReconcileResult(
            string commandName,
            int sequence)
        {
            var result = new ManualCadCommandReconcileResult();
            if (_disposed || _gradingLotLines == null)
            {
                return result;
            }

            var activeIssues = _issueStateManager.GetActiveIssues();
            var candidateEdges = _gradingLotLines
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge != null && activeIssues.Any(issue =>
                    EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge)))
                .ToList();

            result.CandidateEdgeCount = candidateEdges.Count;

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.CaptureManualCadCommandReconcileResult",
                "Reconciling manual CAD command against active review edges",
                new Dictionary<string, object>
                {
                    ["CommandName"] = commandName ?? string.Empty,
                    ["Sequence"] = sequence,
                    ["ActiveIssueCount"] = activeIssues.Count,
                    ["CandidateEdgeCount"] = candidateEdges.Count
                });

            foreach (var edge in candidateEdges)
            {
                if (IsEdgeCadObjectUnavailable(edge))
                {
                    result.DeletedEdges.Add(edge);
                    continue;
                }

                // Snapshots the wrapper's stored endpoints before any later step writes to them.
                // These copies become the Original points carried in the result and written into
                // the event args.
                var originalStartPoint = ClonePoint(edge.StartPoint);
                var originalEndPoint = ClonePoint(edge.EndPoint);
                if (!TryReadCurrentEdgeEndpoints(edge, out var newStartPoint, out var newEndPoint))
                {
                    RecordAutofixUiTraceEvent(
                        null,
                        "manual_cad_command_edge_evaluated",
                        "manual_edge_monitor",
                        null,
                        "read_failed",
                        null,
                        new Dictionary<string, object>
                        {
                            ["command_name"] = commandName ?? string.Empty,
                            ["sequence"] = sequence,
                            ["edge_id"] = edge.ObjectId.Handle.ToString(),
                            ["edge_handle_id"] = edge.HandleId ?? string.Empty
                        });
                    continue;
                }

                // An edge counts as changed when either endpoint differs according to
                // HasPointChanged; the start is compared with the start, and the end with the end.
                var endpointChanged = HasPointChanged(originalStartPoint, newStartPoint) ||
                                      HasPointChanged(originalEndPoint, newEndPoint);

                if (endpointChanged)
                {
                    result.ChangedEdges.Add(new ManualCadCommandChangedEdge
                    {
                        Edge = edge,
                        OriginalStartPoint = originalStartPoint,
                        OriginalEndPoint = originalEndPoint,
                        NewStartPoint = newStartPoint,
                        NewEndPoint = newEndPoint
                    });
                }

                RecordAutofixUiTraceEvent(
                    null,
                    "manual_cad_command_edge_evaluated",
                    "manual_edge_monitor",
                    null,
                    endpointChanged ? "changed" : "unchanged",
                    null,
                    new Dictionary<string, object>
                    {
                        ["command_name"] = commandName ?? string.Empty,
                        ["sequence"] = sequence,
                        ["edge_id"] = edge.ObjectId.Handle.ToString(),
                        ["edge_handle_id"] = edge.HandleId ?? string.Empty,
                        ["original_start"] = FormatPoint(originalStartPoint),
                        ["new_start"] = FormatPoint(newStartPoint),
                        ["original_end"] = FormatPoint(originalEndPoint),
                        ["new_end"] = FormatPoint(newEndPoint)
                    });
            }

            return result;
        }

        /// <summary>
        /// Reads the live start and end of the edge's curve through a read-only transaction on the
        /// active document. It returns false for an invalid or erased id, for a missing database,
        /// for an object that is not a Curve, and on any non-critical exception.
        /// </summary>
        private bool TryReadCurrentEdgeEndpoints(
            EdgeWrapperBase edge,
            out Point3dWrapper startPoint,
            out Point3dWrapper endPoint)
        {
            startPoint = null;
            endPoint = null;

            if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid || edge.ObjectId.IsErased)
            {
                return false;
            }

            try
            {
                var doc = DocumentManager.ActiveDocument;
                if (doc?.Database == null)
                {
                    return false;
                }

                using var ctx = TransactionContext.StartReadOnlyTransaction(doc, "ReviewManualCommandEndpointRead");
                var transaction = doc.Database.TransactionManager.TopTransaction;
                // Reads through the database's top transaction, so it depends on the context
                // opened above still being alive. Passing false means erased objects are not
                // opened.
                if (!(transaction?.GetObject(edge.ObjectId, OpenMode.ForRead, false) is Autodesk.AutoCAD.DatabaseServices.Curve curve)
                    || curve.IsErased)
                {
                    return false;
                }

                // When the edge's geometry came from a block insert and the curve's owner is not a
                // layout, the curve lives in a block definition. A disposable clone is then moved
                // by BlockDefinitionToWorld to obtain world coordinates, and the curve opened for
                // read is left as it is. In every other case the curve's own coordinates are used.
                var owner = transaction.GetObject(curve.BlockId, OpenMode.ForRead, false) as BlockTableRecord;
                var currentIsLayout = owner != null && owner.IsLayout;
                if (edge.IsGeometryFromBlockInsert && !currentIsLayout)
                {
                    using var clone = (Autodesk.AutoCAD.DatabaseServices.Curve)curve.Clone();
                    clone.TransformBy(edge.BlockDefinitionToWorld);
                    startPoint = new Point3dWrapper(clone.StartPoint.X, clone.StartPoint.Y, clone.StartPoint.Z);
                    endPoint = new Point3dWrapper(clone.EndPoint.X, clone.EndPoint.Y, clone.EndPoint.Z);
                }
                else
                {
                    startPoint = new Point3dWrapper(curve.StartPoint.X, curve.StartPoint.Y, curve.StartPoint.Z);
                    endPoint = new Point3dWrapper(curve.EndPoint.X, curve.EndPoint.Y, curve.EndPoint.Z);
                }

                return true;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogWarning(
                    "SimplifiedGradingReviewViewModel.TryReadCurrentEdgeEndpoints",
                    "Failed to read current edge endpoints during manual command reconciliation",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.IsValid && !edge.ObjectId.IsNull
                            ? edge.ObjectId.Handle.ToString()
                            : string.Empty,
                        ["EdgeHandleId"] = edge.HandleId ?? string.Empty,
                        ["Message"] = ex.Message
                    });
                return false;
            }
        }

        /// <summary>
        /// Checks whether any of the edge's active issues is focused before resolving them, because
        /// resolving could change what counts as focused. Each issue that ResolveIssue accepts
        /// queues a deferred flag cleanup and is counted. The edge is removed from the collection
        /// and its viewer refresh is scheduled whatever the count. The method finishes
        /// synchronously; the awaited task is already complete.
        /// </summary>
        private async Task<int> ResolveIssuesForCommandDeletedEdgeAsync(
            EdgeWrapperBase edge,
            string commandName)
        {
            if (edge == null)
            {
                return 0;
            }

            var matchingIssues = GetActiveIssuesForEdgeModification(edge);
            var focusedIssueCleared = matchingIssues.Any(IsFocusedOnIssue);
            // Falls back to _currentFocusedIssueId when no matching issue is focused. In that case
            // focusedIssueCleared is false, so the fallback id is never used for the unfocus
            // below.
            var focusedIssueId = matchingIssues.FirstOrDefault(IsFocusedOnIssue)?.IssueId ?? _currentFocusedIssueId;
            var resolvedCount = 0;
            // A commandName of "_.TRIM" gives the reason "Edge manually deleted by TRIM".
            var reason = $"Edge manually deleted by {NormalizeCadCommandName(commandName)}";

            foreach (var issue in matchingIssues)
            {
                if (_issueStateManager.ResolveIssue(issue.LineId, issue.FlagId, issue.LotLineIssueType, reason))
                {
                    QueueDeferredFlagCleanup(CreateDeferredFlagCleanupRequest(
                        issue,
                        reason,
                        "ManualCadCommandReconcile",
                        _activeAutofixTraceSessionId,
                        focusedIssueCleared));
                    resolvedCount++;
                }
            }

            // Focus is cleared, and the autofocus chain is optionally triggered, only when at
            // least one issue was resolved and one of the matching issues held the focus.
            if (resolvedCount > 0 && focusedIssueCleared)
            {
                UnfocusElement("ManualCadCommandReconcile.DeletedEdge", focusedIssueId);
                if (_autoFocusEnabled)
                {
                    TriggerAutofixChainAutofocus(focusedIssueId);
                }
            }

            RemoveEdgeFromCollection(edge);
            ScheduleManualEdgeModifiedViewerRefresh(edge, "Deleted");

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.ResolveIssuesForCommandDeletedEdge",
                "Resolved issues for edge deleted during manual CAD command reconciliation",
                new Dictionary<string, object>
                {
                    ["CommandName"] = commandName ?? string.Empty,
                    ["EdgeId"] = edge.ObjectId.IsValid && !edge.ObjectId.IsNull ? edge.ObjectId.Handle.ToString() : string.Empty,
                    ["EdgeHandleId"] = edge.HandleId ?? string.Empty,
                    ["ActiveIssueCount"] = matchingIssues.Count,
                    ["ResolvedCount"] = resolvedCount
                });

            await Task.CompletedTask.ConfigureAwait(false);
            return resolvedCount;
        }

        /// <summary>
        /// Returns true when the edge can no longer be read from CAD. This covers a null or invalid
        /// id, an erased id, no active document or database, an object that does not open, and a
        /// failed probe. The capture then treats the edge as deleted in each of these cases.
        /// </summary>
        private bool IsEdgeCadObjectUnavailable(EdgeWrapperBase edge)
        {
            if (edge == null || edge.ObjectId.IsNull || !edge.ObjectId.IsValid)
            {
                return true;
            }

            try
            {
                if (edge.ObjectId.IsErased)
                {
                    return true;
                }

                var doc = DocumentManager.ActiveDocument;
                if (doc?.Database == null)
                {
                    return true;
                }

                // Uses a regular transaction that is completed right after the read-only lookup;
                // GetObject with false does not return erased objects.
                using var ctx = TransactionContext.StartTransaction(doc, "ReviewManualCommandEdgeProbe");
                var obj = doc.Database.TransactionManager.TopTransaction?
                    .GetObject(edge.ObjectId, OpenMode.ForRead, false);

                ctx.Complete();
                return obj == null || obj.IsErased;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogWarning(
                    "SimplifiedGradingReviewViewModel.IsEdgeCadObjectUnavailable",
                    "Treating edge as unavailable after CAD probe failed",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.IsValid && !edge.ObjectId.IsNull
                            ? edge.ObjectId.Handle.ToString()
                            : string.Empty,
                        ["EdgeHandleId"] = edge.HandleId ?? string.Empty,
                        ["Message"] = ex.Message
                    });
                return true;
            }
        }

        /// <summary>
        /// Matches only TRIM, EXTEND and ERASE after normalization, so "_TRIM", "._erase" and
        /// "ACAD.EXTEND" all count, while "TRIMX" does not.
        /// </summary>
        private static bool IsManualCadEditCommand(string commandName)
        {
            var normalized = NormalizeCadCommandName(commandName);
            return string.Equals(normalized, "TRIM", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "EXTEND", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "ERASE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The lookup uses the uppercase, prefix-stripped form, so the entries in
        /// ManualCadViewNavigationCommands must be compared in that form.
        /// </summary>
        private static bool IsManualCadViewNavigationCommand(string commandName)
        {
            return ManualCadViewNavigationCommands.Contains(NormalizeCadCommandName(commandName));
        }

        /// <summary>
        /// Any exception from the gate turns into null, so callers must handle a missing session.
        /// </summary>
        private static LORDETEC.Civil3D.Common.Helpers.CadDocumentSession TryGetCadSessionForBreadcrumb(Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            try
            {
                return LORDETEC.Civil3D.Common.Helpers.CadCommandGate.GetSession(document);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for the two manual-edge refresh reasons, compared without regard to case.
        /// </summary>
        private static bool IsManualEdgeViewerRefreshReason(string reason)
        {
            return string.Equals(reason, "manual_edge_modified", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(reason, "manual_edge_modified_delayed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims whitespace, strips leading '_', '.', '\'' and '-', and uppercases the name. It
        /// then keeps the text after the last dot, unless the dot is the final character, and
        /// strips the prefixes again. Example: "  _.acad.-trim " becomes "ACAD.-TRIM", then
        /// "-TRIM", then "TRIM". Null or whitespace input gives an empty string.
        /// </summary>
        private static string NormalizeCadCommandName(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return string.Empty;
            }

            var normalized = commandName.Trim().TrimStart('_', '.', '\'', '-').ToUpperInvariant();
            var lastDot = normalized.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < normalized.Length - 1)
            {
                normalized = normalized[(lastDot + 1)..];
            }

            return normalized.TrimStart('_', '.', '\'', '-');
        }

        /// <summary>
        /// Returns a new wrapper with the same coordinates, or null for null input, so callers can
        /// hold copies that are independent of the edge's own points.
        /// </summary>
        private static Point3dWrapper ClonePoint(Point3dWrapper point)
        {
            return point != null
                ? new Point3dWrapper(point.X, point.Y, point.Z)
                : null;
        }

        /// <summary>
        /// Uses six decimal places under the current culture, such as "(1.500000, 2.000000,
        /// 0.000000)" on a culture with a dot separator; null gives an empty string.
        /// </summary>
        private static string FormatPoint(Point3dWrapper point)
        {
            return point != null
                ? $"({point.X:F6}, {point.Y:F6}, {point.Z:F6})"
                : string.Empty;
        }
        #endregion
    }
}
