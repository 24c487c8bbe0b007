/*
 * Checks that road centre-line curves form one connected network. Detect gives each adjacency-list
 * node a string id, collects each centre-line edge once as a pair of ids, and records which edges
 * touch each id. It then asks PreFileCheckSpineMath.Components for the connected groups. No
 * centre-line edges gives one warning; more than one group gives a hard defect for every group
 * after the first, placed by ResolveAnchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    public sealed class RoadSpineRule : IPreFileCheckRule
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        public string RuleId => "road-spine-connectivity";
        public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

        public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            var adjacency = context?.Graph?.AdjacencyList;
            if (adjacency == null) return defects;

            var nodeIds = new Dictionary<NodeWrapper, string>();
            var nodesById = new Dictionary<string, NodeWrapper>(StringComparer.Ordinal);
            foreach (NodeWrapper sourceNode in adjacency.Keys)
            {
                // Ids follow key enumeration order as "n0", "n1" and so on; null keys get no id,
                // so edges touching them are dropped later.
                if (sourceNode == null || nodeIds.ContainsKey(sourceNode)) continue;
                string identifier = "n" + nodeIds.Count;
                nodeIds[sourceNode] = identifier;
                nodesById[identifier] = sourceNode;
            }
            var edges = new List<KeyValuePair<string, string>>();
            var edgeOwners = new Dictionary<string, List<EdgeWrapperBase>>(StringComparer.Ordinal);
            var representedEdges = new HashSet<EdgeWrapperBase>();
            int centreLineEdgeCount = 0;
            foreach (var pair in adjacency)
            {
                foreach (EdgeWrapperBase edge in pair.Value ?? new List<EdgeWrapperBase>())
                {
                    string start, end;
                    if (edge == null || !IsCentreLine(edge) || edge.StartNode == null || edge.EndNode == null) continue;
                    // The adjacency list holds an edge once for each endpoint it touches; count each edge once.
                    if (!representedEdges.Add(edge)) continue;
                    // Both endpoints must be adjacency-list keys; an edge with an unknown end is
                    // left out and, having already been marked on the line before, is not retried.
                    if (!nodeIds.TryGetValue(edge.StartNode, out start) || !nodeIds.TryGetValue(edge.EndNode, out end)) continue;
                    centreLineEdgeCount++;
                    edges.Add(new KeyValuePair<string, string>(start, end));
                    // Each endpoint id maps to the centre-line edges touching it, which later lets
                    // ResolveAnchor pick a handle for a component.
                    AddOwner(edgeOwners, start, edge);
                    AddOwner(edgeOwners, end, edge);
                }
            }
            // With no centre-line edge there is no network to test, so one warning at the origin
            // reports the missing layer and the connectivity check stops.
            if (centreLineEdgeCount == 0)
            {
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = null,
                    X = 0.0,
                    Y = 0.0,
                    Message = PreFileCheckDefectMessages.MissingRoadCenterLine(),
                    ErrorType = GradingErrorType.MissingBoundaryLayer,
                    LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME
                });
                return defects;
            }

            IReadOnlyList<PreFileCheckSpineMath.Component> components = PreFileCheckSpineMath.Components(edges);
            _logger.LogWarning(
                $"PreFileCheck.Diag | RoadSpineRule centreLineEdges={centreLineEdgeCount} " +
                $"graphNodes={nodeIds.Count} components={components.Count} " +
                $"componentEdgeCounts=[{string.Join(",", components.Select(c => c.EdgeCount))}]");
            // One component, or none, means the spine is connected.
            if (components.Count <= 1) return defects;
            // Every component after the first in the returned order is reported; e.g. three
            // components give two defects, each citing the total of three and its own edge count.
            foreach (PreFileCheckSpineMath.Component component in components.Skip(1))
            {
                (EdgeWrapperBase edge, Point3dWrapper position) = ResolveAnchor(component, edgeOwners, nodesById);
                // Without an anchor the defect falls back to no handle and position (0, 0).
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edge?.HandleId,
                    X = position?.X ?? 0.0,
                    Y = position?.Y ?? 0.0,
                    Message = PreFileCheckDefectMessages.DisconnectedSpine(components.Count, component.EdgeCount),
                    ErrorType = GradingErrorType.DisconnectedRoadSpine,
                    LayerName = LayerManager.ROAD_CENTER_LINE_JSON_NAME
                });
            }
            return defects;
        }

        private static bool IsCentreLine(EdgeWrapperBase edge)
        {
            // The layer test ignores case.
            return string.Equals(
                edge.JsonLayerName,
                LayerManager.ROAD_CENTER_LINE_JSON_NAME,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void AddOwner(
            Dictionary<string, List<EdgeWrapperBase>> edgeOwners,
            string nodeId,
            EdgeWrapperBase edge)
        {
            List<EdgeWrapperBase> owners;
            if (!edgeOwners.TryGetValue(nodeId, out owners))
            {
                owners = new List<EdgeWrapperBase>();
                edgeOwners[nodeId] = owners;
            }
            owners.Add(edge);
        }

        private static (EdgeWrapperBase Edge, Point3dWrapper Position) ResolveAnchor(
            PreFileCheckSpineMath.Component component,
            Dictionary<string, List<EdgeWrapperBase>> edgeOwners,
            Dictionary<string, NodeWrapper> nodesById)
        {
            // Takes the first node in component order that owns a centre-line edge, returning that
            // edge and the node's position, which may still be null.
            foreach (string nodeId in component.NodeIds ?? new List<string>())
            {
                List<EdgeWrapperBase> owners;
                if (edgeOwners.TryGetValue(nodeId, out owners) && owners.Count > 0)
                {
                    nodesById.TryGetValue(nodeId, out NodeWrapper node);
                    return (owners[0], node?.OriginalPosition);
                }
            }
            // Otherwise the first node with a known position supplies the location, without a
            // handle.
            foreach (string nodeId in component.NodeIds ?? new List<string>())
                if (nodesById.TryGetValue(nodeId, out NodeWrapper node) && node?.OriginalPosition != null)
                    return (null, node.OriginalPosition);
            return (null, null);
        }
    }
}
