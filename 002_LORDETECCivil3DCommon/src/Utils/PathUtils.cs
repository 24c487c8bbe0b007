/*
 * Groups the edges of a node/edge graph into continuous line chains, starting from the adjacency
 * list that GetAllPaths receives. GetAllPaths cuts the graph into paths that begin at naked nodes.
 * GetContinuousCentralLines then splits each path into edges with no naked end and edges that
 * touch a naked node. The first group is chained by plain adjacency, and each chain is then
 * lengthened at both ends with naked edges chosen by angle; the second group is traced by angle
 * scoring from half edges, and chains that share a node are merged. One visited-edge set is shared
 * by all of these steps, and the angle-based extension reads curves through the top transaction,
 * so it must run inside the transaction that GetContinuousCentralLines opens.
 * UpdateCentralLinesList separately rebuilds a polyline-backed edge and swaps it into a lot's line
 * list.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Utils;

public class PathUtils
{
    /// <summary>
    /// Collects paths by running a traversal from every naked node once per edge of that node that
    /// no earlier traversal has marked visited; the visited set is shared by all traversals.
    /// </summary>
    public static List<PathWrapper> GetAllPaths(Dictionary<NodeWrapper, List<EdgeWrapperBase>> adjacencyList)
    {
        List<PathWrapper> paths = [];
        HashSet<EdgeWrapperBase> visitedEdges = [];

        // Only naked nodes seed traversals, so a part of the graph that contains no naked node
        // yields no path here.
        foreach (KeyValuePair<NodeWrapper, List<EdgeWrapperBase>> nodeEdge in adjacencyList.Where(nE => nE.Key.IsNaked))
        {
            NodeWrapper startNode = nodeEdge.Key;

            // Where is evaluated lazily, so an edge marked visited by an earlier traversal from
            // this same node is skipped when the loop reaches it. The edge itself is not passed
            // on; the traversal only gets the start node.
            foreach (EdgeWrapperBase? edge in nodeEdge.Value.Where(edge => !visitedEdges.Contains(edge)))
            {
                PathWrapper path = new();
                path.TraversePath(adjacencyList, startNode, visitedEdges);

                // A path with zero or one edge is dropped and never reaches the central-line step.
                if (path.Path.Count > 1)
                {
                    paths.Add(path);
                }
            }
        }
        return paths;
    }

    /// <summary>
    /// For each path, chains the edges with no naked end first and extends each chain outward. It
    /// then traces whatever edges touching naked nodes are left. All chains from all paths go into
    /// one list, in the order they are built.
    /// </summary>
    public List<List<EdgeWrapperBase>> GetContinuousCentralLines(List<PathWrapper> paths)
    {
        List<List<EdgeWrapperBase>> continuousLines = [];
        // Shared across every path, so an edge taken by a chain in one path is skipped as a chain
        // seed in later paths.
        HashSet<EdgeWrapperBase> visitedEdges = [];

        using TransactionContext tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetContinuousCentralLines");

        // The transaction opened above stays open for the whole loop because ExtendAtNode loads
        // curves through TopTransaction; without it that lookup has no transaction to read from.
        foreach (PathWrapper path in paths)
        {
            List<EdgeWrapperBase> pathEdges = path.Path;
            // An edge is "normal" when neither end node is naked. Any edge with a naked end goes
            // to startingEdges instead, so the two lists split pathEdges with no overlap.
            List<EdgeWrapperBase> normalEdges = pathEdges.Where(edge => !edge.StartNode.IsNaked && !edge.EndNode.IsNaked).ToList();
            List<EdgeWrapperBase> startingEdges = pathEdges.Where(edge => edge.StartNode.IsNaked || edge.EndNode.IsNaked).ToList();

            if (normalEdges.Any())
            {
                (List<EdgeWrapperBase>? spine, NodeWrapper? startNode, NodeWrapper? endNode) spineNodes = new();

                foreach (EdgeWrapperBase? edge in normalEdges)
                {
                    if (visitedEdges.Contains(edge))
                    {
                        continue;
                    }

                    // Marks every edge it reaches as visited, so the later normal edges that this
                    // spine already covers are skipped by the check above.
                    spineNodes = SpineUtils.TraceSpineWithoutAngles(edge, normalEdges, visitedEdges);

                    // The spine always holds at least its seed edge, which
                    // ExtendSpineWithNakedEdges needs because it calls First and Last.
                    if (spineNodes.spine.Count >= 1)
                    {
                        SpineUtils.ExtendSpineWithNakedEdges(spineNodes, pathEdges, visitedEdges);
                        continuousLines.Add(spineNodes.spine);

                        // Naked edges that the extension step pulled into this spine are taken out
                        // of startingEdges, so they are not traced again below.
                        startingEdges = startingEdges.Except(spineNodes.spine).ToList();
                    }

                    foreach (EdgeWrapperBase? e in spineNodes.spine)
                    {
                        visitedEdges.Add(e);
                    }
                }

                // Traces only the naked edges that no spine from this path absorbed.
                ProcessNakedEdges(continuousLines, visitedEdges, pathEdges, startingEdges);
            }
            else
            {
                // Here no edge of the path is normal, so every edge has at least one naked end.
                // This filter therefore keeps edges with exactly one naked end and drops edges
                // that are naked at both ends.
                List<EdgeWrapperBase> nakedEdges = pathEdges.Where(edge => !edge.StartNode.IsNaked || !edge.EndNode.IsNaked).ToList();
                ProcessNakedEdges(continuousLines, visitedEdges, pathEdges, nakedEdges);
            }
        }

        // Completes the transaction only after every path is processed; an exception before this
        // point leaves it uncompleted when the using block disposes it.
        tx.Complete();

        return continuousLines;
    }

    /// <summary>
    /// Traces a spine from each unvisited start edge. A new spine that shares a node with an
    /// earlier spine is folded into it, and all spines are then appended to continuousLines.
    /// </summary>
    private void ProcessNakedEdges(List<List<EdgeWrapperBase>> continuousLines, HashSet<EdgeWrapperBase> visitedEdges, List<EdgeWrapperBase> path, List<EdgeWrapperBase> startingEdges)
    {
        List<List<EdgeWrapperBase>> nakedEdgeSpines = [];

        foreach (EdgeWrapperBase? edge in startingEdges)
        {
            if (visitedEdges.Contains(edge))
            {
                continue;
            }

            // Checks only a local visited set while tracing, so it can reach edges that are
            // already in the shared set.
            List<EdgeWrapperBase> spine = SpineUtils.TraceSpineUsingHalfEdges(edge, path, visitedEdges);

            // A spine holding only its start edge is discarded, and its edge is not marked
            // visited, so a later trace can still include it.
            if (spine.Count > 1)
            {
                bool mergedWithExisting = false;
                // Searches from the most recently added spine backwards and merges into the first
                // one that shares a node, so one new spine joins at most one existing spine.
                for (int i = nakedEdgeSpines.Count - 1; i >= 0; i--)
                {
                    if (!SpineUtils.CanMergeSpines(nakedEdgeSpines[i], spine))
                    {
                        continue;
                    }

                    // Merging appends the new spine's unseen edges after the old ones. For
                    // example, old [A, B] and new [B, C] give [A, B, C], kept in list order rather
                    // than reordered by geometry.
                    nakedEdgeSpines[i] = SpineUtils.MergeSpines(nakedEdgeSpines[i], spine);
                    mergedWithExisting = true;
                    break;
                }

                if (!mergedWithExisting)
                {
                    nakedEdgeSpines.Add(spine);
                }

                // Mark all edges in this spine as visited
                foreach (EdgeWrapperBase? e in spine)
                {
                    visitedEdges.Add(e);
                }
            }
        }
        continuousLines.AddRange(nakedEdgeSpines);
    }
}

public class SpineUtils
{
    /// <summary>
    /// Grows the spine one edge at a time from node. At each node it picks the unvisited path edge
    /// with a naked end whose angle to referenceEdge is largest, checks that edge against the
    /// spine's average angle and a minimum length, and then recurses from that edge's far node.
    /// </summary>
    public static void ExtendAtNode(List<EdgeWrapperBase> spine, EdgeWrapperBase referenceEdge, NodeWrapper node, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited, double averageAngle, bool isStart)
    {
        if (node == null)
        {
            return;
        }

        // Membership is compared by ObjectId rather than by wrapper identity, so two wrappers of
        // the same drawing object count as the same edge.
        List<EdgeWrapperBase> adjacentEdges = node.AdjacentEdges.Where(edge =>
            !visited.Any(e => e.ObjectId.Equals(edge.ObjectId)) &&
            path.Any(e => e.ObjectId.Equals(edge.ObjectId)) &&
            (edge.StartNode.IsNaked || edge.EndNode.IsNaked)).ToList();

        if (!adjacentEdges.Any())
        {
            return;
        }

        // Get reference vector from the spine edge
        Vector3d? refVector = VectorUtils.GetEdgeVector(referenceEdge, node);

        if (refVector == null)
        {
            return;
        }

        // Find best connecting edge (straightest continuation)
        EdgeWrapperBase bestEdge = null;
        // Starts below any possible angle, so the first candidate with a usable vector always
        // becomes the best; on a tie the earlier candidate is kept.
        double bestAngle = double.MinValue; // We want the largest continuous angle

        foreach (EdgeWrapperBase edge in adjacentEdges)
        {
            Vector3d? edgeVector = VectorUtils.GetEdgeVector(edge, node);

            if (edgeVector == null)
            {
                continue;
            }

            // Calculate the angle between vectors
            double angle = VectorUtils.GetAngleBetweenVectors(refVector.Value, edgeVector.Value);

            // For a continuous path, the angle will be close to 180 degrees
            if (angle > bestAngle)
            {
                bestAngle = angle;
                bestEdge = edge;
            }
        }

        if (bestEdge == null)
        {
            return;
        }

        // Verify this edge continues in a similar direction to the spine
        Vector3d? bestEdgeVector = VectorUtils.GetEdgeVector(bestEdge, node);
        if (bestEdgeVector == null)
        {
            return;
        }

        // Loads the chosen edge's curve through the top transaction of the active document, which
        // requires the caller's open transaction.
        Curve? curveActive = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.
        GetObject(bestEdge.ObjectId, OpenMode.ForRead) as Curve;

        // Total curve length, taken as the distance at the end parameter.
        double curveDistance = curveActive.GetDistanceAtParameter(curveActive.EndParam);

        // For nodes with more than 2 edges, we need to be more strict about angle consistency
        if (Math.Abs(bestAngle - averageAngle) > 20 && bestAngle < 100)
        {
            // Rejects the edge only when both tests hold. With an average angle of 170, a best
            // angle of 95 is rejected (off by 75 and under 100), while 120 is accepted even though
            // it is off by 50.
            return;
        }

        // Edges shorter than 5 drawing units are never added, and the extension stops at this
        // node.
        if (curveDistance < 5)
        {
            return;
        }

        // Add the best continuing edge to the spine
        if (isStart)
        {
            // The start side inserts at the front, so the spine stays ordered end to end, and Last
            // still returns the original end edge for the second call.
            spine.Insert(0, bestEdge);
        }
        else
        {
            spine.Add(bestEdge);
        }

        visited.Add(bestEdge);

        // Get the other node of the edge we just added
        NodeWrapper otherNode = bestEdge.GetOppositeNode(node);
        // The chosen edge is marked visited before the recursion, so no edge can be chosen twice.
        // The recursion ends when a node has no eligible edge or a check fails.
        ExtendAtNode(spine, bestEdge, otherNode, path, visited, averageAngle, isStart);
    }

    /// <summary>
    /// Walks by adjacency only, first from startEdge's end node and then from its start node. At
    /// each node it takes the first unvisited path edge whose far end is not naked. The shared
    /// visited set is updated as it goes, and the last node reached in each direction is returned
    /// as endNode and startNode.
    /// </summary>
    public static (List<EdgeWrapperBase> spine, NodeWrapper? startNode, NodeWrapper? endNode) TraceSpineWithoutAngles(EdgeWrapperBase startEdge, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited)
    {
        List<EdgeWrapperBase> spine = [];
        NodeWrapper? startNode = null;
        NodeWrapper? endNode = null;

        EdgeWrapperBase currentEdge = startEdge;
        // The forward walk leaves through EndNode; the backward walk below leaves through
        // StartNode.
        NodeWrapper currentNode = startEdge.EndNode;

        while (currentEdge != null && currentNode != null)
        {
            if (!spine.Contains(currentEdge))
            {
                spine.Add(currentEdge);
            }

            visited.Add(currentEdge);

            // Find next edge - we're only looking at adjacency, not angles
            EdgeWrapperBase? nextEdge = path.FirstOrDefault(e =>
                !visited.Contains(e) &&
                ((e.StartNode == currentNode && !e.EndNode.IsNaked) ||
                (e.EndNode == currentNode && !e.StartNode.IsNaked)));

            // With no next edge, the current node becomes the end. If startEdge has no
            // continuation, endNode is simply startEdge.EndNode.
            if (nextEdge == null)
            {
                // If we don't find a path forward, use currentNode as the end node
                endNode = currentNode;
                break;
            }

            currentEdge = nextEdge;
            currentNode = currentEdge.GetOppositeNode(currentNode);
        }

        // Now trace in the opposite direction from start edge
        currentEdge = startEdge;
        // startEdge is already in the spine from the forward walk, so the first pass of this loop
        // does not insert it again. Later edges are inserted at index 0, so the result reads start
        // to end.
        currentNode = startEdge.StartNode;

        while (currentEdge != null && currentNode != null)
        {
            if (!spine.Contains(currentEdge))
            {
                spine.Insert(0, currentEdge);
            }

            visited.Add(currentEdge);

            // Find previous edge - we're only looking at adjacency, not angles
            EdgeWrapperBase? prevEdge = path.FirstOrDefault(e =>
                !visited.Contains(e) &&
                ((e.StartNode == currentNode && !e.EndNode.IsNaked) ||
                (e.EndNode == currentNode && !e.StartNode.IsNaked)));

            if (prevEdge == null)
            {
                // If we don't find a path backward, use currentNode as the start node
                startNode = currentNode;
                break;
            }

            currentEdge = prevEdge;
            currentNode = currentEdge.GetOppositeNode(currentNode);
        }

        // startNode or endNode stays null only when a walk stops because the current node is null.
        return (spine, startNode, endNode);
    }

    /// <summary>
    /// Scores every unvisited path edge at currentNode against the edge of the current half edge
    /// and returns the highest score, or null when there is no candidate or no usable vector.
    /// </summary>
    private static EdgeWrapperBase? FindContinuationUsingHalfEdges(HalfEdgeWrapper? currentHalfEdge, NodeWrapper? currentNode, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited)
    {
        if (currentHalfEdge == null)
        {
            return null;
        }

        // The caller passes its per-direction visited set, not the shared one.
        List<EdgeWrapperBase> candidates = currentNode.AdjacentEdges.Where(e =>
            !visited.Contains(e) &&
            path.Contains(e)).ToList();

        if (!candidates.Any())
        {
            return null;
        }

        // Get the directed vector of the current edge (pointing away from current node)
        Vector3d? currentVector = VectorUtils.GetEdgeVector(currentHalfEdge.Edge, currentNode);

        if (currentVector == null)
        {
            return null;
        }

        // Find the edge with the most smooth continuation (closest to 180 degrees)
        EdgeWrapperBase? bestContinuation = null;
        double bestScore = double.MinValue;

        foreach (EdgeWrapperBase edge in candidates)
        {
            if (visited.Contains(edge))
            {
                continue;
            }

            Vector3d? candidateVector = VectorUtils.GetEdgeVector(edge, currentNode);

            if (candidateVector == null)
            {
                continue;
            }

            // Calculate the angle between vectors - we want angles close to 180 for straight continuation
            double angle = VectorUtils.GetAngleBetweenVectors(currentVector.Value, candidateVector.Value);
            // For angles between 0 and 180 this equals the angle itself, so an angle of 170 scores
            // 170 and a straighter continuation scores higher.
            double continuationScore = 180 - Math.Abs(180 - angle);

            // Candidates within 5 degrees of a right angle (strictly between 85 and 95) are never
            // chosen.
            if (Math.Abs(90 - angle) < 5)
            {
                continue;
            }

            // Check if both ends of this candidate still have unvisited edges
            bool isEndCandidate = edge.EndNode?.AdjacentEdges.Any(e => !visited.Contains(e)) == true &&
                                 edge.StartNode?.AdjacentEdges.Any(e => !visited.Contains(e)) == true;

            // Adds 20 when both ends of the candidate still touch an unvisited edge.
            double endBoost = isEndCandidate ? 20 : 0;

            // Subtracts 10 when either end is naked. For example, an interior edge at 150 degrees
            // with the boost scores 170, while a naked edge at 178 degrees with the boost scores
            // 188 and wins.
            double endScore = edge.StartNode.IsNaked || edge.EndNode.IsNaked ? -10 : 0;

            // Combined score (prioritize straightness)
            double score = continuationScore + endBoost + endScore;

            if (score > bestScore)
            {
                bestScore = score;
                bestContinuation = edge;
            }
        }

        return bestContinuation;
    }

    /// <summary>
    /// Extends the tuple's spine list in place, first at startNode and then at endNode, with both
    /// ends held to the same average angle. The spine must not be empty.
    /// </summary>
    public static void ExtendSpineWithNakedEdges((List<EdgeWrapperBase> spine, NodeWrapper? startNode, NodeWrapper? endNode) spineNodes, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited)
    {
        // Calculate the average angle of the existing spine to help guide the direction
        double averageSpineAngle = CalculateAverageSpineAngle(spineNodes.spine);

        // From the start node, find potential extensions
        ExtendAtNode(spineNodes.spine, spineNodes.spine.First(), spineNodes.startNode, path, visited, averageSpineAngle, true);

        // From the end node, find potential extensions
        ExtendAtNode(spineNodes.spine, spineNodes.spine.Last(), spineNodes.endNode, path, visited, averageSpineAngle, false);
    }

    /// <summary>
    /// Averages the angle at each joint between consecutive edges. Joints with 170 and 150 degrees
    /// give 160. Spines with fewer than two edges, or with no measurable joint, return 90.
    /// </summary>
    public static double CalculateAverageSpineAngle(List<EdgeWrapperBase> spine)
    {
        if (spine.Count < 2)
        {
            return 90; // Default for a single edge
        }

        double totalAngle = 0;
        int angleCount = 0;

        for (int i = 0; i < spine.Count - 1; i++)
        {
            EdgeWrapperBase current = spine[i];
            EdgeWrapperBase next = spine[i + 1];

            // Find the common node between these two adjacent edges
            NodeWrapper? commonNode = current.StartNode == next.StartNode || current.StartNode == next.EndNode
                ? current.StartNode
                : current.EndNode;
            // The common node is current's start node when next touches it, otherwise current's
            // end node, which is used without checking that next shares it.
            if (commonNode == null)
            {
                continue;
            }

            Vector3d? currentVector = VectorUtils.GetEdgeVector(current, commonNode);
            Vector3d? nextVector = VectorUtils.GetEdgeVector(next, commonNode);

            if (currentVector == null || nextVector == null)
            {
                continue;
            }

            double angle = VectorUtils.GetAngleBetweenVectors(currentVector.Value, nextVector.Value);

            totalAngle += angle;
            angleCount++;
        }

        // angleCount is zero only when every joint was skipped.
        return angleCount > 0 ? totalAngle / angleCount : 90;
    }

    /// <summary>
    /// Traces a spine forward and backward from a starting edge using half edges for better direction control
    /// </summary>
    public static List<EdgeWrapperBase> TraceSpineUsingHalfEdges(EdgeWrapperBase startEdge, List<EdgeWrapperBase> path, HashSet<EdgeWrapperBase> visited)
    {
        if (startEdge == null)
        {
            GradingFeatureLinesLogger.Debug("Start edge is null");
            return [];
        }

        // Each direction has its own visited set, and the forward one is cleared before the
        // backward trace, so an edge taken forward is not blocked going backward.
        HashSet<EdgeWrapperBase> spineVisited = [];
        List<EdgeWrapperBase> result = [];
        List<EdgeWrapperBase> forwardEdges = [];
        List<EdgeWrapperBase> backwardEdges = [];

        // Trace forward
        EdgeWrapperBase currentEdge = startEdge;
        // The forward trace leaves through EndNode; the backward trace leaves through StartNode.
        NodeWrapper currentNode = startEdge.EndNode;

        if (currentNode == null)
        {
            GradingFeatureLinesLogger.Debug($"Start edge {startEdge.ObjectId} has null EndNode");
            // Without an end node no trace is possible, and the start edge alone is returned.
            return [startEdge];
        }

        spineVisited.Add(startEdge);

        GradingFeatureLinesLogger.Debug($"Starting forward trace from edge: {startEdge.ObjectId}");

        while (currentEdge != null && currentNode != null)
        {
            forwardEdges.Add(currentEdge);

            // Get half edge at the current node
            HalfEdgeWrapper? halfEdge = HalfEdgeWrapper.GetHalfEdgeAtNode(currentEdge, currentNode);

            GradingFeatureLinesLogger.Debug($"Forward trace - Current edge: {currentEdge.ObjectId} at node: {currentNode.OriginalPosition}");

            if (halfEdge == null)
            {
                GradingFeatureLinesLogger.Debug("Half edge is null - breaking forward trace");
                break;
            }

            // Find next edge using half edge logic
            EdgeWrapperBase? nextEdge = FindContinuationUsingHalfEdges(halfEdge, currentNode, path, spineVisited);

            // Stops at a dead end or when the best candidate was already taken in this direction.
            if (nextEdge == null || spineVisited.Contains(nextEdge))
            {
                GradingFeatureLinesLogger.Debug("No valid next edge found - breaking forward trace");
                break;
            }

            // Get opposite node
            NodeWrapper? oppositeNode = nextEdge.GetOppositeNode(currentNode);
            if (oppositeNode == null)
            {
                GradingFeatureLinesLogger.Debug($"Next node is null for edge {nextEdge.ObjectId} - breaking forward trace");
                break;
            }

            // Update for next iteration
            spineVisited.Add(nextEdge);
            currentEdge = nextEdge;
            currentNode = oppositeNode;
        }

        // Trace backward
        spineVisited.Clear();
        // Re-adds the start edge after the clear so the backward trace cannot turn straight back
        // onto it.
        spineVisited.Add(startEdge);
        currentEdge = startEdge;
        currentNode = startEdge.StartNode;

        if (currentNode == null)
        {
            GradingFeatureLinesLogger.Debug($"Start edge {startEdge.ObjectId} has null StartNode");
            // Without a start node only the forward edges are returned; they begin with the start
            // edge.
            return forwardEdges;
        }

        GradingFeatureLinesLogger.Debug($"Starting backward trace from edge: {startEdge.ObjectId}");

        while (currentEdge != null && currentNode != null)
        {
            backwardEdges.Add(currentEdge);

            // Get half edge at the current node
            HalfEdgeWrapper? halfEdge = HalfEdgeWrapper.GetHalfEdgeAtNode(currentEdge, currentNode);

            GradingFeatureLinesLogger.Debug($"Backward trace - Current edge: {currentEdge.ObjectId} at node: {currentNode.OriginalPosition}");

            if (halfEdge == null)
            {
                GradingFeatureLinesLogger.Debug("Half edge is null - breaking backward trace");
                break;
            }

            // Find next edge using half edge logic
            EdgeWrapperBase? nextEdge = FindContinuationUsingHalfEdges(halfEdge, currentNode, path, spineVisited);

            if (nextEdge == null || spineVisited.Contains(nextEdge))
            {
                GradingFeatureLinesLogger.Debug("No valid next edge found - breaking backward trace");
                break;
            }

            // Get opposite node
            NodeWrapper? oppositeNode = nextEdge.GetOppositeNode(currentNode);
            if (oppositeNode == null)
            {
                GradingFeatureLinesLogger.Debug($"Next node is null for edge {nextEdge.ObjectId} - breaking backward trace");
                break;
            }

            // Update for next iteration
            spineVisited.Add(nextEdge);
            currentEdge = nextEdge;
            currentNode = oppositeNode;
        }

        // Combine results (in reverse order for backward edges)
        backwardEdges.Reverse();

        // Both lists begin with startEdge. After the reversal it sits last in backwardEdges and is
        // removed here, so it appears once. For example, forward [S, A, B] and backward [S, C]
        // become [C] + [S, A, B] = [C, S, A, B].
        if (backwardEdges.Count > 0)
        {
            backwardEdges.RemoveAt(backwardEdges.Count - 1);
        }

        result.AddRange(backwardEdges);
        result.AddRange(forwardEdges);

        GradingFeatureLinesLogger.Debug($"Final spine length: {result.Count} edges (backward: {backwardEdges.Count}, forward: {forwardEdges.Count})");
        return result;
    }

    /// <summary>
    /// Builds a polyline-backed edge for firstPolyline from first's data and attaches the exploded
    /// polyline segments as sub-edges. It then replaces first in the lot line list, matching by
    /// handle. Nothing happens when the polyline is null.
    /// </summary>
    public static void UpdateCentralLinesList(BlockLotElements blockLotElementsProcessed,
        Polyline firstPolyline,
        EdgeWrapperBase first,
        EdgeAttributes attributes)
    {
        if (firstPolyline is not null)
        {
            // FindIndex returns -1 when no handle matches, and the result is null when LotLines is
            // null; in both cases the comparison below is false and the list stays unchanged.
            int? indexInCorridors = blockLotElementsProcessed.LotLines?.Item1.FindIndex(el => el.ObjectId.Handle.Equals(first.ObjectId.Handle));

            // Uses the feature-line variant whenever first carries a feature line id; otherwise it
            // wraps the plain polyline.
            EdgeWrapperBase? centralLine = first.FeatureLineObjectId == null
                ? PolyEdgeWrapperUtils.CreatePolyEdgeWrapper(
                    firstPolyline,
                    first.SplitInfo,
                    firstPolyline.ObjectId,
                    attributes,
                    first.JsonLayerName,
                    first)
                : PolyEdgeWrapperUtils.CreatePolyEdgeWrapperFromFeatureline(
                    firstPolyline,
                    first.FeatureLineObjectId.Value,
                    first.FeatureLineReference,
                    first.SplitInfo,
                    firstPolyline.ObjectId, attributes,
                    first.JsonLayerName,
                    first);

            IPolySubEdgeContainer? polyContainer = (IPolySubEdgeContainer)centralLine;
            // The segments come from exploding the same polyline, with first passed as the source
            // edge.
            List<EdgeWrapperBase>? subSegments = global::Utils.CurveUtils.Exploder.ExplodePolyline(firstPolyline, firstPolyline, first, nameof(UpdateCentralLinesList));

            polyContainer.AddSubSegments(subSegments);

            // Wraps the given attributes in a new EdgeAttributes bound to the new central line.
            centralLine.Attributes = new EdgeAttributes(attributes, centralLine);

            // Only logs when attributes are missing: it writes one handle and whether the central
            // line itself has attributes, and the list is still updated.
            if (centralLine.Attributes == null || polyContainer.SubEdgeWrappers.Any(ed => ed.Attributes == null))
            {
                bool report = centralLine.Attributes != null;
                Handle? reportComp = report ? centralLine.ObjectId.Handle : polyContainer.SubEdgeWrappers
                .FirstOrDefault(ed => ed.Attributes == null).ObjectId.Handle;

                GradingFeatureLinesLogger.Debug($"Attributes are null {reportComp} - {report}\n");
            }

            // Replaces the entry in place with RemoveAt and Insert, so the other lot lines keep
            // their positions.
            if (indexInCorridors >= 0)
            {
                blockLotElementsProcessed.LotLines?.Item1.RemoveAt(indexInCorridors.Value);
                blockLotElementsProcessed.LotLines?.Item1.Insert(indexInCorridors.Value, centralLine);
            }
        }
    }

    // Helper method to check if two spines can be merged
    public static bool CanMergeSpines(List<EdgeWrapperBase> spine1, List<EdgeWrapperBase> spine2)
    {
        // Get all nodes from both spines
        HashSet<NodeWrapper> spine2Nodes = GetSpineNodes(spine1);
        // A single shared node is enough, so two spines that only touch end to end, or that cross
        // at one node, can be merged.
        HashSet<NodeWrapper> spine1Nodes = GetSpineNodes(spine2);

        // Get intersection of nodes
        IEnumerable<NodeWrapper> sharedNodes = spine1Nodes.Intersect(spine2Nodes);

        // if there are shared nodes, the spines can be merged
        return sharedNodes.Any();
    }

    // Helper method to get all unique nodes from a spine
    private static HashSet<NodeWrapper> GetSpineNodes(List<EdgeWrapperBase> spine)
    {
        // Null start or end nodes are skipped. Nodes are collected in a hash set, so a node shared
        // by consecutive edges is counted once.
        HashSet<NodeWrapper> nodes = [];

        foreach (EdgeWrapperBase edge in spine)
        {
            if (edge.StartNode != null)
            {
                nodes.Add(edge.StartNode);
            }

            if (edge.EndNode != null)
            {
                nodes.Add(edge.EndNode);
            }
        }

        return nodes;
    }

    // Helper method to merge two spines
    public static List<EdgeWrapperBase> MergeSpines(List<EdgeWrapperBase> spine1, List<EdgeWrapperBase> spine2)
    {
        // Keeps spine1's order and appends the edges of spine2 that spine1 lacks. Duplicates
        // inside either list are also dropped, so the result can be shorter than the two counts
        // added together.
        List<EdgeWrapperBase> mergedSpine = [];

        HashSet<EdgeWrapperBase> addedEdges = [];

        // First, add all edges from the first spine
        foreach (EdgeWrapperBase edge in spine1)
        {
            if (!addedEdges.Contains(edge))
            {
                mergedSpine.Add(edge);
                addedEdges.Add(edge);
            }
        }

        // Then add edges from the second spine that aren't already added
        foreach (EdgeWrapperBase edge in spine2)
        {
            if (!addedEdges.Contains(edge))
            {
                mergedSpine.Add(edge);
                addedEdges.Add(edge);
            }
        }

        GradingFeatureLinesLogger.Debug($"Merged spine lengths: {spine1.Count} + {spine2.Count} => {mergedSpine.Count}");

        return mergedSpine;
    }

    public SpineUtils()
    {
    }
}
