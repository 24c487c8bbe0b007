/*
 * Builds a drawable snapshot of a graph wrapper: numbered nodes with their edge counts, edges with
 * their ends resolved to those node ids, pairs of naked ends lying near each other, and overlap
 * highlights. ToVisualizationData numbers the nodes first, because the edge pass looks endpoint
 * ids up in that same dictionary, and only then finds close hangs from the finished node list.
 * CollectOverlapHighlightsFromEdges and AppendContextEdges add to a result that already exists.
 * They continue its id counters from the current list counts, so ids stay unique however many
 * times they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using Dtos;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Turns a <see cref="GraphWrapper"/> into the <see cref="GraphVisualizationData"/> the Graph
    /// tab draws: one node per adjacency-list key, one edge per distinct edge wrapper, and the
    /// pairs of naked nodes that lie within the graph tolerance of each other (close hangs).
    /// </summary>
    public static class GraphWrapperVisualizationExtensions
    {
        /// <summary>Naked ends farther apart than this many tolerances are not reported as close hangs.</summary>
        private const double CloseHangToleranceFactor = 10.0;

        /// <summary>
        /// When the graph or its adjacency list is null, only the header fields are filled and the
        /// node, edge and hang lists stay as the DTO creates them. With a null graph the tolerance
        /// falls back to the document's global equal-point tolerance.
        /// </summary>
        public static GraphVisualizationData ToVisualizationData(this GraphWrapper graph, string stage, string lineWorkType, IEnumerable<string> previousSteps)
        {
            // Null previous steps become an empty list and null entries are dropped, so consumers
            // can iterate PreviousSteps without checks.
            var data = new GraphVisualizationData
            {
                DocumentSessionId = DocumentManager.ActiveDocument?.Name,
                Stage = stage,
                LineWorkType = lineWorkType,
                Tolerance = graph?.GlobalTolerance ?? DocumentManager.GlobalEqualPointTolerance,
                PreviousSteps = previousSteps?.Where(s => s != null).ToList() ?? new List<string>()
            };
            if (graph?.AdjacencyList == null)
            {
                return data;
            }

            // Maps each kept node wrapper to its id so the edge pass can turn StartNode and
            // EndNode into FromId and ToId; lookups use NodeWrapper's own equality.
            var nodeIds = new Dictionary<NodeWrapper, string>();
            foreach (var pair in graph.AdjacencyList)
            {
                NodeWrapper node = pair.Key;
                // A node without a position gets no DTO and no id, so any edge touching it ends up
                // with a null FromId or ToId.
                if (node?.OriginalPosition == null) continue;
                // Ids count only kept nodes: if the second key has no position, the third key
                // becomes "n1".
                string id = "n" + nodeIds.Count;
                nodeIds[node] = id;
                // Counts distinct edges, so an edge listed twice under the same node counts once.
                // Exactly one edge makes the node naked and none makes it isolated; a node listing
                // [e1, e1] is naked.
                int adjacency = pair.Value?.Distinct().Count() ?? 0;
                data.Nodes.Add(new GraphNodeDto
                {
                    Id = id,
                    X = node.OriginalPosition.X,
                    Y = node.OriginalPosition.Y,
                    Z = node.OriginalPosition.Z,
                    Adjacency = adjacency,
                    IsNaked = adjacency == 1,
                    IsIsolated = adjacency == 0,
                    MergedCount = Math.Max(1, node.OriginalPositions?.Count ?? 1),
                    IsOverlapping = node.IsOverlapping
                });
            }

            // Each edge sits in the lists of both its end nodes, so the set lets it through only
            // at the first key whose list holds it, and edge ids stay consecutive.
            var seen = new HashSet<EdgeWrapperBase>();
            foreach (var pair in graph.AdjacencyList)
            {
                foreach (EdgeWrapperBase edge in pair.Value ?? new List<EdgeWrapperBase>())
                {
                    if (edge == null || !seen.Add(edge)) continue;
                    GraphEdgeDto dto = ToEdgeDto(edge, "e" + data.Edges.Count, edge.JsonLayerName);
                    dto.FromId = edge.StartNode != null && nodeIds.TryGetValue(edge.StartNode, out var from) ? from : null;
                    dto.ToId = edge.EndNode != null && nodeIds.TryGetValue(edge.EndNode, out var to) ? to : null;
                    // An edge no longer than the tolerance is flagged degenerate; with tolerance
                    // 0.01, a 0.008 edge is flagged and a 0.02 edge is not.
                    dto.IsDegenerate = dto.SegmentLength <= data.Tolerance;
                    data.Edges.Add(dto);
                }
            }

            // Must follow the node pass, because close hangs are found among the naked node DTOs
            // only.
            AddCloseHangs(data);
            // This node-based count can later be raised by CollectOverlapHighlightsFromEdges,
            // never lowered.
            data.OverlapCount = data.Nodes.Count(n => n.IsOverlapping);
            return data;
        }

        /// <summary>
        /// Adds one highlight per overlap segment the edges carry; the same pair of handles at the
        /// same start point is reported once, whichever of the two edges carries it.
        /// </summary>
        public static void CollectOverlapHighlightsFromEdges(IEnumerable<EdgeWrapperBase> edges, GraphVisualizationData data)
        {
            if (edges == null || data == null) return;
            var edgeList = edges.Where(e => e != null).ToList();
            // The first edge seen for a handle supplies its layer, and handles match regardless of
            // case.
            var layerByHandle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edge in edgeList)
            {
                if (!string.IsNullOrEmpty(edge.HandleId) && !layerByHandle.ContainsKey(edge.HandleId))
                    layerByHandle[edge.HandleId] = edge.JsonLayerName;
            }

            // Seeded with the keys of highlights already present, so calling this again with the
            // same edges adds nothing new.
            var keys = new HashSet<string>(data.OverlapHighlights.Select(HighlightKey));
            foreach (var edge in edgeList)
            {
                foreach (OverlapSegmentDto segment in edge.OverlappingSegments ?? new List<OverlapSegmentDto>())
                {
                    if (segment == null) continue;
                    // Null end points are dropped, so a highlight can carry zero, one or two
                    // points.
                    var points = new[] { segment.Start.Point, segment.End.Point }
                        .Where(p => p != null)
                        .Select(p => new GraphPointDto { X = p.X, Y = p.Y, Z = p.Z })
                        .ToList();
                    // A segment without its own current handle is attributed to the edge that
                    // carries it.
                    string current = segment.CurrentCurveHandleId ?? edge.HandleId;
                    string testing = segment.TestingCurveHandleId;
                    // Layer names are looked up among the edges passed in. An unknown current
                    // handle falls back to the carrying edge's layer, while an unknown testing
                    // handle gives a null layer.
                    var highlight = new GraphOverlapHighlightDto
                    {
                        Id = "oh" + data.OverlapHighlights.Count,
                        CurrentHandleId = current,
                        TestingHandleId = testing,
                        CurrentLayerName = current != null && layerByHandle.TryGetValue(current, out var cl) ? cl : edge.JsonLayerName,
                        TestingLayerName = testing != null && layerByHandle.TryGetValue(testing, out var tl) ? tl : null,
                        OverlapLength = segment.OverlapLength,
                        Points = points
                    };
                    // The id was taken from the list count before adding, so a rejected duplicate
                    // uses up no id.
                    if (keys.Add(HighlightKey(highlight)))
                    {
                        data.OverlapHighlights.Add(highlight);
                    }
                }
            }
            // Keeps whichever is larger: the overlapping-node count or the number of highlights.
            data.OverlapCount = Math.Max(data.OverlapCount, data.OverlapHighlights.Count);
        }

        /// <summary>Adds the edges of a context layer (drawn beneath the graph, not part of it).</summary>
        public static void AppendContextEdges(this GraphVisualizationData data, string layerJsonName, List<GeometryWrapperBase> geometries)
        {
            // Context edges get ids "c" plus the shared edge count, carry no FromId, ToId or
            // degenerate flag, and take the given layer name unless it is null.
            if (data == null || geometries == null) return;
            foreach (EdgeWrapperBase edge in geometries.OfType<EdgeWrapperBase>())
            {
                data.Edges.Add(ToEdgeDto(edge, "c" + data.Edges.Count, layerJsonName ?? edge.JsonLayerName));
            }
        }

        private static GraphEdgeDto ToEdgeDto(EdgeWrapperBase edge, string id, string layerName)
        {
            // Node positions are preferred over the edge's own points, so a drawn edge meets its
            // merged node; with neither available, coordinates fall back to 0.
            var start = edge.StartNode?.OriginalPosition ?? edge.StartPoint;
            var end = edge.EndNode?.OriginalPosition ?? edge.EndPoint;
            var dto = new GraphEdgeDto
            {
                Id = id,
                HandleId = edge.HandleId,
                EdgeType = edge.GetType().Name,
                LayerName = layerName,
                StartX = start?.X ?? 0,
                StartY = start?.Y ?? 0,
                StartZ = start?.Z ?? 0,
                EndX = end?.X ?? 0,
                EndY = end?.Y ?? 0,
                EndZ = end?.Z ?? 0,
                IsOverlapping = edge.OverlappingSegments?.Count > 0,
                SegmentLength = edge.Length > 0 ? edge.Length : PlanDistance(start, end)
            };
            // Only arc edges fill the radius, center, angle, direction and midpoint fields; other
            // edges leave them at their defaults.
            if (edge is ArcEdgeWrapper arc)
            {
                dto.Radius = arc.Radius;
                dto.CenterX = arc.Center.X;
                dto.CenterY = arc.Center.Y;
                dto.StartAngle = arc.StartAngle;
                dto.EndAngle = arc.EndAngle;
                dto.IsClockwise = arc.IsClockwise;
                dto.MidX = arc.ArcMidpoint.X;
                dto.MidY = arc.ArcMidpoint.Y;
            }
            return dto;
        }

        /// <summary>Pairs of naked nodes closer than ten tolerances; within_tolerance marks the ones the graph should have merged.</summary>
        private static void AddCloseHangs(GraphVisualizationData data)
        {
            // Each unordered pair is compared once, in plan only. With tolerance 0.01 the reach is
            // 0.1: ends 0.05 apart are reported with WithinTolerance false, and ends 0.008 apart
            // are reported with it true.
            var naked = data.Nodes.Where(n => n.IsNaked).ToList();
            double reach = data.Tolerance * CloseHangToleranceFactor;
            for (int i = 0; i < naked.Count; i++)
            {
                for (int j = i + 1; j < naked.Count; j++)
                {
                    double dx = naked[i].X - naked[j].X, dy = naked[i].Y - naked[j].Y;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance > reach) continue;
                    data.CloseHangs.Add(new CloseHangDto
                    {
                        NodeAId = naked[i].Id,
                        NodeBId = naked[j].Id,
                        Distance = distance,
                        WithinTolerance = distance <= data.Tolerance
                    });
                }
            }
        }

        private static string HighlightKey(GraphOverlapHighlightDto h)
        {
            // Sorting the two handles ordinally makes the key independent of which edge carried
            // the segment. For example, "2B" and "1A" both give "1A|2B".
            string a = h.CurrentHandleId ?? string.Empty, b = h.TestingHandleId ?? string.Empty;
            string pair = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
            var first = h.Points?.FirstOrDefault();
            // The first point, rounded to four decimals, separates distinct overlaps between the
            // same two handles. For example, x 10.00004 and x 10.00001 give the same key.
            return first == null ? pair : $"{pair}|{Math.Round(first.X, 4)}|{Math.Round(first.Y, 4)}";
        }

        /// <summary>
        /// Ignores Z; a missing point gives 0, which then serves as the segment length in
        /// ToEdgeDto.
        /// </summary>
        private static double PlanDistance(Point3dWrapper a, Point3dWrapper b)
        {
            if (a == null || b == null) return 0;
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
