using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for grading feature lines review
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Decide whether a manual edge modification resolves the given issue.
        /// Changed Overlap edges and changed hanging-node edges resolve directly;
        /// every other case falls back to the flag position check.
        /// </summary>
        private bool ShouldResolveIssueForManualEdgeModification(
            GradingElementPreparationStatus issue,
            EdgeWrapperBase edge,
            string modificationType,
            out string resolutionStrategy)
        {
            // The strategy defaults to flag_position, so every false result and every fallback
            // path reports that value.
            resolutionStrategy = "flag_position";
            if (issue == null || edge == null)
            {
                return false;
            }

            // Added, deleted or any other non-Modified event skips the endpoint shortcuts and uses
            // only the flag position.
            if (!string.Equals(modificationType, "Modified", StringComparison.OrdinalIgnoreCase))
            {
                return IsFlagAtInvalidPosition(issue, edge);
            }

            bool hasEndpointChange = HasManualEdgeEndpointChange(edge);
            // The Overlap shortcut resolves on any endpoint change in either the lot-line or the
            // feature-line pair, whether or not the flag was moved.
            if (string.Equals(issue.LotLineIssueType, "Overlap", StringComparison.OrdinalIgnoreCase)
                && hasEndpointChange)
            {
                resolutionStrategy = "overlap_edge_geometry_changed";
                return true;
            }

            // A Node issue needs overhang or underhang text as well. Other Node issues fall
            // through to the plain flag check at the end.
            if (string.Equals(issue.LotLineIssueType, "Node", StringComparison.OrdinalIgnoreCase)
                && hasEndpointChange
                && IsHangingNodeIssue(issue))
            {
                // A changed Overhang/Underhang edge resolves the issue either way;
                // the strategy only records whether the flag position also matched.
                if (IsFlagAtInvalidPosition(issue, edge))
                {
                    resolutionStrategy = "hanging_node_flag_position";
                    return true;
                }

                resolutionStrategy = "hanging_node_endpoint_changed";
                return true;
            }

            return IsFlagAtInvalidPosition(issue, edge);
        }

        /// <summary>
        /// This is true when any of the four pairs (lot-line start and end, feature-line start and
        /// end) differs beyond the global tolerance, or when one side of a pair is null. It is
        /// false when the edge has no ModifiedEventArgs.
        /// </summary>
        private static bool HasManualEdgeEndpointChange(EdgeWrapperBase edge)
        {
            EdgeModifiedEventArgs e = edge?.ModifiedEventArgs;
            if (e == null)
            {
                return false;
            }

            Point3dWrapper originalStartPoint = e.OriginalStartPoint;
            Point3dWrapper originalEndPoint = e.OriginalEndPoint;
            Point3dWrapper newStartPoint = e.NewStartPoint;
            Point3dWrapper newEndPoint = e.NewEndPoint;
            Point3dWrapper featureLineOriginalStartPoint = e.FeatureLineOriginalStartPoint;
            Point3dWrapper featureLineOriginalEndPoint = e.FeatureLineOriginalEndPoint;
            Point3dWrapper featureLineNewStartPoint = e.FeatureLineNewStartPoint;
            Point3dWrapper featureLineNewEndPoint = e.FeatureLineNewEndPoint;

            return HasPointChanged(originalStartPoint, newStartPoint)
                || HasPointChanged(originalEndPoint, newEndPoint)
                || HasPointChanged(featureLineOriginalStartPoint, featureLineNewStartPoint)
                || HasPointChanged(featureLineOriginalEndPoint, featureLineNewEndPoint);
        }

        /// <summary>
        /// Check if a wrapped endpoint changed.
        /// A point that became present or absent counts as changed.
        /// </summary>
        /// <param name="originalPoint">Point before the manual modification.</param>
        /// <param name="newPoint">Point after the manual modification.</param>
        /// <returns>True when the null state or any coordinate changed.</returns>
        private static bool HasPointChanged(
            Point3dWrapper originalPoint,
            Point3dWrapper newPoint)
        {
            // Both null counts as unchanged, because ReferenceEquals(null, null) is true. Exactly
            // one null counts as changed.
            if (originalPoint == null || newPoint == null)
            {
                return !ReferenceEquals(originalPoint, newPoint);
            }

            Point3d originalAutocadPoint = new Point3d(
                originalPoint.X,
                originalPoint.Y,
                originalPoint.Z);
            Point3d newAutocadPoint = new Point3d(
                newPoint.X,
                newPoint.Y,
                newPoint.Z);

            // Each coordinate must be within DocumentManager.GlobalEqualPointTolerance. For
            // example, with a tolerance of 0.001, a move from (10, 5, 0) to (10.0005, 5, 0) is no
            // change, while a move to (10.002, 5, 0) is a change.
            return !IsPointEqual(
                originalAutocadPoint,
                newAutocadPoint,
                DocumentManager.GlobalEqualPointTolerance);
        }

        /// <summary>
        /// Check whether two stored points lie at least a given distance apart.
        /// </summary>
        /// <param name="a">Current point.</param>
        /// <param name="b">Baseline point.</param>
        /// <param name="minDistance">Minimum movement.</param>
        /// <returns>True when both points exist and moved at least the threshold.</returns>
        private static bool HasMovedAtLeast(
            Point3dWrapper a,
            Point3dWrapper b,
            double minDistance)
        {
            // A missing point never counts as moved, even with a zero or negative threshold.
            if (a == null || b == null)
            {
                return false;
            }

            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            // The test is inclusive. Moving from (0,0,0) to (3,4,0) is 5 units, which passes a
            // threshold of 5.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) >= minDistance;
        }

        /// <summary>
        /// Measure the distance from a stored point to an AutoCAD point.
        /// </summary>
        /// <param name="w">Stored point; null values are unavailable.</param>
        /// <param name="p">AutoCAD point in the same coordinate space.</param>
        /// <returns>Euclidean distance, or infinity for a missing value.</returns>
        private static double DistanceFromWrapperToPoint(
            Point3dWrapper w,
            Point3d p)
        {
            if (w == null)
            {
                // Infinity makes every "distance <= tolerance" test fail, so a missing point never
                // matches anything.
                return double.PositiveInfinity;
            }

            double x = w.X - p.X;
            double y = w.Y - p.Y;
            double z = w.Z - p.Z;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Distance between two stored points. Missing endpoints give NaN.
        /// </summary>
        /// <param name="a">First stored point; null means the endpoint is absent.</param>
        /// <param name="b">Second stored point; null means the endpoint is absent.</param>
        /// <returns>Three-dimensional Euclidean distance.</returns>
        private static double DistanceBetweenWrappers(
            Point3dWrapper a,
            Point3dWrapper b)
        {
            if (a == null || b == null)
            {
                // NaN compares false against any number, including in both < and >=, so callers
                // must not read a false comparison as "far".
                return double.NaN;
            }

            double x = a.X - b.X;
            double y = a.Y - b.Y;
            double z = a.Z - b.Z;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Check whether the issue text describes an Overhang or Underhang.
        /// </summary>
        /// <param name="issue">Current monitor issue.</param>
        /// <returns>True when this is a one-sided node-hanging issue.</returns>
        private static bool IsHangingNodeIssue(
            GradingElementPreparationStatus issue)
        {
            // The space keeps the end of Description and the start of Content from joining into a
            // false match. Lower-casing makes "Overhang" and "UNDERHANG" both match. The issue
            // itself must be non-null, which the only caller has already checked.
            string text = ((issue.Description ?? string.Empty) + " "
                + (issue.Content ?? string.Empty)).ToLowerInvariant();
            return text.Contains("overhang") || text.Contains("underhang");
        }

        /// <summary>
        /// Ask the viewer to refresh after a manual edge edit, once right away
        /// and once more after a short delay.
        /// </summary>
        /// <param name="edge">Edge whose manual Modified event was routed into this review ViewModel.</param>
        /// <param name="modificationType">Normalized edge-event modification type, usually Modified.</param>
        private void ScheduleManualEdgeModifiedViewerRefresh(EdgeWrapperBase edge, string modificationType)
        {
            // All three flags skip both the immediate and the delayed refresh, since the delayed
            // task is queued only after this check.
            if (_disposed || _trimExtendAutofixInProgress || _bulkAutofixInProgress)
            {
                return;
            }

            // An edge that is null, invalid or has a null ObjectId is traced with an empty id
            // instead of a handle.
            string editedEdgeId = edge?.ObjectId.IsValid == true && !edge.ObjectId.IsNull
                ? edge.ObjectId.Handle.ToString()
                : string.Empty;
            const string reason = "manual_edge_modified";
            const string eventType = "manual_edge_viewer_refresh_requested";
            const string stage = "manual_edge_monitor";
            RecordAutofixUiTraceEvent(
                null,
                eventType,
                stage,
                result: "requested",
                extra: new Dictionary<string, object>
                {
                    ["reason"] = reason,
                    ["edge_id"] = editedEdgeId,
                    ["edge_handle_id"] = edge?.HandleId ?? string.Empty,
                    ["modification_type"] = modificationType ?? string.Empty
                });
            // Refresh right away, then queue a second request through QueueBackgroundTask so that
            // failures of the delayed task are logged rather than lost.
            SchedulePostFixViewerRefresh(null, reason);

            QueueBackgroundTask(
                ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(
                    editedEdgeId,
                    edge?.HandleId,
                    modificationType),
                "ManualEdgeModifiedViewerRefresh.Delay");
        }

        private async Task ScheduleDelayedManualEdgeModifiedViewerRefreshAsync(
            string edgeId,
            string edgeHandleId,
            string modificationType)
        {
            // The 250 ms wait gives a second refresh a chance to run after a first one that may
            // have happened too early. ConfigureAwait(false) means the checks, the trace and the
            // refresh request below run on a thread-pool thread, not the UI thread.
            await Task.Delay(250).ConfigureAwait(false);
            // After the delay only disposal and trim/extend autofix are checked again. The
            // bulk-autofix flag is not checked here, so a bulk run that starts during the wait
            // does not stop the delayed refresh.
            if (_disposed || _trimExtendAutofixInProgress)
            {
                return;
            }

            const string reason = "manual_edge_modified_delayed";
            const string eventType = "manual_edge_viewer_refresh_requested";
            const string stage = "manual_edge_monitor";
            RecordAutofixUiTraceEvent(
                null,
                eventType,
                stage,
                result: "requested_delayed",
                extra: new Dictionary<string, object>
                {
                    ["reason"] = reason,
                    ["edge_id"] = edgeId ?? string.Empty,
                    ["edge_handle_id"] = edgeHandleId ?? string.Empty,
                    ["modification_type"] = modificationType ?? string.Empty,
                    ["delay_ms"] = 250
                });
            SchedulePostFixViewerRefresh(null, reason);
        }

        #region Simplified Issue Management Methods

        /// <summary>
        /// Helper method to compare two points with tolerance for floating-point precision issues
        /// </summary>
        /// <param name="p1">First point</param>
        /// <param name="p2">Second point</param>
        /// <param name="tolerance">Tolerance for comparison</param>
        /// <returns>True if points are equal within tolerance</returns>
        private static bool IsPointEqual(Point3d p1, Point3d p2, double tolerance)
        {
            // Check individual coordinate tolerance
            var xDiff = Math.Abs(p1.X - p2.X);
            var yDiff = Math.Abs(p1.Y - p2.Y);
            var zDiff = Math.Abs(p1.Z - p2.Z);
            
            // Each axis is compared on its own, so the accepted region is a cube. With a tolerance
            // of 0.01, the points (0,0,0) and (0.01,0.01,0.01) are equal, even though they are
            // about 0.0173 apart.
            bool result = xDiff <= tolerance && yDiff <= tolerance && zDiff <= tolerance;
            
            // Additional distance-based check for completely different points
            if (!result && tolerance < 0.01) // Only for very small tolerances
            {
                // This branch runs only after some axis difference already exceeded the tolerance.
                // The distance is always at least that large, so it cannot turn the result to
                // true.
                var distance = Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2) + Math.Pow(p1.Z - p2.Z, 2));
                result = distance <= tolerance;
            }
            
            return result;
        }

        /// <summary>
        /// Check if a flag is positioned at the invalid/changed point (indicating the issue has been resolved)
        /// Uses the same proven logic as FeatureLinesAutomaticFixer.IsFlagAtOriginalEdgePosition
        /// </summary>
        /// <param name="issue">The issue to check</param>
        /// <param name="edge">The edge that was changed</param>
        /// <returns>True if the flag is at the invalid point (indicating resolution)</returns>
        private bool IsFlagAtInvalidPosition(GradingElementPreparationStatus issue, EdgeWrapperBase edge)
        {
            // Without a flag id or modification data there is nothing to compare, so the issue
            // stays open.
            if (string.IsNullOrEmpty(issue.FlagId) || edge?.ModifiedEventArgs == null)
            {
                return false;
            }

            try
            {
                var modifiedArgs = edge.ModifiedEventArgs;
                
                // Feature-line mismatches store the two generated reference lines in
                // FeatureLine*Point fields. The lot-line endpoints deliberately remain
                // recessed until approval, so comparing the red flag with those generated
                // ends can never satisfy LORDETEC.12. Keep every other issue type on the
                // original lot-geometry comparison that was already proven correct.
                bool useFeatureLineAnchors = issue.LotLineIssueType == "Elevation"
                    && modifiedArgs.FeatureLineOriginalStartPoint != null
                    && modifiedArgs.FeatureLineOriginalEndPoint != null
                    && modifiedArgs.FeatureLineNewStartPoint != null
                    && modifiedArgs.FeatureLineNewEndPoint != null;
                var originalStartPoint = useFeatureLineAnchors
                    ? modifiedArgs.FeatureLineOriginalStartPoint
                    : modifiedArgs.OriginalStartPoint;
                var originalEndPoint = useFeatureLineAnchors
                    ? modifiedArgs.FeatureLineOriginalEndPoint
                    : modifiedArgs.OriginalEndPoint;
                var newStartPoint = useFeatureLineAnchors
                    ? modifiedArgs.FeatureLineNewStartPoint
                    : modifiedArgs.NewStartPoint;
                var newEndPoint = useFeatureLineAnchors
                    ? modifiedArgs.FeatureLineNewEndPoint
                    : modifiedArgs.NewEndPoint;

                // First, determine which endpoint actually changed (exactly like FeatureLinesAutomaticFixer)
                // With floating-point precision, even identical coordinates might not be exactly equal
                // Use tolerance-based comparison for accuracy
                var startPointChanged = false;
                var endPointChanged = false;
                
                // A start or end pair with a null side counts as unchanged here. HasPointChanged
                // does the opposite, so ShouldResolveIssueForManualEdgeModification can see a
                // change that this method then reports as no change.
                if (originalStartPoint != null && newStartPoint != null)
                {
                    var originalStart = new Point3d(originalStartPoint.X, originalStartPoint.Y, originalStartPoint.Z);
                    var newStart = new Point3d(newStartPoint.X, newStartPoint.Y, newStartPoint.Z);
                    
                    startPointChanged = !IsPointEqual(originalStart, newStart, DocumentManager.GlobalEqualPointTolerance);
                }
                
                if (originalEndPoint != null && newEndPoint != null)
                {
                    var originalEnd = new Point3d(originalEndPoint.X, originalEndPoint.Y, originalEndPoint.Z);
                    var newEnd = new Point3d(newEndPoint.X, newEndPoint.Y, newEndPoint.Z);
                    
                    endPointChanged = !IsPointEqual(originalEnd, newEnd, DocumentManager.GlobalEqualPointTolerance);
                }
                
                bool pointsChanged = startPointChanged || endPointChanged;
                
                // When neither endpoint moved beyond tolerance, no flag lookup is done and the
                // issue is not resolved.
                if (!pointsChanged)
                {
                    return false; // No changes detected
                }
                
                // For overhang issues, we need the NEW position of the changed endpoint
                // The flag should have been moved to match the new line length
                bool isOverhangIssue = issue.LotLineIssueType == "Node" && 
                    (issue.Description?.Contains("Overhang") == true || 
                     issue.Content?.Contains("Overhang") == true);
                
                // Get the position of the CHANGED point (since flag was moved to match)
                Point3d changedPointPosition;
                // Only a Node issue whose Description or Content contains "Overhang"
                // (case-sensitive, capital O) uses the new position. Underhang and lower-case text
                // fall to the original position, unlike IsHangingNodeIssue, which is
                // case-insensitive and also matches underhang.
                if (isOverhangIssue)
                {
                    // For overhang: use the NEW position of the changed point
                    changedPointPosition = startPointChanged ? 
                        newStartPoint.GetAutocadPoint3d() : 
                        newEndPoint.GetAutocadPoint3d();
                }
                else
                {
                    // For other issues: use the ORIGINAL position of the changed point
                    changedPointPosition = startPointChanged ? 
                        originalStartPoint.GetAutocadPoint3d() : 
                        originalEndPoint.GetAutocadPoint3d();
                }
                
                // Find which flag ID corresponds to the changed point position
                string flagIdAtChangedPoint = FindFlagIdForChangedPoint(edge, changedPointPosition);
                
                // The issue is resolved when the flag found at the changed point
                // position is the issue's own flag
                bool shouldResolve = !string.IsNullOrEmpty(flagIdAtChangedPoint) && 
                                   flagIdAtChangedPoint == issue.FlagId;
                
                // UsedNewPointForOverhang always equals IsOverhangIssue. Both are logged so that a
                // trace can be read on its own.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition",
                    $"Checked flag position validity using proven endpoint change detection",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = issue.FlagId,
                        ["IssueType"] = issue.LotLineIssueType,
                        ["Description"] = issue.Description ?? "null",
                        ["StartPointChanged"] = startPointChanged,
                        ["EndPointChanged"] = endPointChanged,
                        ["PointsChanged"] = pointsChanged,
                        ["IsOverhangIssue"] = isOverhangIssue,
                        ["UsedNewPointForOverhang"] = isOverhangIssue,
                        ["UsedFeatureLineAnchorsForElevation"] = useFeatureLineAnchors,
                        ["FlagIdForChangedPoint"] = flagIdAtChangedPoint ?? "null",
                        ["ShouldResolve"] = shouldResolve
                    });
                
                return shouldResolve;
            }
            catch (Exception ex)
            {
                // Any failure during the check leaves the issue unresolved instead of resolving it
                // by mistake.
                _logger.LogError("SimplifiedGradingReviewViewModel.IsFlagAtInvalidPosition", 
                    "Error checking flag position validity", ex);
                return false;
            }
        }

        /// <summary>
        /// Find which flag ID corresponds to a specific edge endpoint position by looking up the tracked flag geometry
        /// </summary>
        /// <param name="edge">The edge to search within</param>
        /// <param name="originalPoint">The original point to find the flag for</param>
        /// <returns>The flag ID at that position, or empty string if not found</returns>
        private string FindFlagIdForChangedPoint(EdgeWrapperBase edge, Autodesk.AutoCAD.Geometry.Point3d originalPoint)
        {
            try
            {
                if (edge == null) 
                    return string.Empty;

                // Use the same comparison tolerance
                double tolerance = DocumentManager.GlobalEqualPointTolerance;
                
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                    "Starting comprehensive flag search for original point position",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle.ToString(),
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                        ["Tolerance"] = tolerance
                    });

                // Step 1: Check ProcessAttributes (all flags from fix operations)
                string foundFlagId = CheckProcessAttributesForFlag(edge, originalPoint, tolerance);
                if (!string.IsNullOrEmpty(foundFlagId))
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                        "Found flag in ProcessAttributes",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = foundFlagId,
                            ["Method"] = "ProcessAttributes"
                        });
                    return foundFlagId;
                }

                // Step 2: Check individual result types if not found in ProcessAttributes
                foundFlagId = CheckIndividualResultsForFlag(edge, originalPoint, tolerance);
                if (!string.IsNullOrEmpty(foundFlagId))
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                        "Found flag in individual results",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = foundFlagId,
                            ["Method"] = "IndividualResults"
                        });
                    return foundFlagId;
                }

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint",
                    "No flag found for original point position after comprehensive search",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge.ObjectId.Handle.ToString(),
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"
                    });

                // An empty return, never null, means no flag was found. The caller's IsNullOrEmpty
                // check treats both the same way.
                return string.Empty;
            }
            catch (System.Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.FindFlagIdForChangedPoint", 
                    "Error finding flag ID for original point", ex,
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edge?.ObjectId.Handle.ToString() ?? "null",
                        ["OriginalPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})"
                    });
                return string.Empty;
            }
        }

        /// <summary>
        /// Check ProcessAttributes collection for flags matching the changed point
        /// </summary>
        /// <param name="edge">The edge containing process attributes</param>
        /// <param name="originalPoint">The original point to match</param>
        /// <param name="tolerance">Tolerance for point matching</param>
        /// <returns>Flag ID if found, empty string otherwise</returns>
        private string CheckProcessAttributesForFlag(EdgeWrapperBase edge, Autodesk.AutoCAD.Geometry.Point3d originalPoint, double tolerance)
        {
            var processAttributes = edge.Attributes.ProcessAttributes;
            // A null or empty collection goes straight to the individual-results search.
            if (processAttributes == null || !processAttributes.Any())
                return string.Empty;

            foreach (var operationResult in processAttributes)
            {
                string flagId = CheckOperationResultForFlag(operationResult, originalPoint, tolerance, 
                    $"ProcessAttributes.{operationResult.ProcessType}");
                
                if (!string.IsNullOrEmpty(flagId))
                    return flagId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Check individual result types
        /// </summary>
        /// <param name="edge">The edge containing the results</param>
        /// <param name="changedPoint">The point to match</param>
        /// <param name="tolerance">Tolerance for point matching</param>
        /// <returns>Flag ID if found, empty string otherwise</returns>
        private string CheckIndividualResultsForFlag(EdgeWrapperBase edge, Autodesk.AutoCAD.Geometry.Point3d changedPoint, double tolerance)
        {
            // Check all individual result types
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

            foreach (var (resultType, operationResult) in individualResults)
            {
                if (operationResult != null)
                {
                    string flagId = CheckOperationResultForFlag(operationResult, changedPoint, tolerance, 
                        $"IndividualResults.{resultType}");
                    
                    if (!string.IsNullOrEmpty(flagId))
                        return flagId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check a specific OperationResult for flag matching the changed point
        /// </summary>
        /// <param name="operationResult">The operation result to check</param>
        /// <param name="originalPoint">The original point to match</param>
        /// <param name="tolerance">Tolerance for point matching</param>
        /// <param name="context">Context string for logging</param>
        /// <returns>Flag ID if found, empty string otherwise</returns>
        private string CheckOperationResultForFlag(OperationResult operationResult, Autodesk.AutoCAD.Geometry.Point3d originalPoint, double tolerance, string context)
        {
            if (operationResult == null)
                return string.Empty;

            // Check if this operation result has a flag handle ID
            string flagHandleId = operationResult.FlagHandleId;
            // A result with its own flag is checked before its nested list. A result without a
            // flag handle can still match through its nested operations.
            if (!string.IsNullOrEmpty(flagHandleId))
            {
                // Check if this flag's position matches the changed point
                string flagId = CheckSingleOperationForFlag(operationResult, originalPoint, tolerance, context);
                if (!string.IsNullOrEmpty(flagId))
                    return flagId;
            }

            // Check nested operations
            if (operationResult.Value is System.Collections.Generic.List<OperationResult> nestedOperations)
            {
                foreach (var nestedOperation in nestedOperations)
                {
                    string flagId = CheckSingleOperationForFlag(nestedOperation, originalPoint, tolerance, $"{context}.Nested");
                    if (!string.IsNullOrEmpty(flagId))
                        return flagId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check if a single operation's flag is positioned at the changed point
        /// </summary>
        /// <param name="operation">The operation to check</param>
        /// <param name="originalPoint">The original point to match</param>
        /// <param name="tolerance">Tolerance for point matching</param>
        /// <param name="context">Context string for logging</param>
        /// <returns>Flag ID if found and position matches, empty string otherwise</returns>
        private string CheckSingleOperationForFlag(OperationResult operation, Autodesk.AutoCAD.Geometry.Point3d originalPoint, double tolerance, string context)
        {
            if (operation == null)
                return string.Empty;

            if (string.IsNullOrEmpty(operation.FlagHandleId))
                return string.Empty;

            try
            {
                // Get the actual flag entity and check its geometry position
                bool pointMatches = false;
                string flagGeometryInfo = "Unknown";
                
                // The flag is opened for read only. A handle that cannot be resolved makes this
                // return false and the operation is skipped.
                bool success = LORDETEC.Civil3D.Common.Helpers.ObjectHelpers.WithObjectByHandle<DBObject>(operation.FlagHandleId, OpenMode.ForRead, (flagObj) =>
                {
                    // Check the flag entity's geometry position (circle center, line endpoints, etc.)
                    if (flagObj is Curve flagCurve)
                    {
                        // For flag entities (circles, lines), get their representative point
                        if (flagCurve is Circle circle)
                        {
                            var flagCenter = circle.Center;
                            pointMatches = IsPointEqual(originalPoint, flagCenter, tolerance);
                            flagGeometryInfo = $"Circle(Center: {flagCenter.X:F3}, {flagCenter.Y:F3}, {flagCenter.Z:F3})";
                        }
                        else if (flagCurve is Line line)
                        {
                            // Check both start and end points of the line
                            var startPoint = line.StartPoint;
                            var endPoint = line.EndPoint;
                            // The flag matches when the changed point lies on either end of the
                            // line.
                            pointMatches = IsPointEqual(originalPoint, startPoint, tolerance) || 
                                         IsPointEqual(originalPoint, endPoint, tolerance);
                            flagGeometryInfo = $"Line(Start: {startPoint.X:F3}, {startPoint.Y:F3}, End: {endPoint.X:F3}, {endPoint.Y:F3})";
                        }
                        else if (flagCurve is Arc arc)
                        {
                            // Check start, end, and center points
                            var startPoint = arc.StartPoint;
                            var endPoint = arc.EndPoint;
                            var centerPoint = arc.Center;
                            pointMatches = IsPointEqual(originalPoint, startPoint, tolerance) || 
                                         IsPointEqual(originalPoint, endPoint, tolerance) ||
                                         IsPointEqual(originalPoint, centerPoint, tolerance);
                            flagGeometryInfo = $"Arc(Start: {startPoint.X:F3}, {startPoint.Y:F3}, End: {endPoint.X:F3}, {endPoint.Y:F3}, Center: {centerPoint.X:F3}, {centerPoint.Y:F3})";
                        }
                        else if (flagCurve is Polyline polyline)
                        {
                            // For flag Point entities stored as Polylines, calculate center from GeometricExtents
                            try
                            {
                                // The flag point is taken as the middle of the bounding box. For
                                // example, a square from (0,0,0) to (2,2,0) gives (1,1,0).
                                Extents3d extents = polyline.GeometricExtents;
                                Autodesk.AutoCAD.Geometry.Point3d centerPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                                    (extents.MinPoint.X + extents.MaxPoint.X) * 0.5,
                                    (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5,
                                    (extents.MinPoint.Z + extents.MaxPoint.Z) * 0.5);
                                
                                pointMatches = IsPointEqual(originalPoint, centerPoint, tolerance);
                                flagGeometryInfo = $"Polyline(SquareCenter: {centerPoint.X:F3}, {centerPoint.Y:F3}, {centerPoint.Z:F3})";
                            }
                            catch
                            {
                                // Fall back to start/end points if extents calculation fails
                                var startPoint = polyline.StartPoint;
                                var endPoint = polyline.EndPoint;
                                pointMatches = IsPointEqual(originalPoint, startPoint, tolerance) || 
                                             IsPointEqual(originalPoint, endPoint, tolerance);
                                flagGeometryInfo = $"Polyline(fallback Start/End: {startPoint.X:F3}, {startPoint.Y:F3})";
                            }
                        }
                        else
                        {
                            // Generic curve - check start and end
                            var startPoint = flagCurve.StartPoint;
                            var endPoint = flagCurve.EndPoint;
                            pointMatches = IsPointEqual(originalPoint, startPoint, tolerance) || 
                                         IsPointEqual(originalPoint, endPoint, tolerance);
                            flagGeometryInfo = $"{flagObj.GetType().Name}(Start: {startPoint.X:F3}, {startPoint.Y:F3}, End: {endPoint.X:F3}, {endPoint.Y:F3})";
                        }
                    }
                    else if (flagObj is BlockReference blockRef)
                    {
                        // For block references (point flags), check position
                        var blockPosition = blockRef.Position;
                        pointMatches = IsPointEqual(originalPoint, blockPosition, tolerance);
                        flagGeometryInfo = $"Block(Position: {blockPosition.X:F3}, {blockPosition.Y:F3})";
                    }
                    else if (flagObj is DBPoint dbPoint)
                    {
                        // For DBPoint entities, check position
                        var pointPosition = dbPoint.Position;
                        pointMatches = IsPointEqual(originalPoint, pointPosition, tolerance);
                        flagGeometryInfo = $"Point(Position: {pointPosition.X:F3}, {pointPosition.Y:F3})";
                    }
                });

                // An unresolved flag handle is treated as no match, not as an error.
                if (!success)
                {
                    // Flag handle is invalid, skip this operation
                    return string.Empty;
                }

                if (pointMatches)
                {
                    // This flag is positioned at the changed point - found the match!
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag",
                        "Found matching flag for changed point",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = operation.FlagHandleId,
                            ["ProcessType"] = operation.ProcessType.ToString(),
                            ["Context"] = context,
                            ["FlagGeometry"] = flagGeometryInfo,
                            ["ChangedPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                            ["Tolerance"] = tolerance
                        });
                    return operation.FlagHandleId;
                }
                else
                {
                    // Log for debugging but don't return this as a match
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag",
                        "Flag geometry checked but no match",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = operation.FlagHandleId,
                            ["ProcessType"] = operation.ProcessType.ToString(),
                            ["Context"] = context,
                            ["FlagGeometry"] = flagGeometryInfo,
                            ["ChangedPoint"] = $"({originalPoint.X:F3}, {originalPoint.Y:F3}, {originalPoint.Z:F3})",
                            ["PointMatches"] = pointMatches
                        });
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and the search continues with the next operation, because an
                // empty return is not a match.
                _logger.LogError("SimplifiedGradingReviewViewModel.CheckSingleOperationForFlag", 
                    "Error checking flag geometry", ex,
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = operation.FlagHandleId,
                        ["ProcessType"] = operation.ProcessType.ToString(),
                        ["Context"] = context
                    });
            }

            return string.Empty;
        }

        /// <summary>
        /// Observe a fire-and-forget task and log its failure.
        /// </summary>
        /// <param name="task">Task to observe; null is ignored.</param>
        /// <param name="operationName">Name used in the failure log.</param>
        private void QueueBackgroundTask(Task task, string operationName)
        {
            // A null task is ignored.
            if (task == null)
            {
                return;
            }

            // NotOnRanToCompletion together with NotOnCanceled means the continuation runs only
            // for faulted tasks. Cancelled tasks are not logged.
            task.ContinueWith(
                t =>
                {
                    Exception error = t.Exception?.GetBaseException();
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.BackgroundTask",
                        "Background operation failed",
                        error,
                        new Dictionary<string, object>
                        {
                            ["Operation"] = operationName ?? "unknown"
                        });
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Queue a state publish request and start draining the queue when the publisher asks for it.
        /// </summary>
        /// <param name="reason">Diagnostic publish source.</param>
        /// <param name="persistJson">Whether the worker should write the card JSON.</param>
        /// <param name="refreshUi">Whether this request owns UI reconciliation.</param>
        /// <param name="uiOperation">UI operation to apply for this request.</param>
        /// <param name="traceSessionId">Autofix endpoint trace session for UI diagnostics.</param>
        /// <returns>Task representing the queued publish operation.</returns>
        private Task PublishStateAsync(
            string reason,
            bool persistJson,
            bool refreshUi,
            string uiOperation = null,
            string traceSessionId = null)
        {
            // Enqueue decides whether a new drain must start, and it is told whether an autofix
            // publish batch is active. When it returns false, the request waits in the queue and
            // the current drain task is returned.
            if (_statePublisher.Enqueue(
                new ReviewStatePublishRequest
                {
                    PersistJson = persistJson,
                    RefreshUi = refreshUi,
                    Reason = reason,
                    UiOperation = uiOperation,
                    TraceSessionId = traceSessionId
                },
                IsAutofixPublishBatchActive()))
            {
                _statePublishTask = DrainPendingStatePublishesAsync();
                return _statePublishTask;
            }

            // If no drain has started yet, callers get an already completed task, so awaiting it
            // never blocks.
            return _statePublishTask ?? Task.CompletedTask;
        }

        #endregion
    }
}
