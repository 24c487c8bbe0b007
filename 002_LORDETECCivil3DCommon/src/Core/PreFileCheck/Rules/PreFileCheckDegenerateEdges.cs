/*
 * Turns each graph edge flagged as degenerate into a warning defect placed at the edge's midpoint.
 * The message builder is given a count of the edges that share the edge's handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    public static class PreFileCheckDegenerateEdges
    {
        public const string RuleId = "degenerate-edge";

        public static List<PreFileCheckDefect> Detect(GraphVisualizationData graph)
        {
            var defects = new List<PreFileCheckDefect>();
            if (graph?.Edges == null) return defects;

            // Counts all non-null edges per handle, not only degenerate ones, and ignores letter
            // case. Edges without a handle are left out of the count.
            var edgeCounts = graph.Edges
                .Where(edge => edge != null && !string.IsNullOrEmpty(edge.HandleId))
                .GroupBy(edge => edge.HandleId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (var edge in graph.Edges.Where(edge => edge != null && edge.IsDegenerate))
            {
                int edgeCount = !string.IsNullOrEmpty(edge.HandleId) && edgeCounts.ContainsKey(edge.HandleId)
                    ? edgeCounts[edge.HandleId]
                    : 1;
                // A sub-index raises the count to at least sub + 1. For a handle seen twice with
                // SubIndex 4, the count is max(2, 5) = 5.
                if (edge.SubIndex is int sub)
                {
                    edgeCount = Math.Max(edgeCount, sub + 1);
                }
                // Without a stored midpoint, the coordinate is the average of the endpoints. For
                // example, StartX 10 and EndX 14 give 12.
                double x = edge.MidX ?? (edge.StartX + edge.EndX) / 2.0;
                double y = edge.MidY ?? (edge.StartY + edge.EndY) / 2.0;

                // Warnings are not counted as hard defects, and this rule id is not in the
                // dismissable set. The key uses the edge id, then the handle, so edges that lack
                // both share the key "degenerate-edge|".
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = edge.HandleId,
                    X = x,
                    Y = y,
                    Message = PreFileCheckDefectMessages.DegenerateEdge(
                        edge.LayerName,
                        edge.HandleId,
                        edge.SubIndex,
                        edgeCount,
                        edge.SegmentLength),
                    ErrorType = GradingErrorType.DegenerateGraphEdge,
                    LayerName = edge.LayerName,
                    Key = RuleId + "|" + (edge.Id ?? edge.HandleId ?? string.Empty),
                });
            }

            return defects;
        }
    }
}
