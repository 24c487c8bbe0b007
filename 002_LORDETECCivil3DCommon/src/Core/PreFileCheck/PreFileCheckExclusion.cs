/*
 * Drops cut-layer edges that fall inside exclusion zones from a wrapper graph. It collects the
 * distinct edges in the adjacency lists, detaches each excluded one from both end nodes, then
 * removes nodes whose edge list is empty or null. It returns the number of edges removed, and
 * returns 0 when the graph, its adjacency list or the zones are missing, or the zones are empty.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    internal static class PreFileCheckExclusion
    {
        /// <summary>
        /// Removes cut lines whose midpoint lies inside an exclusion zone from the graph, then drops nodes
        /// left without edges.
        /// </summary>
        public static int RemoveExcludedGraphEdges(GraphWrapper? graph, LimitOfExclusionZones? zones)
        {
            var adjacency = graph?.AdjacencyList;
            if (adjacency is null || zones is null || zones.IsEmpty)
                return 0;

            // Distinct makes an edge listed under more than one node count, and be removed, only
            // once.
            var excluded = adjacency.Values
                .SelectMany(edges => edges)
                .Where(edge => edge is not null)
                .Distinct()
                .Where(edge => LimitOfExclusionZones.IsCutLayer(edge.JsonLayerName) && IsMidpointInside(edge, zones))
                .ToList();

            foreach (var edge in excluded)
            {
                // Both end nodes lose the edge, in the graph's adjacency map and in the node's own
                // AdjacentEdges list; a null end is skipped.
                foreach (var node in new[] { edge.StartNode, edge.EndNode })
                {
                    if (node is null)
                        continue;

                    if (adjacency.TryGetValue(node, out var edges))
                        edges.Remove(edge);

                    node.AdjacentEdges?.Remove(edge);
                }
            }

            // The orphan keys are copied to a list first because the dictionary cannot be changed
            // while it is being enumerated.
            foreach (var orphan in adjacency
                         .Where(entry => entry.Value is null || entry.Value.Count == 0)
                         .Select(entry => entry.Key)
                         .ToList())
            {
                adjacency.Remove(orphan);
            }

            return excluded.Count;
        }

        /// <summary>
        /// Whether an edge's midpoint lies inside a zone; an arc uses its own midpoint when it is known.
        /// </summary>
        private static bool IsMidpointInside(EdgeWrapperBase edge, LimitOfExclusionZones zones)
        {
            // An arc midpoint equal to the origin is treated as not known, and the chord midpoint
            // is used instead.
            if (edge is ArcEdgeWrapper arc && arc.ArcMidpoint != Point3d.Origin)
                return zones.Contains(arc.ArcMidpoint.X, arc.ArcMidpoint.Y);

            // Node original positions take precedence over the edge's own points; if either end is
            // still missing, the edge is kept.
            var start = edge.StartNode?.OriginalPosition ?? edge.StartPoint;
            var end = edge.EndNode?.OriginalPosition ?? edge.EndPoint;
            if (start is null || end is null)
                return false;

            // The test uses the plan midpoint only; Z is ignored.
            return zones.Contains((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        }
    }
}
