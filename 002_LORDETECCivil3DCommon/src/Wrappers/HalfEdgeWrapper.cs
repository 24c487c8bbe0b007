/*
 * A half-edge record links a graph node to one edge, with twin, next and previous pointers that
 * are left for callers to set. It finds which unvisited edge at a node continues the current edge
 * most nearly in a straight line. Candidates are limited to the given path, and candidates within
 * 15 degrees of a right angle are skipped. It also resolves which of an edge's two half-edges
 * starts at a given node.
 */
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Utils;

namespace LORDETEC.Civil3D.Common.Wrappers;

public class HalfEdgeWrapper : IDisposable
{
    public NodeWrapper? Origin { get; set; }
    public HalfEdgeWrapper? Twin { get; set; }
    public HalfEdgeWrapper? Next { get; set; }
    public HalfEdgeWrapper? Previous { get; set; }
    public EdgeWrapperBase? Edge { get; set; }

    /// <summary>
    /// Only Origin and Edge are set; Twin, Next and Previous stay null until linked elsewhere.
    /// </summary>
    public HalfEdgeWrapper(
        NodeWrapper? origin,
        EdgeWrapperBase? edge)
    {
        Origin = origin;
        Edge = edge;
    }

    public EdgeWrapperBase? FindMostContinuousNextEdge(
        NodeWrapper currentNode,
        List<EdgeWrapperBase> path,
        HashSet<EdgeWrapperBase> visited)
    {
        if (this == null || currentNode.HalfEdges == null)
        {
            GradingFeatureLinesLogger.Debug("Halfedge or node halfedges is null");
            return null;
        }

        // Edge must be set; the direction of this half-edge's edge is measured relative to
        // currentNode and compared with each candidate's direction.
        var currentVector = VectorUtils.GetEdgeVector(Edge!, currentNode);
        if (!currentVector.HasValue)
        {
            GradingFeatureLinesLogger.Debug("Current vector is null");
            return null;
        }

        EdgeWrapperBase? nextEdge = null;
        double bestDeviation = double.MaxValue;

        GradingFeatureLinesLogger.Debug($"Checking edges from node with {currentNode.HalfEdges.Count} halfedges");

        foreach (var edge in currentNode.HalfEdges)
        {
            var next = edge.Edge;

            // Candidates are limited to edges already in path and not yet visited; the current
            // edge itself is excluded.
            if (next == Edge || visited.Contains(next!) || !path.Contains(next!))
            {
                GradingFeatureLinesLogger.Debug($"Skipping edge {next!.ObjectId} - already visited or not in path");
                continue;
            }

            var nextVector = VectorUtils.GetEdgeVector(next, currentNode);
            if (nextVector.HasValue)
            {
                double angle = VectorUtils.GetAngleBetweenVectors(currentVector.Value, nextVector.Value);
                // Example: angles 170 and 130 give deviations 10 and 50, so 170 wins; ties keep
                // the first half-edge in the node's list because the comparison is strict.
                double deviation = Math.Abs(180 - angle); // Deviation from straight line (180 degrees)

                GradingFeatureLinesLogger.Debug($"Edge {next.ObjectId} angle: {angle:F2}, deviation: {deviation:F2}");

                // Angles from 75 to 105 degrees are dropped before deviation is compared.
                if (Math.Abs(90 - angle) <= 15)
                {
                    GradingFeatureLinesLogger.Debug($"Skipping - too close to 90°");
                    continue;
                }

                if (deviation < bestDeviation)
                {
                    GradingFeatureLinesLogger.Debug($"New best edge found");
                    bestDeviation = deviation;
                    nextEdge = next;
                }
            }
        }

        const double maxDeviation = 60.0;
        // Example: if the only candidate has angle 110, its deviation is 70, which exceeds 60, so
        // null is returned. With no candidates bestDeviation stays at MaxValue and null results
        // too.
        if (bestDeviation <= maxDeviation)
        {
            GradingFeatureLinesLogger.Debug($"Accepting edge with deviation {bestDeviation:F2}");
            return nextEdge;
        }

        GradingFeatureLinesLogger.Debug($"No suitable edge found - best deviation was {bestDeviation:F2}");
        return null;
    }

    public static HalfEdgeWrapper? GetHalfEdgeAtNode(EdgeWrapperBase? edge, NodeWrapper? node)
    {
        if (edge == null || node == null)
        {
            return null;
        }

        // HalfEdge1 is checked first; null is returned when neither half-edge starts at node.
        if (edge.HalfEdge1?.Origin == node)
        {
            return edge.HalfEdge1;
        }
        else if (edge.HalfEdge2?.Origin == node)
        {
            return edge.HalfEdge2;
        }

        GradingFeatureLinesLogger.Debug($"No half-edge found for edge {edge.ObjectId} at node {node.OriginalPosition}");
        return null;
    }


    public void Dispose()
    {
        // Only suppresses finalization; linked half-edges and nodes are not released or cleared.
        GC.SuppressFinalize(this);
    }
}
