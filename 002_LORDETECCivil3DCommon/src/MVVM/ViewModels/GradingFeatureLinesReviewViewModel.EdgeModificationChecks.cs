/*
 * Decides which active review issues a manual edit of a grading edge should resolve, and refreshes
 * the review viewer after such edits. GetActiveIssuesForEdgeModification picks the issues whose
 * LineId points at the edge. ShouldResolveIssueForManualEdgeModification weighs each one against
 * the edge's ModifiedEventArgs: it either resolves outright on an endpoint change or asks
 * IsFlagAtInvalidPosition. That method finds the moved endpoint and walks the edge's stored
 * operation results to see whether the issue's own flag object sits at that point, using one
 * shared point tolerance. Distance helpers, a logger for faulted background tasks and the
 * state-publish entry point sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using Environment = System.Environment;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Manual Edge Geometry Modification Monitoring

        /// <summary>
        /// Gets active issues related to a specific edge that should re-check on manual geometry change.
        /// Matches by objectId (DTO handle match or lineId == edge.ObjectId.Handle.ToString()).
        /// </summary>
        private List<GradingElementPreparationStatus> GetActiveIssuesForEdgeModification(EdgeWrapperBase edge)
        {
            // Every exit returns a fresh list, so callers can change it freely; a null edge gives
            // an empty list and skips both trace calls.
            var result = new List<GradingElementPreparationStatus>();

            if (edge == null)
            {
                return result;
            }

            // An invalid or null ObjectId leaves edgeId empty. In that case only
            // DtoHandleMatchesEdge can match, because the second test below is guarded so it never
            // compares a LineId against an empty string.
            var edgeId = edge.ObjectId.IsValid && !edge.ObjectId.IsNull
                ? edge.ObjectId.Handle.ToString()
                : string.Empty;

            // activeIssues is read once and used for both the loop and the logged counts, so
            // ActiveIssueCount always matches the list that was actually scanned, null entries
            // included.
            var activeIssues = _issueStateManager.GetActiveIssues();
            foreach (var issue in activeIssues)
            {
                if (issue == null)
                {
                    continue;
                }

                // An issue matches if its LineId passes the wrapper's own handle test, or equals
                // the edge handle text ignoring case. For example, a LineId of "1a3f" matches an
                // edge whose handle prints as "1A3F".
                var matchesObjectId = EdgeWrapperBase.DtoHandleMatchesEdge(issue.LineId, edge)
                    || (!string.IsNullOrEmpty(edgeId) && string.Equals(issue.LineId, edgeId, StringComparison.OrdinalIgnoreCase));

                if (matchesObjectId)
                {
                    result.Add(issue);
                }
            }

            // The operation log keeps the matched issue ids comma-and-space separated for reading,
            // while the trace event below uses bare commas and snake_case keys.
            _logger.LogOperation("SimplifiedGradingReviewViewModel.GetActiveIssuesForEdgeModification", "Matched active issues for modified edge",
                new Dictionary<string, object>
                {
                    {"EdgeId", edgeId},
                    {"EdgeHandleId", edge.HandleId ?? string.Empty},
                    {"ActiveIssueCount", activeIssues.Count},
                    {"MatchedIssueCount", result.Count},
                    {"MatchedIssueIds", string.Join(", ", result.Select(i => i.IssueId))}
                });

            // The outcome is recorded as "matched" whenever at least one issue is returned and
            // "no_match" otherwise, including when the active issue list was empty.
            RecordAutofixUiTraceEvent(
                null,
                "manual_edge_issue_match_complete",
                "manual_edge_monitor",
                null,
                result.Count > 0 ? "matched" : "no_match",
                null,
                new Dictionary<string, object>
                {
                    {"edge_id", edgeId},
                    {"edge_handle_id", edge.HandleId ?? string.Empty},
                    {"active_issue_count", activeIssues.Count},
                    {"matched_issue_count", result.Count},
                    {"matched_issue_ids", string.Join(",", result.Select(i => i.IssueId))}
                },
                true);

            return result;
        }

        /// <summary>
        /// Determines whether a dependent issue should be resolved because the user manually edited its target edge.
        /// </summary>
        private bool ShouldResolveIssueForManualEdgeModification(
            GradingElementPreparationStatus issue,
            EdgeWrapperBase edge,
            string modificationType,
            out string resolutionStrategy)
        {
            // The strategy is set before any exit, so callers always get "flag_position" back on
            // the false paths and on every path that ends in the flag check.
            resolutionStrategy = "flag_position";
            if (issue == null || edge == null)
            {
                return false;
            }

            // Drag-end can produce an edge ModifiedCallback without endpoint fields populated. Fall
            // back to the flag-position match.
            if (!string.Equals(modificationType, "Modified", StringComparison.OrdinalIgnoreCase))
            {
                // Any modificationType other than "Modified" (compared ignoring case) ignores
                // issue type and uses only the flag-position test, which itself returns false when
                // ModifiedEventArgs is null.
                return IsFlagAtInvalidPosition(issue, edge);
            }

            // geometryChanged is true if either the edge endpoints or the feature-line endpoints
            // moved beyond the global point tolerance, or if one side of a pair is null while the
            // other is not.
            var geometryChanged = HasManualEdgeEndpointChange(edge);
            // Overlap issues on a moved edge resolve without any flag lookup; how far the
            // endpoints moved and which one moved do not matter.
            if (string.Equals(issue.LotLineIssueType, "Overlap", StringComparison.OrdinalIgnoreCase) && geometryChanged)
            {
                resolutionStrategy = "overlap_edge_geometry_changed";
                return true;
            }

            // A Node issue whose description or content mentions overhang or underhang always
            // resolves once an endpoint moved. The flag check only chooses which strategy name is
            // reported, so a failed flag lookup still returns true.
            if (string.Equals(issue.LotLineIssueType, "Node", StringComparison.OrdinalIgnoreCase) && geometryChanged && IsHangingNodeIssue(issue))
            {
                if (IsFlagAtInvalidPosition(issue, edge))
                {
                    resolutionStrategy = "hanging_node_flag_position";
                    return true;
                }

                resolutionStrategy = "hanging_node_endpoint_changed";
                return true;
            }

            // All remaining cases fall through to the flag check: Modified edits with unchanged
            // endpoints, node issues that are not hanging, and every other issue type.
            return IsFlagAtInvalidPosition(issue, edge);
        }

        /// <summary>
        /// Returns false when the edge or its ModifiedEventArgs is missing, so an event without
        /// recorded points never counts as a geometry change.
        /// </summary>
        private static bool HasManualEdgeEndpointChange(EdgeWrapperBase edge)
        {
            var args = edge?.ModifiedEventArgs;
            if (args == null)
            {
                return false;
            }

            // The four pairs are tested in order and evaluation stops at the first pair that
            // differs.
            return HasPointChanged(args.OriginalStartPoint, args.NewStartPoint)
                || HasPointChanged(args.OriginalEndPoint, args.NewEndPoint)
                || HasPointChanged(args.FeatureLineOriginalStartPoint, args.FeatureLineNewStartPoint)
                || HasPointChanged(args.FeatureLineOriginalEndPoint, args.FeatureLineNewEndPoint);
        }

        /// <summary>
        /// Compares one original and new point pair using the global tolerance from
        /// DocumentManager.
        /// </summary>
        private static bool HasPointChanged(Point3dWrapper originalPoint, Point3dWrapper newPoint)
        {
            if (originalPoint == null || newPoint == null)
            {
                // Two nulls count as unchanged; exactly one null counts as changed. For example,
                // (null, null) gives false and (null, point) gives true.
                return !ReferenceEquals(originalPoint, newPoint);
            }

            // Wrapper points are copied into Point3d values so the per-axis tolerance test in
            // IsPointEqual applies.
            return !IsPointEqual(
                new Point3d(originalPoint.X, originalPoint.Y, originalPoint.Z),
                new Point3d(newPoint.X, newPoint.Y, newPoint.Z),
                DocumentManager.GlobalEqualPointTolerance);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Uses true 3D distance with an inclusive bound. For example, (0,0,0) against (3,4,0) is
        /// 5, so a minDistance of 5 returns true and 5.01 returns false. A null point on either
        /// side returns false.
        /// </summary>
        private static bool HasMovedAtLeast(Point3dWrapper a, Point3dWrapper b, double minDistance)
        {
            if (a == null || b == null)
            {
                return false;
            }

            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            var dz = a.Z - b.Z;
            // Comparing squared distance against minDistance squared would give the same answer
            // without the square root; the root keeps minDistance in drawing units.
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)) >= minDistance;
        }

        /// <summary>Distance between a wrapped point and an AutoCAD Point3d.</summary>
        private static double DistanceFromWrapperToPoint(Point3dWrapper w, Point3d p)
        {
            // A null wrapper yields positive infinity, so any "closer than" test fails and the
            // point sorts last when distances are ordered.
            if (w == null) { return double.PositiveInfinity; }
            var dx = w.X - p.X;
            var dy = w.Y - p.Y;
            var dz = w.Z - p.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Distance between two wrapped points.</summary>
        private static double DistanceBetweenWrappers(Point3dWrapper a, Point3dWrapper b)
        {
            // A null point yields NaN rather than infinity. Every <, > or == comparison with NaN
            // is false, so callers must test with double.IsNaN to tell it apart from a real
            // distance.
            if (a == null || b == null) { return double.NaN; }
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// The check is case-insensitive and joins Description and Content with a space, so
        /// "Overhang" in either field, or "UNDERHANG", marks the issue as hanging.
        /// </summary>
        private static bool IsHangingNodeIssue(GradingElementPreparationStatus issue)
        {
            // Null Description or Content is replaced with an empty string, so an issue with
            // neither field set returns false instead of throwing.
            var text = ((issue.Description ?? string.Empty) + " " + (issue.Content ?? string.Empty)).ToLowerInvariant();
            return text.Contains("overhang") || text.Contains("underhang");
        }

        /// <summary>
        /// Triggers an immediate viewer refresh plus a second one 250 ms later. The delayed pass
        /// lets a refresh catch state that settles after the modify callback returns.
        /// </summary>
        private void ScheduleManualEdgeModifiedViewerRefresh(EdgeWrapperBase edge, string modificationType)
        {
            // No refresh is requested while the view model is disposed or while a trim-extend or
            // bulk autofix is running, because those operations drive their own refreshes.
            if (_disposed || _trimExtendAutofixInProgress || _bulkAutofixInProgress)
            {
                return;
            }

            // The handle text and HandleId are captured as strings now, so the delayed task never
            // reads the edge or its ObjectId after the delay.
            var edgeId = edge != null && edge.ObjectId.IsValid && !edge.ObjectId.IsNull
                ? edge.ObjectId.Handle.ToString()
                : string.Empty;

            RecordAutofixUiTraceEvent(
                null,
                "manual_edge_viewer_refresh_requested",
                "manual_edge_monitor",
                null,
                "requested",
                null,
                new Dictionary<string, object>
                {
                    {"reason", "manual_edge_modified"},
                    {"edge_id", edgeId},
                    {"edge_handle_id", edge?.HandleId ?? string.Empty},
                    {"modification_type", modificationType ?? string.Empty}
                },
                true);

            // Direct structural refresh — same path discovery/autofix use.
            SchedulePostFixViewerRefresh(null, "manual_edge_modified", null);

            // The delayed task is not awaited. QueueBackgroundTask only attaches a continuation
            // that logs it if it faults.
            QueueBackgroundTask(
                ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(edgeId, edge?.HandleId, modificationType),
                "ManualEdgeModifiedViewerRefresh.Delay");
        }

        /// <summary>
        /// Runs off the caller's context because of ConfigureAwait(false). Only the disposed and
        /// trim-extend flags are checked again after the wait; the bulk autofix flag is not.
        /// </summary>
        private async Task ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(string edgeId, string edgeHandleId, string modificationType)
        {
            // The 250 ms here matches the delay_ms value written to the trace event below; both
            // must be changed together.
            await Task.Delay(250).ConfigureAwait(false);
            // State can change during the delay, so the flags are read again here rather than
            // trusting the check made before scheduling.
            if (_disposed || _trimExtendAutofixInProgress)
            {
                return;
            }

            RecordAutofixUiTraceEvent(
                null,
                "manual_edge_viewer_refresh_requested",
                "manual_edge_monitor",
                null,
                "requested_delayed",
                null,
                new Dictionary<string, object>
                {
                    {"reason", "manual_edge_modified_delayed"},
                    {"edge_id", edgeId ?? string.Empty},
                    {"edge_handle_id", edgeHandleId ?? string.Empty},
                    {"modification_type", modificationType ?? string.Empty},
                    {"delay_ms", 250}
                },
                true);

            // The reason string differs from the immediate call, so the two refreshes can be told
            // apart in the viewer refresh path and in logs.
            SchedulePostFixViewerRefresh(null, "manual_edge_modified_delayed", null);
        }

        /// <summary>
        /// Matches when every axis differs by at most the tolerance, bounds inclusive. For example,
        /// with tolerance 0.001, (0,0,0) and (0.0005,0.0008,0.001) match, while a 0.0011 offset on
        /// any single axis does not pass the per-axis test.
        /// </summary>
        private static bool IsPointEqual(Point3d p1, Point3d p2, double tolerance)
        {
            // Use per-axis comparison so a 3D-with-small-Z-drift point still matches when X/Y are coincident.
            double dx = Math.Abs(p1.X - p2.X);
            double dy = Math.Abs(p1.Y - p2.Y);
            double dz = Math.Abs(p1.Z - p2.Z);
            // matchXY also requires Z to lie within the tolerance, so it is a full 3D box test,
            // not a plan-only test.
            bool matchXY = dx <= tolerance && dy <= tolerance && dz <= tolerance;

            // Fallback to true 3D distance for edge cases where tolerance is very small
            if (!matchXY && tolerance < 0.01)
            {
                // The Euclidean distance is computed only when the per-axis test failed and the
                // tolerance is below 0.01; otherwise the per-axis result is returned directly.
                double dist3D = Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2) + Math.Pow(p1.Z - p2.Z, 2));
                return dist3D <= tolerance;
            }

            return matchXY;
        }

        /// <summary>
        /// Validates if a flag's position matches the moved endpoint of the edge
        /// </summary>
        private bool IsFlagAtInvalidPosition(GradingElementPreparationStatus issue, EdgeWrapperBase edge)
        {
            // Returns false without searching when the issue has no FlagId or the edge carries no
            // ModifiedEventArgs, so issues without a flag can never resolve through this path.
            if (string.IsNullOrEmpty(issue.FlagId) || edge?.ModifiedEventArgs == null)
            {
                return false;
            }

            try
            {
                var args = edge.ModifiedEventArgs;
                // Elevation issues switch to the feature-line anchor points only when all four
                // feature-line points are present; otherwise they fall back to the plain edge
                // endpoints like every other type.
                var isProcessedElevation = issue.LotLineIssueType == "Elevation"
                    && args.FeatureLineOriginalStartPoint != null && args.FeatureLineOriginalEndPoint != null
                    && args.FeatureLineNewStartPoint != null && args.FeatureLineNewEndPoint != null;
                // All four points come from the same source, either edge points or feature-line
                // points. Start and end comparisons therefore never mix the two sets.
                var originalStart = isProcessedElevation ? args.FeatureLineOriginalStartPoint : args.OriginalStartPoint;
                var originalEnd = isProcessedElevation ? args.FeatureLineOriginalEndPoint : args.OriginalEndPoint;
                var newStart = isProcessedElevation ? args.FeatureLineNewStartPoint : args.NewStartPoint;
                var newEnd = isProcessedElevation ? args.FeatureLineNewEndPoint : args.NewEndPoint;

                bool startPointChanged = false;
                bool endPointChanged = false;

                // A pair with a null side is treated as unchanged here, which differs from
                // HasPointChanged, where a single null counts as a change.
                if (originalStart != null && newStart != null)
                {
                    var originalStartAutoCAD = new Point3d(originalStart.X, originalStart.Y, originalStart.Z);
                    var newStartAutoCAD = new Point3d(newStart.X, newStart.Y, newStart.Z);
                    startPointChanged = !IsPointEqual(originalStartAutoCAD, newStartAutoCAD, DocumentManager.GlobalEqualPointTolerance);
                }

                if (originalEnd != null && newEnd != null)
                {
                    var originalEndAutoCAD = new Point3d(originalEnd.X, originalEnd.Y, originalEnd.Z);
                    var newEndAutoCAD = new Point3d(newEnd.X, newEnd.Y, newEnd.Z);
                    endPointChanged = !IsPointEqual(originalEndAutoCAD, newEndAutoCAD, DocumentManager.GlobalEqualPointTolerance);
                }

                // When neither endpoint moved within tolerance, no flag lookup is made, so a drag
                // that ends where it started resolves nothing.
                var pointsChanged = startPointChanged || endPointChanged;

                if (!pointsChanged)
                {
                    // No actual geometry changes
                    return false;
                }

                // Determine which endpoint moved.
                // For Node/Overhang issues, search at the NEW position of the moved endpoint.
                var isOverhangIssue = issue.LotLineIssueType == "Node"
                    && (issue.Description?.Contains("Overhang") == true
                        || issue.Content?.Contains("Overhang") == true);

                Point3d pointToSearch;
                // The start point wins when both endpoints moved, so only the start-side flag is
                // searched. The overhang test matches "Overhang" case-sensitively and ignores
                // "Underhang", which sends underhang issues down the old-position branch.
                if (isOverhangIssue)
                {
                    // The user manually extends a line to fix an overhang, so the NEW endpoint is
                    // where the line should now terminate.
                    pointToSearch = startPointChanged ? newStart.GetAutocadPoint3d() : newEnd.GetAutocadPoint3d();
                }
                else
                {
                    // Other issue types: use the OLD position of the moved endpoint
                    pointToSearch = startPointChanged ? originalStart.GetAutocadPoint3d() : originalEnd.GetAutocadPoint3d();
                }

                // The search point may be the new or the old endpoint, depending on the branch
                // above; FindFlagIdForChangedPoint checks whichever point it is given.
                var flagIdForChangedPoint = FindFlagIdForChangedPoint(edge, pointToSearch);

                // The issue should be resolved if we found the SAME flag that this issue is for
                var shouldResolve = !string.IsNullOrEmpty(flagIdForChangedPoint) && flagIdForChangedPoint == issue.FlagId;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition", "Checked flag position validity using proven endpoint change detection", new Dictionary<string, object>
                {
                    {"FlagId", issue.FlagId},
                    {"IssueType", issue.LotLineIssueType},
                    {"Description", issue.Description ?? "null"},
                    {"StartPointChanged", startPointChanged},
                    {"EndPointChanged", endPointChanged},
                    {"PointsChanged", pointsChanged},
                    {"IsOverhangIssue", isOverhangIssue},
                    {"UsedNewPointForOverhang", isOverhangIssue},
                    {"UsedFeatureLineAnchorsForElevation", isProcessedElevation},
                    {"FlagIdForChangedPoint", flagIdForChangedPoint ?? "null"},
                    {"ShouldResolve", shouldResolve}
                });

                // Resolution needs an exact, case-sensitive match between the flag handle found at
                // the point and the issue's FlagId. A different flag at the same spot does not
                // resolve this issue.
                return shouldResolve;
            }
            catch (Exception ex)
            {
                // Any exception, from reading the points or from the flag search, is logged and
                // reported as false, so the issue stays open instead of being resolved.
                _logger.LogError("SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition", "Error checking flag position validity", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Returns the first flag handle whose geometry lies at the given point, or an empty string
        /// when there is none. The parameter is named originalPoint, but overhang callers pass the
        /// new endpoint.
        /// </summary>
        private string FindFlagIdForChangedPoint(EdgeWrapperBase edge, Point3d originalPoint)
        {
            try
            {
                if (edge == null)
                {
                    return string.Empty;
                }

                // The same global tolerance used for endpoint change detection is used for flag
                // matching, so changing it affects both decisions at once.
                var tolerance = DocumentManager.GlobalEqualPointTolerance;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", "Starting comprehensive flag search for original point position", new Dictionary<string, object>
                {
                    {"EdgeId", edge.ObjectId.Handle.ToString()},
                    {"OriginalPoint", $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"},
                    {"Tolerance", tolerance}
                });

                // PRIMARY: Check all ProcessAttributes for flag results
                var flagId = CheckProcessAttributesForFlag(edge, originalPoint, tolerance);
                // ProcessAttributes are searched first. A match there ends the search, so the
                // individual result properties are only read when no process operation holds a
                // flag at the point.
                if (!string.IsNullOrEmpty(flagId))
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", "Found flag in ProcessAttributes", new Dictionary<string, object>
                    {
                        {"FlagId", flagId},
                        {"Method", "ProcessAttributes"}
                    });
                    return flagId;
                }

                // FALLBACK: Check all individual attribute results
                flagId = CheckIndividualResultsForFlag(edge, originalPoint, tolerance);
                // If both searches find nothing, an empty string is returned, which
                // IsFlagAtInvalidPosition treats as "no flag here".
                if (!string.IsNullOrEmpty(flagId))
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", "Found flag in individual results", new Dictionary<string, object>
                    {
                        {"FlagId", flagId},
                        {"Method", "IndividualResults"}
                    });
                    return flagId;
                }

                _logger.LogOperation("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", "No flag found for original point position after comprehensive search", new Dictionary<string, object>
                {
                    {"EdgeId", edge.ObjectId.Handle.ToString()},
                    {"OriginalPoint", $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"}
                });

                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", "Error finding flag ID for original point",
                    ex, new Dictionary<string, object>
                    {
                        {"EdgeId", edge?.ObjectId.Handle.ToString() ?? "null"},
                        {"OriginalPoint", $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"}
                    });
                return string.Empty;
            }
        }

        /// <summary>
        /// Check all ProcessAttributes for flag results matching the CHANGED point
        /// </summary>
        private string CheckProcessAttributesForFlag(EdgeWrapperBase edge, Point3d changedPoint, double tolerance)
        {
            // Reads the edge's ProcessAttributes list directly, so a null Attributes object
            // throws; FindFlagIdForChangedPoint catches that exception and returns an empty
            // string.
            var processAttributes = edge.Attributes.ProcessAttributes;
            if (processAttributes == null || !processAttributes.Any())
            {
                return string.Empty;
            }

            // Operations are checked in list order and the first flag found wins, so when two
            // operations have flags at the same point, the earlier one decides the result.
            foreach (var operation in processAttributes)
            {
                var flagId = CheckOperationResultForFlag(operation, changedPoint, tolerance, $"ProcessAttributes.{operation.ProcessType}");
                if (!string.IsNullOrEmpty(flagId))
                {
                    return flagId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// FALLBACK: Check individual attribute results
        /// </summary>
        private string CheckIndividualResultsForFlag(EdgeWrapperBase edge, Point3d changedPoint, double tolerance)
        {
            // The eight named results are checked in this fixed order, and null results are
            // skipped. The name travels into the log context so a match can be traced back to its
            // property.
            var attributeResults = new[]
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

            // Tuple deconstruction keeps each property name paired with its result object for the
            // context string.
            foreach (var (propertyName, attributeResult) in attributeResults)
            {
                if (attributeResult != null)
                {
                    var flagId = CheckOperationResultForFlag(attributeResult, changedPoint, tolerance, $"IndividualResults.{propertyName}");
                    if (!string.IsNullOrEmpty(flagId))
                    {
                        return flagId;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check a single OperationResult for flag (handles both single flags and nested operations)
        /// </summary>
        private string CheckOperationResultForFlag(OperationResult operationResult, Point3d originalPoint, double tolerance, string context)
        {
            // A null result yields an empty string, which callers read as "no flag found".
            if (operationResult == null)
            {
                return string.Empty;
            }

            // Check if this operation has a direct flag
            var result = CheckSingleOperationForFlag(operationResult, originalPoint, tolerance, context);
            // The operation's own flag is checked before its children, so a parent flag at the
            // point takes precedence over any nested flag.
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            // Check nested operations (like within SplitResult)
            if (operationResult.Value is List<OperationResult> nestedOperations)
            {
                // Nested lists are searched one level deep. Each child goes through
                // CheckSingleOperationForFlag rather than this method, so lists held in a child's
                // Value are not visited.
                foreach (var nestedOperation in nestedOperations)
                {
                    result = CheckSingleOperationForFlag(nestedOperation, originalPoint, tolerance, context + ".Nested");
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check a single OperationResult for flag at the given point
        /// Checks multiple points for flag geometry to handle different flag types
        /// </summary>
        private string CheckSingleOperationForFlag(OperationResult operation, Point3d originalPoint, double tolerance, string context)
        {
            // Operations without a FlagHandleId are skipped before any database access, so most
            // unflagged results cost only this check.
            if (operation == null || string.IsNullOrEmpty(operation.FlagHandleId))
            {
                return string.Empty;
            }

            try
            {
                // Both locals are set inside the callback below. They stay false and "Unknown"
                // when the object is of a type that no branch handles.
                var pointMatches = false;
                var flagGeometryInfo = "Unknown";

                // Try to get the flag object to check its geometry
                if (!ObjectHelpers.WithObjectByHandle<DBObject>(operation.FlagHandleId, OpenMode.ForRead, flagObj =>
                {
                    // Each geometry type uses its own reference point: a circle's center, a line's
                    // two ends, an arc's ends plus its center, a polyline's bounding-box center,
                    // and the two ends for any other curve.
                    if (flagObj is Curve curve)
                    {
                        // Handle different curve types
                        if (curve is Circle circle)
                        {
                            // For circles (like overlap flags), check the center
                            var center = circle.Center;
                            // A circle matches only at its center, so a point lying on the
                            // circle's outline does not match.
                            pointMatches = IsPointEqual(originalPoint, center, tolerance);
                            flagGeometryInfo = $"Circle(Center: {center.X:F3}, {center.Y:F3}, {center.Z:F3})";
                        }
                        else if (curve is Line line)
                        {
                            // For lines (split flags, extend flags), check both endpoints
                            var start = line.StartPoint;
                            var end = line.EndPoint;
                            // Either end of the line may match, so the check does not depend on
                            // which way the flag line was drawn.
                            pointMatches = IsPointEqual(originalPoint, start, tolerance) ||
                                         IsPointEqual(originalPoint, end, tolerance);
                            flagGeometryInfo = $"Line(Start: {start.X:F3}, {start.Y:F3}, End: {end.X:F3}, {end.Y:F3})";
                        }
                        else if (curve is Arc arc)
                        {
                            // For arcs (intersect flags), check both endpoints and center
                            var start = arc.StartPoint;
                            var end = arc.EndPoint;
                            var center = arc.Center;
                            // A match at any of the three points is enough. The arc center is
                            // included because it can lie off the arc itself.
                            pointMatches = IsPointEqual(originalPoint, start, tolerance) ||
                                         IsPointEqual(originalPoint, end, tolerance) ||
                                         IsPointEqual(originalPoint, center, tolerance);
                            flagGeometryInfo = $"Arc(Start: {start.X:F3}, {start.Y:F3}, End: {end.X:F3}, {end.Y:F3}, Center: {center.X:F3}, {center.Y:F3})";
                        }
                        else if (curve is Polyline polyline)
                        {
                            // For polyline flags (square flags), check the square center.
                            // GeometricExtents can throw; fall back to start/end checks instead of losing the flag entirely.
                            Extents3d extents;
                            try
                            {
                                // GeometricExtents is read inside its own try block so a failure
                                // there still allows an endpoint check instead of dropping the
                                // flag.
                                extents = polyline.GeometricExtents;
                            }
                            catch
                            {
                                // This return leaves only the callback. The code after the lambda
                                // still runs and uses the endpoint result set here.
                                var polyStart = curve.StartPoint;
                                var polyEnd = curve.EndPoint;
                                pointMatches = IsPointEqual(originalPoint, polyStart, tolerance) ||
                                             IsPointEqual(originalPoint, polyEnd, tolerance);
                                flagGeometryInfo = $"Polyline(fallback Start/End: {polyStart.X:F3}, {polyStart.Y:F3})";
                                return;
                            }
                            // The center is the midpoint of the bounding box. For example, extents
                            // from (0,0,0) to (2,2,0) give (1,1,0), which is the center of a
                            // square flag.
                            var center = new Point3d(
                                (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                                (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
                            pointMatches = IsPointEqual(originalPoint, center, tolerance);
                            flagGeometryInfo = $"Polyline(SquareCenter: {center.X:F3}, {center.Y:F3}, {center.Z:F3})";
                        }
                        else
                        {
                            // For other curve types, check start and end points
                            var startAutoCAD = curve.StartPoint;
                            var endAutoCAD = curve.EndPoint;
                            pointMatches = IsPointEqual(originalPoint, startAutoCAD, tolerance) ||
                                         IsPointEqual(originalPoint, endAutoCAD, tolerance);
                            flagGeometryInfo = $"{curve.GetType().Name}(Start: {startAutoCAD.X:F3}, {startAutoCAD.Y:F3}, End: {endAutoCAD.X:F3}, {endAutoCAD.Y:F3})";
                        }
                    }
                    else if (flagObj is BlockReference blockRef)
                    {
                        // For block references, check the position
                        var position = blockRef.Position;
                        // Block references and points match on their position, which is the only
                        // reference point these branches check.
                        pointMatches = IsPointEqual(originalPoint, position, tolerance);
                        flagGeometryInfo = $"Block(Position: {position.X:F3}, {position.Y:F3})";
                    }
                    else if (flagObj is DBPoint dbPoint)
                    {
                        // For point objects, check the position
                        var position = dbPoint.Position;
                        pointMatches = IsPointEqual(originalPoint, position, tolerance);
                        flagGeometryInfo = $"Point(Position: {position.X:F3}, {position.Y:F3})";
                    }
                }, null, null, null))
                {
                    // When WithObjectByHandle returns false, the search continues with the next
                    // operation and no log entry is written for this one.
                    return string.Empty;
                }

                // Both outcomes are logged with the flag geometry description, so a wrong
                // tolerance or a wrong search point can be traced from the logs alone.
                if (pointMatches)
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag", "Found matching flag for changed point", new Dictionary<string, object>
                    {
                        {"FlagId", operation.FlagHandleId},
                        {"ProcessType", operation.ProcessType.ToString()},
                        {"Context", context},
                        {"FlagGeometry", flagGeometryInfo},
                        {"ChangedPoint", $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"},
                        {"Tolerance", tolerance}
                    });
                    return operation.FlagHandleId;
                }
                else
                {
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag", "Flag geometry checked but no match", new Dictionary<string, object>
                    {
                        {"FlagId", operation.FlagHandleId},
                        {"ProcessType", operation.ProcessType.ToString()},
                        {"Context", context},
                        {"FlagGeometry", flagGeometryInfo},
                        {"ChangedPoint", $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"},
                        {"PointMatches", pointMatches}
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag", "Error checking flag geometry",
                    ex, new Dictionary<string, object>
                    {
                        {"FlagId", operation.FlagHandleId},
                        {"ProcessType", operation.ProcessType.ToString()},
                        {"Context", context}
                    });
            }

            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Watches a task that is not awaited and logs it only when it faults. Successful and
        /// cancelled tasks produce no log, and a null task is ignored.
        /// </summary>
        private void QueueBackgroundTask(Task task, string operationName)
        {
            if (task == null)
            {
                return;
            }

            // NotOnRanToCompletion together with NotOnCanceled leaves only the faulted case.
            // Reading t.Exception here also marks the exception as observed.
            task.ContinueWith(t =>
            {
                var exception = t.Exception?.GetBaseException();
                _logger.LogError("SimplifiedGradingReviewViewModel.BackgroundTask", "Background operation failed", exception, new Dictionary<string, object>
                {
                    {"Operation", operationName ?? "unknown"}
                });
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        /// <summary>
        /// Sends one publish request to the state publisher and hands back a task that callers can
        /// await for the drain that follows.
        /// </summary>
        private Task PublishStateAsync(
            string reason,
            bool persistJson,
            bool refreshUi,
            string uiOperation = null,
            string traceSessionId = null)
        {
            // The second argument tells Enqueue whether an autofix publish batch is active; its
            // return value decides whether a new drain starts.
            var enqueued = _statePublisher.Enqueue(new ReviewStatePublishRequest
            {
                PersistJson = persistJson,
                RefreshUi = refreshUi,
                Reason = reason,
                UiOperation = uiOperation,
                TraceSessionId = traceSessionId
            }, IsAutofixPublishBatchActive());

            // Each successful enqueue replaces _statePublishTask with a new drain task, so later
            // callers await the most recent drain.
            if (enqueued)
            {
                _statePublishTask = DrainPendingStatePublishesAsync();
                return _statePublishTask;
            }

            // When nothing was enqueued, the caller gets the last drain task, or an already
            // completed task if no drain has started yet.
            return _statePublishTask ?? Task.CompletedTask;
        }
    }
}
