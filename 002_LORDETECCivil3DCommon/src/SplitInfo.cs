using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// DTO that holds the edgewrapper, along with a mapping of parameter position<->pointdistancepair
    /// to be used when adding additional split points, without recalculating everything
    /// </summary>
    /// <remarks>
    /// Using a dictionary for O[1] on first-pass pass through split logic, then a clone to list for
    /// order by O(n Log n).  This is an assumption and not yet tested, but perfomance could be limited
    /// by Control flow in which there are three separate calls to do a split
    /// </remarks>
    public class SplitInfo : INullable
    {
        /// <summary>
        /// edgeWrapperBase must be non-null here since LayerName is read from it; use the
        /// parameterless constructor for an empty instance.
        /// </summary>
        public SplitInfo(EdgeWrapperBase edgeWrapperBase)
        {
            EdgeWrapperBase = edgeWrapperBase;
            LayerName = edgeWrapperBase.LayerName;
        }

        public SplitInfo()
        {
        }

        public EdgeWrapperBase EdgeWrapperBase { get; set; } = null;
        /// <summary>
        /// Keyed by distance along the edge, so a second pair at exactly the same distance replaces
        /// the first.
        /// </summary>
        public Dictionary<double, PointDistancePair> ParameterPointPairs { get; set; } = [];
        /// <summary>
        /// Points <see cref="ParameterPointPairs"/> will move to after passing the tests
        /// </summary>
        /// <remarks>
        /// This is a mechanism to allow testing of additional split points, in order
        /// to test if they overlap the currently defined split points, so that they can be skipped
        /// over from being added as additional split points.
        /// </remarks>
        public Dictionary<double, PointDistancePair> RemovedParameterPointPairs { get; set; } = [];
        public bool IsValid { get; set; } = false;

        /// <summary>
        /// The layer to place new nodes on
        /// </summary>
        public string LayerName { get; set; } = string.Empty;
        public ActionResultType SplitResultType = ActionResultType.None;

        /// <summary>
        /// Set the <see cref="SplitInfo"/> state and <see cref="SplitInfo.SplitResultType"/> to a common value
        /// </summary>
        /// <param name="validity"></param>
        internal void ToggleIsValid(ActionResultType validity)
        {
            var isValid = validity == ActionResultType.Valid;
            IsValid = isValid;
            SplitResultType = isValid ? ActionResultType.Valid : ActionResultType.InvalidWillNotSplit;
        }

        /// <summary>
        /// INullable: an instance without an edge is treated as null.
        /// </summary>
        public bool IsNull => EdgeWrapperBase == null;

        /// <summary>
        /// Returns smallest distance from given point to the reference units of any split points in dictionary
        /// </summary>
        /// <param name="distance">existing distance stored in any pointdistancepair</param>
        /// <param name="nodePosition">potential split point positon to compare</param>
        /// <returns></returns>
        public double NearestParameterPointSpacing(double distance, Point3dWrapper nodePosition)
        {
            // Returns double.MaxValue when there are no pairs or none has a position, which always
            // counts as representable.
            double nearestSpacing = double.MaxValue;
            foreach (var distanceParameter in ParameterPointPairs.Values)
            {
                var position = distanceParameter?.Node?.OriginalPosition;
                if (position == null)
                    continue;

                // Example: candidate at distance 10.00, (0,0) against an existing pair at 10.01,
                // (0,0.02) gives max(0.01, 0.02) = 0.02.
                var spacing = SplitSpacingMath.Spacing(
                    distance,
                    nodePosition.X,
                    nodePosition.Y,
                    distanceParameter.Distance,
                    position.X,
                    position.Y
                );

                if (spacing < nearestSpacing)
                    nearestSpacing = spacing;
            }

            return nearestSpacing;
        }

        public bool ParameterPointPairExists(double distance, Point3dWrapper nodePosition, double? tolerance = null)
        {
            // The same tolerance serves both the distance comparison and the point comparison.
            double tol = tolerance ?? DocumentManager.GlobalEqualPointTolerance;
            var comparor = new CustomPoint3dComparer(tol);
            // Unlike the spacing check, this reads ppp.Node.OriginalPosition without null checks.
            return ParameterPointPairs.Values
                .Any(ppp => Math.Abs(ppp.Distance - distance) <= tol &&
                            comparor.Equals(ppp.Node.OriginalPosition, nodePosition));
        }

        public bool AddParameterPointPair(PointDistancePair pointDistancePair)
        {
            // Null nodes and NaN or infinite distances are rejected before they can reach the
            // spacing maths or the dictionary key.
            if (pointDistancePair == null || pointDistancePair.Node == null || double.IsNaN(pointDistancePair.Distance) || double.IsInfinity(pointDistancePair.Distance))
                return false;

            var distance = pointDistancePair.Distance;
            var spacing = NearestParameterPointSpacing(distance, pointDistancePair.Node.OriginalPosition);
            // Example: spacing 0.02 is below 0.025, so the pair is dropped and false returned;
            // 0.03 is accepted.
            if (!SplitSpacingMath.IsRepresentable(spacing))
            {
                // Suppress a split whose spacing against an existing split vertex is
                // below the representable floor.
                // Log genuine suppressions so a real gap is visible rather than silently dropped; spacings
                // within the equal-point tolerance are filtered out as benign.
                if (spacing > DocumentManager.GlobalEqualPointTolerance)
                    GradingFeatureLinesLogger.Instance.LogWarning(
                        "SplitInfo.AddParameterPointPair",
                        "Split suppressed as unrepresentable | edge=" + (EdgeWrapperBase == null ? "n/a" : EdgeWrapperBase.HandleId) +
                        " at=(" + pointDistancePair.Node.OriginalPosition.X.ToString("F6") + "," + pointDistancePair.Node.OriginalPosition.Y.ToString("F6") + ")" +
                        " spacing=" + spacing.ToString("G6") + " existingPairs=" + ParameterPointPairs.Count.ToString());
                return false;
            }

            // Indexer instead of Add so an equal distance overwrites instead of throwing.
            ParameterPointPairs[distance] = pointDistancePair;
            return true;
        }

        /// <summary>
        /// Lookup is by exact distance key, not tolerance; only the node match below uses tol.
        /// </summary>
        public bool MoveParameterPointPairToRemoved(double distance, EdgeWrapperBase parentEdge, double? tolerance = null)
        {
            if (ParameterPointPairs.TryGetValue(distance, out var pair))
            {
                ParameterPointPairs.Remove(distance);
                RemovedParameterPointPairs[distance] = pair;

                if (parentEdge?.Nodes != null)
                {
                    double tol = tolerance ?? DocumentManager.GlobalEqualPointTolerance;
                    var comparor = new CustomPoint3dComparer(tol);
                    var touched = false;
                    // Every parent-edge node at the removed position is marked erased, not just
                    // one, and the cache is invalidated only when something changed.
                    foreach (var node in parentEdge.Nodes.Where(n => comparor.Equals(n.OriginalPosition, pair.Node.OriginalPosition)))
                    {
                        node.IsErased = true;
                        touched = true;
                    }
                    if (touched)
                        parentEdge.InvalidateNodeCache();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns all valid nodes in an ordered list, ordered by distance from start of curve
        /// </summary>
        /// <returns></returns>
        public List<PointDistancePair> GetParameterPointPairsOrderedByDistance()
        {
            // Sorting on each call gives station order; pairs with equal distance cannot occur
            // because distance is the key.
            return ParameterPointPairs.Values.OrderBy(ppp => ppp.Distance).ToList();
        }

    }

    /// <summary>
    /// Pure numeric helpers for split-vertex bookkeeping. Lives separately from
    /// <see cref="SplitInfo"/> because we'd like to keep the maths testable
    /// without spinning up Civil 3D.
    /// </summary>
    public static class SplitSpacingMath
    {
        /// <summary>
        /// Floor on the spacing between split vertices.
        /// </summary>
        public const double MinimumVertexSpacing = 0.025;

        /// <summary>
        /// 2D Euclidean spacing between two split-vertex samples:
        /// <c>max( |dist_diff| , sqrt(dx² + dy²) )</c>.
        /// Returning the larger of the two values covers both directions where
        /// a naive check would otherwise pass:
        ///  - Same station, different Y: <c>|dist_diff| = 0</c>, but dy makes
        ///    the 2D spacing non-trivial.
        ///  - Same Y, different station: <c>|dy| = 0</c>, but dist_diff drives
        ///    the spacing.
        /// Differences in Z are not taken into account.
        /// </summary>
        public static double Spacing(
            double candidateDistance, double candidateX, double candidateY,
            double existingDistance, double existingX, double existingY)
        {
            var dx = existingX - candidateX;
            var dy = existingY - candidateY;
            var dist2d = Math.Sqrt((dx * dx) + (dy * dy));
            return Math.Max(Math.Abs(existingDistance - candidateDistance), dist2d);
        }

        /// <summary>
        /// A spacing is representable when it strictly exceeds
        /// <see cref="MinimumVertexSpacing"/>.
        /// </summary>
        public static bool IsRepresentable(double spacing) => spacing > MinimumVertexSpacing;
    }
}
