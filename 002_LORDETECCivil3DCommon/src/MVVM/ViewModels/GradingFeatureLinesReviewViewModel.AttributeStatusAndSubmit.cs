/*
 * Keeps an edge's review statuses in step with what the user decides about a flagged grading
 * issue, then publishes the new state, and handles the two ways out of the review: reprocess or
 * submit. UpdateAttributeStatus walks the edge's ProcessAttributes, their nested OperationResult
 * lists and a fixed set of named result properties. It matches each result by flag handle through
 * IsMatchingAttribute and rolls child statuses up through CalculateParentStatus. Node results
 * resolved as Valid are stored in _resolvedNodeResultsByFlagId and put back when the same FlagId
 * is marked Invalid, so both calls must carry the same FlagId. OnReprocessErrors reissues the
 * current process type's command through SendStringToExecute, and OnSubmitAsync flushes the JSON
 * handoff data before it starts the next command and closes the window.
 */
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Updates the ActionResultType of the ProcessAttributes and individual results of an edge for a resolved issue.
        ///
        /// Key behavior:
        /// - Only attributes whose FlagHandleId matches the issue's FlagId are updated
        /// - Nested results update their parent status based on all children
        /// - Resolved node results are removed from NodesResult and restored when marked Invalid again
        /// </summary>
        private void UpdateAttributeStatus(GradingElementPreparationStatus issue, EdgeWrapperBase edge, ActionResultType newStatus, string reason, bool refreshEdgeGeometryAfterUpdate = true)
        {
            // Any exception thrown while updating is logged and swallowed, so a caller never sees
            // a failure. The catch reads the issue with null-conditional access, so a null issue
            // still gets a usable log entry.
            try
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                    $"Updating attribute to {newStatus} for resolved issue",
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue.IssueId },
                        { "LineId", issue.LineId },
                        { "FlagId", issue.FlagId },
                        { "IssueType", issue.LotLineIssueType },
                        { "NewStatus", newStatus.ToString() },
                        { "Reason", reason }
                    });

                // When the edge is null or has no Attributes, the method returns before any
                // change, so nothing is written back to the collection and no publish is queued.
                if (edge?.Attributes == null)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "Edge not found or has no attributes",
                        new Dictionary<string, object>
                        {
                            { "LineId", issue.LineId },
                            { "EdgeFound", edge != null }
                        });
                    return;
                }

                // Determine the validation attention value for the update
                string validationAttention = newStatus == ActionResultType.Invalid
                    ? (string.IsNullOrWhiteSpace(reason) ? "Validation failed" : reason)
                    : string.Empty;
                // validationAttention becomes the Error text on every result touched below.
                // Invalid with a blank reason gives "Validation failed", and any other status
                // clears Error to an empty string. hasMatch decides at the end whether the edge is
                // written back and a publish is queued.
                bool hasMatch = false;

                // Find the SPECIFIC ProcessAttribute/OperationResult that matches this issue
                if (edge.Attributes.ProcessAttributes != null)
                {
                    // There is no break in this loop, so every top-level attribute carrying the
                    // issue's flag is updated. An attribute can also match itself and still have
                    // matching children below.
                    foreach (var attribute in edge.Attributes.ProcessAttributes)
                    {
                        // A match sets both status and Error, so marking a result Valid also wipes
                        // an earlier failure message.
                        if (IsMatchingAttribute(attribute, issue))
                        {
                            // Update THIS SPECIFIC attribute only (not all attributes with same ProcessType)
                            attribute.ActionResultType = newStatus;
                            attribute.Error = validationAttention;
                            hasMatch = true;

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                $"Updated ProcessAttribute to {newStatus}",
                                new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "ProcessType", attribute.ProcessType.ToString() },
                                    { "FlagId", attribute.FlagHandleId }
                                });
                        }

                        // Also check nested operation results (like NodesResult, SplitResult that are lists)
                        if (attribute.Value is List<OperationResult> nestedResults)
                        {
                            // Nested children are checked whether or not their parent attribute
                            // matched. Unlike the named-result pass below, the parent's status is
                            // not recalculated here.
                            foreach (var nestedResult in nestedResults)
                            {
                                if (IsMatchingAttribute(nestedResult, issue))
                                {
                                    nestedResult.ActionResultType = newStatus;
                                    nestedResult.Error = validationAttention;
                                    hasMatch = true;

                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        $"Updated nested ProcessAttribute to {newStatus}",
                                        new Dictionary<string, object>
                                        {
                                            { "IssueId", issue.IssueId },
                                            { "ProcessType", nestedResult.ProcessType.ToString() },
                                            { "FlagId", nestedResult.FlagHandleId }
                                        });
                                }
                            }
                        }
                    }
                }

                // Also update individual result properties if they match (for individual OperationResult processes)
                var individualResults = new[]
                {
                    ("NodesResult", edge.Attributes.NodesResult),
                    ("SplitResult", edge.Attributes.SplitResult),
                    ("ExtendResult", edge.Attributes.ExtendResult),
                    ("FeatureLineResult", edge.Attributes.FeatureLineResult),
                    ("ElevationResult", edge.Attributes.ElevationResult),
                    ("OverlapResult", edge.Attributes.OverlapResult),
                    ("PiPointsResult", edge.Attributes.PiPointsResult),
                    ("SiteResult", edge.Attributes.SiteResult)
                };

                // Each entry pairs a property name with its current value, so the branches below
                // can choose a handling path by name. The names come from nameof, which keeps the
                // string tests in step if a property is renamed.
                foreach (var (resultName, operationResult) in individualResults)
                {
                    // Only three pairings pass this test: NodesResult with issue type "Node",
                    // OverlapResult with "Overlap" and ElevationResult with "Elevation". The other
                    // five entries are never changed by this loop, whatever the issue.
                    var resultMatchesIssueType =
                        (resultName == $"{nameof(EdgeAttributes.NodesResult)}" && issue.LotLineIssueType == "Node") ||
                        (resultName == $"{nameof(EdgeAttributes.OverlapResult)}" && issue.LotLineIssueType == "Overlap") ||
                        (resultName == $"{nameof(EdgeAttributes.ElevationResult)}" && issue.LotLineIssueType == "Elevation");

                    // A null result is skipped, and so is any result whose name does not fit the
                    // issue type.
                    if (operationResult != null && resultMatchesIssueType)
                    {
                        // This restore path needs all four conditions: NodesResult, a new status
                        // of Invalid, a non-empty FlagId and an entry stored for that flag. For
                        // example, if flag A was resolved earlier, its node children were removed
                        // and stored, and marking A Invalid now appends them again as Invalid.
                        if (resultName == $"{nameof(EdgeAttributes.NodesResult)}" &&
                            newStatus == ActionResultType.Invalid &&
                            !string.IsNullOrEmpty(issue.FlagId) &&
                            _resolvedNodeResultsByFlagId.TryGetValue(issue.FlagId, out var resolvedNodeResults))
                        {
                            // The stored entry is removed before the children are re-added, so a
                            // second Invalid call for the same flag cannot append duplicates. That
                            // second call falls through to the normal path instead.
                            _resolvedNodeResultsByFlagId.Remove(issue.FlagId);
                            // Value may have been set to null when the last child was removed on
                            // resolve, so a new list is created and attached to hold the restored
                            // children.
                            if (!(operationResult.Value is List<OperationResult> nodeChildren))
                            {
                                nodeChildren = new List<OperationResult>();
                                operationResult.Value = nodeChildren;
                            }

                            foreach (var resolved in resolvedNodeResults)
                            {
                                resolved.Result.ActionResultType = ActionResultType.Invalid;
                                resolved.Result.Error = validationAttention;
                                // For a child whose Value is a PointDistanceError, its NakedNode's
                                // OriginalPosition is reset to the NakedTip saved with the stored
                                // result. The reset happens only when both values are present.
                                var nakedNode = resolved.Result.Value is global::Dtos.PointDistanceError distanceError
                                    ? distanceError.NakedNode
                                    : null;
                                if (nakedNode != null && resolved.NakedTip != null)
                                {
                                    nakedNode.OriginalPosition = resolved.NakedTip;
                                }
                                // Restored children are appended at the end of the list, so their
                                // original position among their siblings is not kept.
                                nodeChildren.Add(resolved.Result);
                            }

                            // Results are stored only when at least one child matched, so at least
                            // one Invalid child is restored here. CalculateParentStatus therefore
                            // returns Invalid for the parent.
                            operationResult.ActionResultType = CalculateParentStatus(nodeChildren);
                            hasMatch = true;
                            // continue skips the ordinary NodesResult handling for this entry,
                            // because the restore has already settled the parent and its children.
                            continue;
                        }

                        // childUpdated is used only for log output and does not affect any status.
                        var childUpdated = false;

                        // ElevationResult holds a List<EdgeElevation> rather than OperationResult
                        // children, so it gets its own path. If Value is not that list type,
                        // control falls through to the generic handling below.
                        if (resultName == $"{nameof(EdgeAttributes.ElevationResult)}")
                        {
                            var elevationResList = operationResult.Value as List<EdgeElevation>;
                            if (elevationResList != null)
                            {
                                // FirstOrDefault means only the first elevation entry with the
                                // issue's flag is updated, even if later entries share that flag.
                                var nestedIssueFound = elevationResList.FirstOrDefault(n => n.FlagHandleId == issue.FlagId);
                                if (nestedIssueFound != null)
                                {
                                    nestedIssueFound.ActionResultType = newStatus;
                                    nestedIssueFound.Error = validationAttention;
                                    hasMatch = true;
                                    childUpdated = true;

                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        $"Updated nested elevation node to {newStatus}",
                                        new Dictionary<string, object>
                                        {
                                            { "IssueId", issue.IssueId },
                                            { "FlagId", nestedIssueFound.FlagHandleId ?? "empty" }
                                        });
                                }

                                // Also calculate parent status based on all nested results
                                if (elevationResList.Any())
                                {
                                    // This roll-up differs from CalculateParentStatus. Any Invalid
                                    // gives Invalid, all Valid gives Valid, and anything else
                                    // gives None. Statuses [Valid, Valid, None] give None here,
                                    // while the majority rule would give Valid. The roll-up runs
                                    // even when no child matched, so the parent can change without
                                    // a match.
                                    var calculatedParentStatus = elevationResList.Any(n => n.ActionResultType == ActionResultType.Invalid)
                                        ? ActionResultType.Invalid
                                        : elevationResList.All(n => n.ActionResultType == ActionResultType.Valid)
                                            ? ActionResultType.Valid
                                            : ActionResultType.None;

                                    // The parent is written and logged only when the computed
                                    // status differs from the current one.
                                    if (operationResult.ActionResultType != calculatedParentStatus)
                                    {
                                        operationResult.ActionResultType = calculatedParentStatus;

                                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                            "Updated parent ElevationResult from child states",
                                            new Dictionary<string, object>
                                            {
                                                { "IssueId", issue.IssueId },
                                                { "NewParentStatus", calculatedParentStatus.ToString() },
                                                { "ChildUpdated", childUpdated }
                                            });
                                    }
                                }
                                // The loop moves on even when no elevation entry matched, so the
                                // generic list handling never runs for an ElevationResult that
                                // holds EdgeElevation items.
                                continue;
                            }
                        }

                        // Handle collections that might contain nested results
                        if (operationResult.Value is List<OperationResult> childResults)
                        {
                            // Resolving a node issue as Valid removes the matching children
                            // instead of marking them, and first stores them under the flag so a
                            // later Invalid can bring them back.
                            if (resultName == $"{nameof(EdgeAttributes.NodesResult)}" &&
                                newStatus == ActionResultType.Valid)
                            {
                                // The matches are captured before RemoveAll deletes them. Each one
                                // is kept together with the tip FlaggedNakedTip returns for it,
                                // and this tip is restored on a later Invalid.
                                var resolvedResults = childResults
                                    .Where(nested => IsMatchingAttribute(nested, issue))
                                    .Select(nested => new ResolvedNodeResult(nested, FlaggedNakedTip(issue.FlagId, nested)))
                                    .ToList();
                                // Results are stored only when there is at least one match and a
                                // non-empty flag. A second Valid resolution for the same flag
                                // replaces the earlier stored list.
                                if (resolvedResults.Count > 0 && !string.IsNullOrEmpty(issue.FlagId))
                                {
                                    _resolvedNodeResultsByFlagId[issue.FlagId] = resolvedResults;
                                }

                                // RemoveAll uses the same predicate as the capture above, so
                                // exactly the stored children leave the list.
                                var removedCount = childResults.RemoveAll(nested => IsMatchingAttribute(nested, issue));
                                if (removedCount > 0)
                                {
                                    hasMatch = true;
                                    childUpdated = true;
                                    // For example, three children with one removed leaves two, and
                                    // the parent status is recomputed from those two. If every
                                    // child is removed, the parent becomes None.
                                    operationResult.ActionResultType = childResults.Any()
                                        ? CalculateParentStatus(childResults)
                                        : ActionResultType.None;
                                    if (!childResults.Any())
                                    {
                                        // An emptied list is replaced with null, so the parent
                                        // stops holding an empty collection. A later restore
                                        // builds a new list for it.
                                        operationResult.Value = null;
                                    }

                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        "Removed resolved node result from NodesResult",
                                        new Dictionary<string, object>
                                        {
                                            { "IssueId", issue.IssueId },
                                            { "FlagId", issue.FlagId },
                                            { "RemovedCount", removedCount },
                                            { "RemainingChildren", childResults.Count },
                                            { "NewParentStatus", operationResult.ActionResultType.ToString() }
                                        });
                                }
                            }
                            else
                            {
                                // Every other status, and every Overlap list, takes this path. The
                                // break after the first match means siblings that share the flag
                                // keep their old status.
                                foreach (var nestedResult in childResults)
                                {
                                    if (IsMatchingAttribute(nestedResult, issue))
                                    {
                                        var previousChildStatus = nestedResult.ActionResultType;
                                        nestedResult.ActionResultType = newStatus;
                                        nestedResult.Error = validationAttention;
                                        hasMatch = true;
                                        childUpdated = true;

                                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                            $"Updated nested individual result to {newStatus}",
                                            new Dictionary<string, object>
                                            {
                                                { "IssueId", issue.IssueId },
                                                { "ResultName", resultName },
                                                { "FlagId", nestedResult.FlagHandleId ?? "empty" },
                                                { "OriginalStatus", previousChildStatus.ToString() }
                                            });
                                        break; // SPECIFIC CHILD FOUND do NOT update remaining siblings under [ResultName]
                                    }
                                }
                            }

                            // After updating all children, recalculate parent status based on all children
                            // This ensures the entire OperationResult process group shows the correct overall status
                            if (childResults.Any())
                            {
                                // In the removal branch the parent was already recalculated from
                                // the same list, so this check finds no change and logs nothing.
                                var calculatedParentStatus = CalculateParentStatus(childResults);

                                if (operationResult.ActionResultType != calculatedParentStatus)
                                {
                                    var previousParentStatus = operationResult.ActionResultType;
                                    operationResult.ActionResultType = calculatedParentStatus;

                                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                        $"Updated parent {resultName} status based on all children",
                                        new Dictionary<string, object>
                                        {
                                            { "IssueId", issue.IssueId },
                                            { "ResultName", resultName },
                                            { "NewParentStatus", calculatedParentStatus.ToString() },
                                            { "PreviousParentStatus", previousParentStatus.ToString() },
                                            { "ChildrenCount", childResults.Count },
                                            { "ChildUpdated", childUpdated }
                                        });
                                }
                            }
                        }
                        else if (IsMatchingAttribute(operationResult, issue))
                        {
                            // A result that holds no child list is compared against the flag
                            // directly and updated in place.
                            operationResult.ActionResultType = newStatus;
                            operationResult.Error = validationAttention;
                            hasMatch = true;

                            _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                                $"Updated individual result to {newStatus}",
                                new Dictionary<string, object>
                                {
                                    { "IssueId", issue.IssueId },
                                    { "ResultName", resultName },
                                    { "FlagId", operationResult.FlagHandleId }
                                });
                        }
                    }
                }

                // With no match, only a log entry is written. The collection is not touched and no
                // publish is queued.
                if (!hasMatch)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "No matching attribute found to update",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "LineId", issue.LineId },
                            { "FlagId", issue.FlagId },
                            { "IssueType", issue.LotLineIssueType }
                        });
                }
                else
                {
                    // Optional local refresh for high-volume repeated-edit paths.
                    if (refreshEdgeGeometryAfterUpdate)
                    {
                        // The default path hands the edge to UpdateEdgeInCollection for a full
                        // refresh after each status change.
                        UpdateEdgeInCollection(edge);
                    }
                    else
                    {
                        // The cheaper path swaps the edge object into _gradingLotLines, matched by
                        // ObjectId handle value. Entries that are not EdgeWrapperBase are skipped,
                        // and if nothing matches the collection stays as it was.
                        var edgeIndex = _gradingLotLines.FindIndex(g =>
                            g is EdgeWrapperBase existingEdge &&
                            existingEdge.ObjectId.Handle.Value == edge.ObjectId.Handle.Value);
                        if (edgeIndex >= 0)
                        {
                            _gradingLotLines[edgeIndex] = edge;
                        }
                    }

                    // PERFORMANCE: don't block UI thread with JSON serialization (large collections can stall UI).
                    QueueBackgroundTask(PublishStateAsync(nameof(UpdateAttributeStatus), persistJson: true, refreshUi: true, traceSessionId: _activeAutofixTraceSessionId), $"{nameof(UpdateAttributeStatus)}.PublishState");

                    // The publish is only queued before this log line, so the success message does
                    // not mean the JSON has been written yet.
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                        "Successfully updated attribute status and queued JSON publish",
                        new Dictionary<string, object>
                        {
                            { "IssueId", issue.IssueId },
                            { "NewStatus", newStatus.ToString() },
                            { "EdgeRefreshed", refreshEdgeGeometryAfterUpdate },
                            { "JsonPublishQueued", true },
                            { "AutofixPublishBatchActive", IsAutofixPublishBatchActive() }
                        });
                }
            }
            catch (Exception ex)
            {
                // The log data falls back to "null" strings so that a missing issue cannot throw
                // again inside the handler.
                _logger.LogError("SimplifiedGradingReviewViewModel.UpdateAttributeStatus",
                    $"Error updating attribute to {newStatus}", ex,
                    new Dictionary<string, object>
                    {
                        { "IssueId", issue?.IssueId ?? "null" },
                        { "LineId", issue?.LineId ?? "null" },
                        { "FlagId", issue?.FlagId ?? "null" },
                        { "NewStatus", newStatus.ToString() }
                    });
            }
        }

        /// <summary>
        /// Calculates the parent StatusTag(ActionResultType) based on the statuses of all child attributes.
        /// 
        /// Business Rules:
        /// - If there are no children → Parent gets None status
        /// - If any child has Invalid status → Parent gets Invalid status
        /// - Otherwise → Parent gets the most frequent child status
        /// </summary>
        /// <param name="children">List of child process attributes/result attributes</param>
        /// <returns>The calculated parent StatusTag</returns>
        private ActionResultType CalculateParentStatus(List<OperationResult>? children)
        {
            // A null or empty list returns None straight away, without writing a log entry.
            if (children == null || !children.Any())
            {
                return ActionResultType.None;
            }

            // Any exception in the grouping or ordering below makes the method return Invalid, so
            // a failure marks the parent as needing attention.
            try
            {
                // Count child statuses for analysis
                var statusCounts = children
                    .GroupBy(c => c.ActionResultType)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Rule 1: If ANY child has Invalid status, parent gets Invalid status
                if (statusCounts.ContainsKey(ActionResultType.Invalid) && statusCounts[ActionResultType.Invalid] > 0)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                        "Parent status set to Invalid due to Invalid children",
                        new Dictionary<string, object>
                        {
                            { "InvalidChildrenCount", statusCounts[ActionResultType.Invalid] },
                            { "TotalChildren", children.Count }
                        });
                    // Invalid wins whatever the counts are. For example, one Invalid child among
                    // ten Valid children gives Invalid.
                    return ActionResultType.Invalid;
                }

                // These are the groups left after removing Invalid, with one key-and-count pair
                // for each distinct remaining status.
                var nonPendingCounts = statusCounts
                    .Where(kvp => kvp.Key != ActionResultType.Invalid)
                    .ToList();

                if (!nonPendingCounts.Any())
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                        "No non-Invalid statuses found - defaulting to None",
                        new Dictionary<string, object>
                        {
                            { "TotalChildren", children.Count }
                        });
                    return ActionResultType.None;
                }

                // Rule 2: Parent takes the most frequent remaining child status
                var dominantNonPendingStatus = nonPendingCounts
                    .OrderByDescending(kvp => kvp.Value)
                    .FirstOrDefault();

                // Example: [Valid, Valid, None] counts as Valid:2 and None:1, so the parent
                // becomes Valid. OrderByDescending is stable, so on a tie the group enumerated
                // first in the dictionary wins.
                var calculatedParentStatus = dominantNonPendingStatus.Key;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                    "Calculated parent status based on majority",
                    new Dictionary<string, object>
                    {
                        { "ParentStatus", calculatedParentStatus.ToString() },
                        { "MajorityCount", dominantNonPendingStatus.Value },
                        { "TotalChildren", children.Count },
                        { "StatusBreakdown", string.Join(", ", statusCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}")) }
                    });

                return calculatedParentStatus;
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.CalculateParentStatus",
                    "Error calculating parent status - defaulting to Invalid", ex,
                    new Dictionary<string, object>
                    {
                        { "ChildrenCount", children?.Count ?? 0 }
                    });

                return ActionResultType.Invalid; // Safe fallback
            }
        }

        /// <summary>
        /// Checks if an attribute matches the specific issue being resolved.
        /// This prevents updating unrelated attributes that just happen to be in the same edge.
        /// Uses FlagHandleId for EXACT matching with grid data.
        /// </summary>
        private bool IsMatchingAttribute(OperationResult attribute, GradingElementPreparationStatus issue)
        {
            // A null attribute or an empty FlagHandleId never matches. As a result, an issue with
            // an empty FlagId cannot match any attribute.
            if (attribute == null || string.IsNullOrEmpty(attribute.FlagHandleId))
                return false;

            DetermineIssueTypeFromProcessType(attribute.ProcessType);

            // IMPORTANT: ONLY use FlagHandleId matching to prevent multiple attributes from being updated
            return attribute.FlagHandleId == issue.FlagId;
        }

        /// <summary>
        /// Cancels the active AutoCAD command by sending ESC key.
        /// Uses the same approach as the button commands (check commands).
        /// </summary>
        private void CancelActiveCommand()
        {
            try
            {
                // Without an active document or editor, nothing is sent and only a log entry
                // records it.
                var document = DocumentManager.ActiveDocument;
                // The ESC character is queued to the command line with activate true,
                // wrapUpInactiveDoc false and echoCommand false, so it reaches the active document
                // without being echoed.
                if (document?.Editor != null)
                {
                    // Log that we're attempting to cancel
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Canceling active AutoCAD command", new Dictionary<string, object>
                        {
                            { "EditorAvailable", true }
                        });

                    // Send the essential canceling commandstring
                    document.SendStringToExecute("\u001b", true, false, false);

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Successfully sent cancel command (ESC)");
                }
                else
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                        "Editor not available for canceling command");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.CancelActiveCommand",
                    "Error canceling active command", ex);
            }
        }

        /// <summary>
        /// Handles reprocessing of current command when user chooses to reprocess errors.
        /// Reruns the current command and refreshes the review data.
        /// </summary>
        private void OnReprocessErrors(bool shouldReprocess)
        {
            // A false argument does nothing: no command is sent, no JSON update is queued and the
            // UI is not refreshed.
            if (shouldReprocess)
            {
                try
                {
                    // Get the current document
                    var document = DocumentManager.ActiveDocument;
                    if (document == null)
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors", "No active document available");
                        return;
                    }

                    // Get the command name for the current ProcessType
                    string commandName = string.Empty;
                    // LineWork2D and LineWork3D map to line-work command names, and every other
                    // process type maps to its check command name.
                    if (_currentProcessType == ProcessType.LineWork2D || _currentProcessType == ProcessType.LineWork3D)
                    {
                        commandName = ProcessTypeHelper.GetLineWorkCommandName(_currentProcessType);
                    }
                    else
                    {
                        commandName = ProcessTypeHelper.GetCheckCommandName(_currentProcessType);
                    }

                    // An empty command name is logged as an error. The JSON update and UI refresh
                    // after the try block still run.
                    if (!string.IsNullOrEmpty(commandName))
                    {
                        // Retrieve the command instance from the predefined dictionary
                        if (CommandInstances.TryGetValue(commandName.ToUpper(), out var commandInstance))
                        {
                            // Get the command parameter
                            var commandParameter = commandInstance.CommandParameter;
                            // The lookup uses the uppercased command name. The instance's
                            // CommandParameter string is what actually gets sent, so an instance
                            // without one cannot be reprocessed.
                            if (!string.IsNullOrEmpty(commandParameter))
                            {
                                _logger.LogOperation("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                    $"Reprocessing current command via SendStringToExecute using Parameter property",
                                    new Dictionary<string, object>
                                    {
                                        { "CommandName", commandName },
                                        { "CommandType", commandInstance.GetType().Name },
                                        { "CommandParameter", commandParameter },
                                        { "ProcessType", _currentProcessType.ToString() }
                                    });

                                // Execute the command with its specific parameter - this will trigger the actual command execution
                                document.SendStringToExecute(commandParameter, true, false, false);
                            }
                            else
                            {
                                _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                    $"Command instance {commandInstance.GetType().Name} has no Parameter property");
                            }
                        }
                        else
                        {
                            _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                                $"Unknown command name: {commandName}");
                        }
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                            $"Could not get command name for ProcessType: {_currentProcessType}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.OnReprocessErrors",
                        "Error reprocessing current command", ex);
                }

                // Update JSON data with reprocessing results
                QueueBackgroundTask(UpdateJsonDataAsync(nameof(OnReprocessErrors)), $"{nameof(OnReprocessErrors)}.UpdateJsonData");
                // The JSON update is queued and the UI refreshed even when the command could not
                // be found or sent. The refresh is skipped only after the view model has been
                // disposed.
                if (!_disposed)
                {
                    RefreshUI($"{nameof(OnReprocessErrors)} - Reprocessing completed");
                }
            }
        }

        /// <summary>
        /// Handles submitting the next command when user chooses to proceed to the next step.
        /// Persists the JSON handoff data, submits the next command and closes this review window.
        /// </summary>
        private async Task OnSubmitAsync(object eventDataObject)
        {
            // The flush is awaited first, so the handoff data is written before the next command
            // can start reading it.
            try
            {
                await FlushJsonDataForHandoffAsync("OnSubmit");

                // The next command runs only when the event data is a string, and the string's
                // content is not used. Window cleanup below runs either way, even when no next
                // command name is set.
                if (eventDataObject is not null && eventDataObject is string eventString)
                {
                    // Use the predefined next command name based on current ProcessType
                    if (!string.IsNullOrEmpty(_nextCommandName))
                    {
                        ExecuteCheckCommand(_nextCommandName);
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.OnSubmit",
                            $"No next command name available for ProcessType: {_currentProcessType}");
                    }
                }
                // ConfigureAwait(false) lets the cleanup continue off the captured context.
                await RunWindowCloseCleanupAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // A non-critical exception from the flush, the command or the cleanup ends up
                // here. In that case the remaining steps are skipped and the window is not closed
                // by this method. Critical exceptions pass the filter and propagate.
                _logger.LogError("GradingFeatureLinesReviewViewModel.OnSubmit",
                    "Failed to persist JSON handoff data before submitting next command", ex,
                    new Dictionary<string, object>
                    {
                        [nameof(ProcessType)] = _currentProcessType.ToString(),
                        ["NextCommandName"] = _nextCommandName ?? string.Empty
                    });
            }
        }
    }
}
