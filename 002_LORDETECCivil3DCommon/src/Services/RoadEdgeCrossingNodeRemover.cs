/*
 * Removes the lot line nodes that carry the IsRoadEdgeCrossingWithoutElevation mark set by
 * LotLineRoadEdgeElevationSync, working only on the wrappers and opening no transaction. Run
 * visits each lot line. RemoveFrom snapshots the marked interior indexes and hands each one to
 * RemoveAt, which takes the sub-edge path when the lot line holds sub-edges and the plain
 * node-list path otherwise. Every removal or refusal is counted in a Result passed by ref, with
 * capped detail strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Removes lot line interior nodes flagged IsRoadEdgeCrossingWithoutElevation: merge the two
    /// adjacent sub-edges, refresh the container through AddSubSegments, then invalidate the outer
    /// node cache. Nodes whose lot line is a PolyEdgeWrapperClosed or carries dense feature-line
    /// nodes are refused, not edited.
    /// </summary>
    public static class RoadEdgeCrossingNodeRemover
    {
        /// <summary>
        /// Used both for the same-circle test and as the tolerance handed to PlanArcMath.TryCreate.
        /// </summary>
        private const double ArcIdentityTolerance = 0.000001;

        /// <summary>
        /// A missing or empty lot line list returns an all-zero Result with an empty Detail list.
        /// </summary>
        public static Result Run(BlockLotElements blockLotElements)
        {
            Result result = new Result { Detail = new List<string>() };
            List<EdgeWrapperBase> lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();

            if (lotLines == null || lotLines.Count == 0)
            {
                return result;
            }

            foreach (EdgeWrapperBase lotLine in lotLines)
            {
                RemoveFrom(lotLine, ref result);
            }

            return result;
        }

        private static void RemoveFrom(EdgeWrapperBase lotLine, ref Result result)
        {
            if (lotLine == null)
            {
                return;
            }

            // Snapshot the indexes and remove from the highest down - a removal shifts the nodes
            // after it.
            List<int> indexes = MarkedInteriorIndexes(lotLine);

            // With marked indexes 2 and 5, node 5 goes first; removing node 2 first would shift
            // the old node 5 to index 4.
            for (int i = indexes.Count - 1; i >= 0; i--)
            {
                RemoveAt(lotLine, indexes[i], ref result);
            }
        }

        /// <summary>
        /// Only interior indexes are collected, so the first and last nodes are never removed; a
        /// list with fewer than three nodes yields none, and erased nodes are skipped.
        /// </summary>
        private static List<int> MarkedInteriorIndexes(EdgeWrapperBase lotLine)
        {
            List<int> indexes = new List<int>();
            List<NodeWrapper> nodes = lotLine.Nodes;

            if (nodes == null || nodes.Count < 3)
            {
                return indexes;
            }

            for (int i = 1; i < nodes.Count - 1; i++)
            {
                NodeWrapper node = nodes[i];

                if (node != null && node.IsRoadEdgeCrossingWithoutElevation && !node.IsErased)
                {
                    indexes.Add(i);
                }
            }

            return indexes;
        }

        /// <summary>
        /// A container with a null or empty sub-edge list falls through to the node-chain path.
        /// </summary>
        private static void RemoveAt(EdgeWrapperBase lotLine, int index, ref Result result)
        {
            if (lotLine is IPolySubEdgeContainer container && container.SubEdgeWrappers != null && container.SubEdgeWrappers.Count > 0)
            {
                RemoveFromContainer(lotLine, container, index, ref result);
                return;
            }

            // Without sub-edges the interior nodes live in the node list itself.
            RemoveFromNodeChain(lotLine, index, ref result);
        }

        private static void RemoveFromContainer(
            EdgeWrapperBase lotLine,
            IPolySubEdgeContainer container,
            int index,
            ref Result result)
        {
            if (lotLine is PolyEdgeWrapperClosed || container.HasDenseFeatureLineNodes)
            {
                result.RefusedOnProtectedContainer++;
                AddDetail(ref result, lotLine.HandleId + "=protected-container");
                return;
            }

            List<NodeWrapper> nodes = lotLine.Nodes;
            List<EdgeWrapperBase> subEdges = container.SubEdgeWrappers;

            // Interior nodes must pair with sub-edges; otherwise the index cannot be mapped to a
            // junction and the removal is refused.
            if (nodes == null || subEdges.Count != nodes.Count - 1 || index < 1 || index >= subEdges.Count)
            {
                // For example, 4 nodes need 3 sub-edges, and only indexes 1 and 2 pass.
                result.RefusedOnPairingMismatch++;
                AddDetail(ref result, lotLine.HandleId + "=pairing " + subEdges.Count + "subEdges/" + (nodes == null ? "null" : nodes.Count.ToString()) + "nodes");
                return;
            }

            // Node i is the junction between sub-edges i-1 and i, so dropping node i means joining
            // exactly those two - the pairing check above makes the adjacency proof unnecessary.
            NodeWrapper node = nodes[index];
            // With nodes n0..n3 and sub-edges s0..s2, removing n2 merges s1 into s2's predecessor,
            // so s1 is extended and s2 is dropped.
            EdgeWrapperBase left = subEdges[index - 1];
            EdgeWrapperBase right = subEdges[index];

            // A successful TryMerge has already extended left, so only right needs to leave the
            // list.
            if (left == null || right == null || !TryMerge(left, right, node))
            {
                result.RefusedOnGeometry++;
                AddDetail(ref result, lotLine.HandleId + "=unmergeable-subedges");
                return;
            }

            // Refresh: clear, then re-add the surviving sub-edges.
            List<EdgeWrapperBase> remaining = subEdges.Where(subEdge => !ReferenceEquals(subEdge, right)).ToList();
            // The surviving sub-edges are re-added into a fresh empty list instead of being
            // appended to the old one.
            container.SubEdgeWrappers = new List<EdgeWrapperBase>();
            container.AddSubSegments(remaining);
            lotLine.InvalidateNodeCache();
            result.NodesRemoved++;
        }

        /// <summary>
        /// Extends left to end at right's end node. Two non-arc sub-edges need only both end
        /// positions; two arcs must also share a circle and be rebuilt through the removed node.
        /// </summary>
        private static bool TryMerge(EdgeWrapperBase left, EdgeWrapperBase right, NodeWrapper through)
        {
            NodeWrapper end = right.EndNode;

            if (end?.OriginalPosition == null || left.StartNode?.OriginalPosition == null)
            {
                return false;
            }

            ArcEdgeWrapper leftArc = left as ArcEdgeWrapper;
            ArcEdgeWrapper rightArc = right as ArcEdgeWrapper;

            // An arc only merges with an arc.
            if ((leftArc == null) != (rightArc == null))
            {
                return false;
            }

            if (leftArc != null)
            {
                if (!SameCircle(leftArc, rightArc))
                {
                    return false;
                }

                Point3dWrapper throughPosition = through?.OriginalPosition;

                if (throughPosition == null)
                {
                    return false;
                }

                // The interior node decides which way round the circle the merged arc runs.
                if (!PlanArcMath.TryCreate(
                        leftArc.Center.X, leftArc.Center.Y, leftArc.Radius,
                        leftArc.StartNode.OriginalPosition.X, leftArc.StartNode.OriginalPosition.Y,
                        end.OriginalPosition.X, end.OriginalPosition.Y,
                        throughPosition.X, throughPosition.Y,
                        ArcIdentityTolerance, out PlanArc arc))
                {
                    return false;
                }

                // The left arc is retargeted from its own start to right's end along the new arc
                // before its end node changes.
                if (!EdgeCrossingNodeInserter.RetargetArc(leftArc, arc, leftArc.StartNode, end))
                {
                    return false;
                }
            }

            // Extend the left wrapper over the right's geometry.
            left.EndNode = end;
            left.EndPoint = end.OriginalPosition;
            return true;
        }

        /// <summary>
        /// Compares only radius and XY center within 0.000001; Z is ignored.
        /// </summary>
        private static bool SameCircle(ArcEdgeWrapper left, ArcEdgeWrapper right)
        {
            return Math.Abs(left.Radius - right.Radius) <= ArcIdentityTolerance
                && Math.Abs(left.Center.X - right.Center.X) <= ArcIdentityTolerance
                && Math.Abs(left.Center.Y - right.Center.Y) <= ArcIdentityTolerance;
        }

        /// <summary>
        /// Works on a copy of the node list and then reassigns it. Example: removing index 2 from 5
        /// nodes leaves 4, and start and end stay the same because only interior indexes reach
        /// here.
        /// </summary>
        private static void RemoveFromNodeChain(EdgeWrapperBase lotLine, int index, ref Result result)
        {
            List<NodeWrapper> nodes = lotLine.Nodes;

            if (nodes == null || index < 1 || index >= nodes.Count - 1)
            {
                result.RefusedOnPairingMismatch++;
                // An out-of-range index is counted under the same pairing bucket as the container
                // path.
                AddDetail(ref result, lotLine.HandleId + "=chain-index-out-of-range");
                return;
            }

            List<NodeWrapper> remaining = new List<NodeWrapper>(nodes);
            remaining.RemoveAt(index);
            lotLine.Nodes = remaining;
            lotLine.StartNode = remaining[0];
            lotLine.EndNode = remaining[remaining.Count - 1];
            lotLine.StartPoint = lotLine.StartNode?.OriginalPosition;
            lotLine.EndPoint = lotLine.EndNode?.OriginalPosition;
            result.NodesRemoved++;
        }

        /// <summary>
        /// Refusals are always counted, but their text is kept only while Detail has fewer than 25
        /// entries.
        /// </summary>
        private static void AddDetail(ref Result result, string detail)
        {
            if (result.Detail.Count < 25)
            {
                result.Detail.Add(detail);
            }
        }

        /// <summary>
        /// Counters for one Run call; each removal adds to NodesRemoved or to exactly one refusal
        /// bucket.
        /// </summary>
        public struct Result
        {
            public int NodesRemoved;
            public int RefusedOnProtectedContainer;
            public int RefusedOnPairingMismatch;
            public int RefusedOnGeometry;
            public List<string> Detail;
        }
    }
}
