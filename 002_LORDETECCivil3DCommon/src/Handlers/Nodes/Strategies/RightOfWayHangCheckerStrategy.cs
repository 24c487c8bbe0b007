/*
 * Finds hangs of an edge against the boundary edges recorded in its per-boundary extension info
 * lists. CollectAllBoundaryHangs walks those lists in a fixed order and runs the hang detector
 * against each recorded closest-intersection edge. It keeps only reportable distances and drops
 * repeats at the same naked node. CheckHangs reduces the list to its first entry, and the
 * projection cache is passed to every detector call.
 */
using Utils.CurveUtils;
using LORDETEC.Civil3D.Common.Types;
namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Strategies
{
    using System.Collections.Generic;
    using global::Utils.CurveUtils;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.Types;
    using LORDETEC.Civil3D.Common.Wrappers;
    using PointDistanceError = global::Dtos.PointDistanceError;
    using System.Linq;

    /// <summary>
    /// "First hang wins" strategy for boundary lines. Delegates to <see cref="CollectAllBoundaryHangs"/> and returns
    /// the first collected error (or null).
    /// </summary>
    public class RightOfWayHangCheckerStrategy : IHangCheckerStrategy
    {
        public PointDistanceError? CheckHangs(EdgeWrapperBase currentEdge, EdgeWrapperBase otherEdge, double minExtension, double maxExtension, HangingDetectorProjectionCache projectionCache = null)
        {
            // The first entry comes from the earliest slot that produced a hang. Right-of-way
            // hangs therefore take precedence over property line, pond, grading and exclusion
            // hangs found for the same edge.
            var all = CollectAllBoundaryHangs(currentEdge, minExtension, maxExtension, projectionCache);
            return all.Count > 0 ? all[0] : (PointDistanceError?)null;
        }

        /// <summary>
        /// Walks all 5 per-direction boundary slots (RightOfWays / PropertyLine / PondTopOfBank / LimitOfGrade /
        /// LimitOfExclusion) and returns all hang errors found, deduped by error type and naked node position.
        /// Each error's <see cref="PointDistanceError.BoundaryEdge"/> identifies which edge supplied the hang.
        /// </summary>
        public List<PointDistanceError> CollectAllBoundaryHangs(EdgeWrapperBase currentEdge, double minExtension, double maxExtension, HangingDetectorProjectionCache projectionCache = null)
        {
            // Slot order matters twice. It fixes which error CheckHangs returns, and it decides
            // which of two errors with the same type and node survives, since the later one is
            // discarded.
            var results = new List<PointDistanceError>();
            CollectExtensionInfoHangs(currentEdge.RightOfWaysExtensionInfo,    currentEdge, minExtension, maxExtension, results, projectionCache);
            CollectExtensionInfoHangs(currentEdge.PropertyLineExtensionInfo,   currentEdge, minExtension, maxExtension, results, projectionCache);
            CollectExtensionInfoHangs(currentEdge.PondTopOfBankExtensionInfo,  currentEdge, minExtension, maxExtension, results, projectionCache);
            CollectExtensionInfoHangs(currentEdge.LimitOfGradeExtensionInfo,   currentEdge, minExtension, maxExtension, results, projectionCache);
            CollectExtensionInfoHangs(currentEdge.LimitOfExclusionExtensionInfo, currentEdge, minExtension, maxExtension, results, projectionCache);
            return results;
        }

        private static void CollectExtensionInfoHangs(List<ExtensionInfo> extensionInfoList,
            EdgeWrapperBase currentEdge,
            double minExtension,
            double maxExtension,
            List<PointDistanceError> results, HangingDetectorProjectionCache projectionCache)
        {
            // A null or empty list contributes nothing, and a null results list also makes this
            // call do nothing.
            if (extensionInfoList == null || !extensionInfoList.Any() || results == null)
            {
                return;
            }

            foreach (var extInfo in extensionInfoList)
            {
                if (!extInfo.IsValid)
                {
                    continue;
                }

                // Entries without a valid closest-intersection object id or wrapper have no
                // boundary edge to test against.
                if (!extInfo.ClosestIntersectionObjectId.IsValid || extInfo.ClosestIntersectionEdgeWrapper is null)
                {
                    continue;
                }

                // Edges that overlap the boundary edge are skipped before the detector runs.
                if (currentEdge.HasOverlapWith(extInfo.ClosestIntersectionEdgeWrapper))
                {
                    continue;
                }

                // isBetweenRW is passed as true for every boundary slot, not only the right-of-way
                // slot.
                var pointDistanceError = HangingDetector.GetInvalidIntersectionNodesOptimized(
                    currentEdge,
                    extInfo.ClosestIntersectionEdgeWrapper,
                    minExtension,
                    maxExtension,
                    isBetweenRW: true,
                    projectionCache: projectionCache
                    );

                if (pointDistanceError is null)
                {
                    continue;
                }

                // A detector result of type None means no hang and is not recorded.
                if (pointDistanceError.Value.ErrorType == NodeErrorType.None)
                {
                    continue;
                }

                // A distance is reportable when it is above the projection tolerance and at most
                // maxExtension, and also either at least MinIssueLengthToFlag or below
                // VerySmallNodeIssueLengthToFlag. Distances between those two thresholds are
                // dropped. With thresholds of 0.5 and 0.05, distances of 0.02 and 0.8 are kept and
                // 0.2 is dropped.
                if (HangDistancePolicy.IsReportable(
                        pointDistanceError.Value.Distance,
                        maxExtension,
                        DocumentManager.CurveProjectionEqualPointTolerance,
                        DocumentManager.MinIssueLengthToFlag,
                        verySmallNodeIssueLengthToFlag: DocumentManager.VerySmallNodeIssueLengthToFlag)
                    && !IsDuplicateBoundaryHang(results, pointDistanceError.Value))
                {
                    results.Add(pointDistanceError.Value);
                }
            }
        }

        private static bool IsDuplicateBoundaryHang(List<PointDistanceError> results, PointDistanceError candidate)
        {
            // A candidate without a naked node position is never treated as a duplicate, so every
            // such candidate is kept.
            Point3dWrapper candidateNode = candidate.NakedNode?.OriginalPosition;
            if (candidateNode is null)
            {
                return false;
            }

            // Two errors count as the same hang only when their error types match and their naked
            // node positions are equal under the global point tolerance. A new comparer is built
            // on each call.
            CustomPoint3dComparer comparor = new(DocumentManager.GlobalEqualPointTolerance, false);
            return results.Any(existing =>
                existing.ErrorType == candidate.ErrorType
                && existing.NakedNode?.OriginalPosition is not null
                && comparor.Equals(existing.NakedNode.OriginalPosition, candidateNode));
        }
    }
}
