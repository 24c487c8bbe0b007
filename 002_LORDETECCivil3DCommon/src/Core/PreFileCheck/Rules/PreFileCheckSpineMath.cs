/*
 * Splits an undirected graph, given as pairs of string node ids, into connected components without
 * using AutoCAD types. Components builds adjacency lists and a per-node count of edges keyed on
 * each pair's first id. It then runs a breadth-first search from every node not yet visited and
 * sums those counts to get each component's edge total. Results are ordered by edge total, largest
 * first. ComponentEdgeCounts and CountComponents are projections of that result.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    /// <summary>Pure graph math (no AutoCAD types).</summary>
    public static class PreFileCheckSpineMath
    {
        /// <summary>Edge counts for each connected graph component (largest first).</summary>
        public static IReadOnlyList<int> ComponentEdgeCounts(IEnumerable<KeyValuePair<string, string>> edges)
        {
            return Components(edges).Select(component => component.EdgeCount).ToList();
        }

        /// <summary>Connected components ordered largest-first.</summary>
        public static IReadOnlyList<Component> Components(IEnumerable<KeyValuePair<string, string>> edges)
        {
            var adjacency = new Dictionary<string, List<string>>();
            var degree = new Dictionary<string, int>();
            int edgeTotal = 0;

            foreach (var edge in edges ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                var a = edge.Key;
                var b = edge.Value;
                // Pairs with a null id are skipped and not counted.
                if (a is null || b is null)
                    continue;

                edgeTotal++;
                AddNode(adjacency, a);
                AddNode(adjacency, b);

                // A self-loop still adds its node and counts as an edge, but links no neighbours.
                if (a != b)
                {
                    adjacency[a].Add(b);
                    adjacency[b].Add(a);
                }

                // Only the first id is credited, so summing over a component counts each edge
                // once: edges a-b and b-c give a 1 and b 1, for a total of 2. Repeated pairs count
                // each time.
                degree.TryGetValue(a, out int count);
                degree[a] = count + 1;
            }

            // No usable edges gives an empty list.
            if (edgeTotal == 0)
                return new List<Component>();

            var visited = new HashSet<string>();
            var result = new List<Component>();

            foreach (var start in adjacency.Keys)
            {
                // Add both checks and marks the node, so each node starts at most one search.
                if (!visited.Add(start))
                    continue;

                int edgeSum = 0;
                var nodeIds = new List<string>();
                var queue = new Queue<string>();
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    nodeIds.Add(current);
                    degree.TryGetValue(current, out int nodeEdgeCount);
                    edgeSum += nodeEdgeCount;

                    foreach (var next in adjacency[current])
                    {
                        if (visited.Add(next))
                            queue.Enqueue(next);
                    }
                }

                if (edgeSum > 0)
                    result.Add(new Component { NodeIds = nodeIds, EdgeCount = edgeSum });
            }

            // OrderByDescending is stable, so components with equal totals keep the order in which
            // they were found.
            return result.OrderByDescending(component => component.EdgeCount).ToList();
        }

        public static int CountComponents(IEnumerable<KeyValuePair<string, string>> edges)
        {
            return ComponentEdgeCounts(edges).Count;
        }

        private static void AddNode(Dictionary<string, List<string>> adjacency, string id)
        {
            if (!adjacency.ContainsKey(id))
                adjacency[id] = new List<string>();
        }

        public sealed class Component
        {
            public IReadOnlyList<string> NodeIds { get; set; } = null!;
            public int EdgeCount { get; set; }
        }
    }
}
