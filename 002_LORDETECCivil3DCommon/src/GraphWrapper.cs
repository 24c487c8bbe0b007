/*
 * Builds a node-and-edge graph from drawing edges, merging endpoints that fall within the
 * document's endpoint-match tolerance in plan through a spatial index. BuildGraph resets node
 * state. AddEdge then resolves each endpoint to a shared node, records adjacency on both ends,
 * creates twin half-edges and relinks each node's half-edges in counterclockwise order.
 * Polyline-like edges are added one sub-edge at a time, skipping degenerate ones. Two later passes
 * handle sub-edges with naked ends: one redraws the parent polyline without them and rebuilds the
 * graph, the other only retires split pairs on the parent. Paths and spines are derived on each
 * read.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;

using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Nodes come from the edges passed in and are shared between edges whenever their plan positions
/// fall within GlobalTolerance. The same NodeWrapper instance is then both a key here and the
/// StartNode or EndNode of several edges.
/// </summary>
public class GraphWrapper : IDisposable
{
    private bool _disposed;
    private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// Maps each graph node to the edges touching it. An edge whose two ends are distinct nodes is
    /// listed under both, so iterating all values reaches such an edge twice.
    /// </summary>
    public Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyList { get; private set; }
    /// <summary>
    /// Filled with each newly created node, keyed by its position under a comparer built from
    /// globalTolerance. Node lookups in this class go through the plan index instead, and this map
    /// is emptied on rebuild and disposal.
    /// </summary>
    private Dictionary<Point3dWrapper, NodeWrapper> nodeDictionary;
    /// <summary>
    /// Plan (X,Y) index that GetOrCreateNode queries to find an existing node within tolerance. It
    /// is created with globalTolerance as its minimum cell size.
    /// </summary>
    private PlanNodeIndex<NodeWrapper> _planNodeIndex;

    /// <summary>
    /// Recomputed from the adjacency list on every read, and Spines reads Paths again itself, so
    /// each access repeats the full traversal.
    /// </summary>
    public List<PathWrapper> Paths => PathUtils.GetAllPaths(AdjacencyList);
    public List<List<EdgeWrapperBase>> Spines => new PathUtils().GetContinuousCentralLines(Paths);

    /// <summary>
    /// Taken once from DocumentManager.EndpointMatchTolerance at construction and governs node
    /// merging and the near-coincident case in angle sorting. The separate
    /// GlobalEqualPointTolerance decides degeneracy, merge logging, position sets and trim checks.
    /// </summary>
    private readonly double globalTolerance;
    public double GlobalTolerance => globalTolerance;
    /// <summary>
    /// Caps how many tolerance-merge events are written to the log; merges past this count are
    /// still counted in NodeToleranceMergeCount.
    /// </summary>
    private const int ToleranceMergeSampleLimit = 25;
    /// <summary>
    /// These counters are only ever incremented, so they accumulate across BuildGraph calls,
    /// including the rebuild inside ProcessNakedSubedgesAndTrim.
    /// </summary>
    private int _nodeCreateCount;
    private int _nodeReuseCount;
    private int _nodeToleranceMergeCount;
    private int _nodeToleranceMergeSamplesLogged;
    public int NodeCreateCount => _nodeCreateCount;
    public int NodeReuseCount => _nodeReuseCount;
    public int NodeToleranceMergeCount => _nodeToleranceMergeCount;

    #region Dispose and Cleanup Methods

    /// <summary>
    /// Releases all resources used by the GraphWrapper, including cached nodes, edges, and half edges
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Protected implementation of Dispose pattern
    /// </summary>
    /// <param name="disposing">True if called from Dispose, false if called from finalizer</param>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here, so the teardown below runs at most once per
        // instance.
        if (_disposed) return;

        // The finalizer passes false, so on that path nothing is released and only the flag is
        // set; the node and edge wrappers are torn down only through Dispose().
        if (disposing)
        {
            // Dispose managed resources
            try
            {
                // Dispose all nodes and their relationships
                if (AdjacencyList != null)
                {
                    // Disposes each node key and every edge in its list; an edge listed under both
                    // its end nodes is reached from each of them.
                    foreach (var kvp in AdjacencyList)
                    {
                        // Dispose the node key
                        kvp.Key?.Dispose();

                        if (kvp.Value != null)
                        {
                            foreach (var edge in kvp.Value)
                            {
                                edge?.Dispose();
                            }
                        }
                    }
                    AdjacencyList.Clear();
                }

                // Clear node dictionary
                if (nodeDictionary != null)
                {
                    // Disposes both the position keys and the nodes stored here when nodes were
                    // first created.
                    foreach (var kvp in nodeDictionary)
                    {
                        kvp.Key?.Dispose();
                        kvp.Value?.Dispose();
                    }
                    nodeDictionary.Clear();
                }

                // Clear spatial index
                _planNodeIndex?.Clear();
            }
            catch (Exception ex)
            {
                // An exception during teardown is logged and swallowed, so collections after the
                // failing step may stay uncleared; _disposed is still set below.
                _logger?.LogOperation("Dispose", "Error during disposal",
                    new Dictionary<string, object> { ["Error"] = ex.Message });
            }
        }

        // Set even when disposing is false or the teardown threw.
        _disposed = true;
    }

    /// <summary>
    /// Finalizer to ensure unmanaged resources are released
    /// </summary>
    ~GraphWrapper()
    {
        Dispose(false);
    }

    #endregion

    public GraphWrapper()
    {
        // The tolerance is copied into a readonly field, so every later merge and sort in this
        // instance uses the value read here.
        globalTolerance = DocumentManager.EndpointMatchTolerance;

        AdjacencyList = new Dictionary<NodeWrapper, List<EdgeWrapperBase>>();
        // The comparer receives globalTolerance and a true flag, whereas the OriginalPositions
        // sets elsewhere use GlobalEqualPointTolerance with false.
        nodeDictionary = new Dictionary<Point3dWrapper, NodeWrapper>(new CustomPoint3dComparer(globalTolerance, true));
        _planNodeIndex = PlanNodeIndex<NodeWrapper>.CreateWithMinimumCellSize(globalTolerance);
    }

    /// <summary>
    /// Inserts one edge, replacing its end nodes with canonical graph nodes. A polyline-like edge
    /// (IPolySubEdgeContainer) is not added itself: each of its sub-edges is wired between
    /// consecutive resolved vertices and added instead, while a simple edge is added whole.
    /// </summary>
    public void AddEdge(EdgeWrapperBase edge)
    {
        if (edge is IPolySubEdgeContainer polySubEdgeContainer)
        {
            _logger.LogOperation("AddPolyEdge", "Processing polyline edge",
                new Dictionary<string, object> { ["EdgeId"] = edge.ObjectId.Handle.Value, ["NodeCount"] = edge.Nodes.Count });

            // Every vertex is resolved through GetOrCreateNode before any wiring, so vertices
            // within tolerance of each other or of earlier edges collapse to one node. The
            // Distinct count in the log shows how many distinct nodes resulted.
            var processedNodes = edge.Nodes
                .Select(n => GetOrCreateNode(n))
                .ToList();

            _logger.LogOperation("ProcessedNodes", "Processed nodes for polyline",
                new Dictionary<string, object> { ["ProcessedCount"] = processedNodes.Count, ["UniqueNodes"] = processedNodes.Distinct().Count() });

            // Pairs consecutive vertices with sub-edges by index: for vertices A,B,C,D the pairs
            // (A,B), (B,C) and (C,D) go to sub-edges 0, 1 and 2.
            for (int i = 0; i < processedNodes.Count - 1; i++)
            {
                var currentNode = processedNodes[i];
                var nextNode = processedNodes[i + 1];

                // Stops when there are more vertex pairs than sub-edges; any remaining vertices
                // stay registered as nodes but receive no edge.
                if (i >= polySubEdgeContainer.SubEdgeWrappers.Count)
                    break;

                var subEdge = polySubEdgeContainer.SubEdgeWrappers[i];

                _logger.LogOperation($"ConnectNodes_{i}", "Connecting consecutive nodes",
                    new Dictionary<string, object>
                    {
                        ["CurrentNode"] = currentNode.OriginalPosition.ToString(),
                        ["NextNode"] = nextNode.OriginalPosition.ToString(),
                        ["SubEdgeId"] = subEdge.ObjectId.Handle.Value
                    });

                // Endpoints are assigned before the degeneracy check, so even a skipped sub-edge
                // refers to the resolved nodes.
                subEdge.StartNode = currentNode;
                subEdge.EndNode = nextNode;

                bool sameNode = currentNode == nextNode;
                double length = subEdge.StartPoint.GetAutocadPoint3d().DistanceTo(subEdge.EndPoint.GetAutocadPoint3d());

                // A sub-edge is degenerate when both vertices resolved to one node or its
                // endpoints are within GlobalEqualPointTolerance. Example: vertices A,B,B',C with
                // B' inside tolerance of B give the pair (B,B) at i=1. That pair gets no adjacency
                // or half-edges, while (A,B) and (B,C) are wired.
                if (sameNode || length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    _logger.LogOperation($"SkipDegenerate_{i}", "Skipping degenerate subedge",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = subEdge.ObjectId.Handle.Value,
                            ["Length"] = length,
                            ["SameNode"] = sameNode
                        });
                    continue;
                }

                // The order matters: adjacency is recorded first, then half-edges are created and
                // both nodes' rings relinked, then each node records the other's position if it
                // sits within tolerance.
                AddAdjacency(currentNode, nextNode, subEdge);

                _logger.LogOperation($"InitHalfEdges_{i}", "Initializing half-edges");
                InitializeHalfEdges(subEdge, currentNode, nextNode);

                _logger.LogOperation($"UpdatePositions_{i}", "Updating node positions");
                // Called in both directions because each node keeps its own OriginalPositions set.
                UpdateOriginalPositions(currentNode, nextNode);
                UpdateOriginalPositions(nextNode, currentNode);
            }
        }
        else
        {
            _logger.LogOperation("AddSimpleEdge", "Processing simple edge",
                new Dictionary<string, object>
                {
                    ["EdgeId"] = edge.ObjectId.Handle.Value,
                    ["StartPoint"] = edge.StartNode.OriginalPosition.ToString(),
                    ["EndPoint"] = edge.EndNode.OriginalPosition.ToString()
                });

            // Unlike the polyline branch, a simple edge is never skipped as degenerate. If both
            // ends resolve to one node, the edge is listed once under that node and both of its
            // half-edges originate there.
            var startNode = GetOrCreateNode(edge.StartNode);
            var endNode = GetOrCreateNode(edge.EndNode);

            _logger.LogOperation("NodesProcessed", "Nodes processed for edge",
                new Dictionary<string, object>
                {
                    ["StartNodeMerged"] = startNode != edge.StartNode,
                    ["EndNodeMerged"] = endNode != edge.EndNode
                });

            // The edge's node references are replaced by the canonical nodes, so later traversal
            // through the edge lands on shared nodes.
            edge.StartNode = startNode;
            edge.EndNode = endNode;
            AddAdjacency(startNode, endNode, edge);

            _logger.LogOperation("InitHalfEdges", "Initializing half-edges for simple edge");
            InitializeHalfEdges(edge, startNode, endNode);

            _logger.LogOperation("UpdatePositions", "Updating node positions for simple edge");
            UpdateOriginalPositions(startNode, endNode);
            UpdateOriginalPositions(endNode, startNode);
        }
    }

    /// <summary>
    /// Registers the edge under both nodes in AdjacencyList and mirrors it into each node's
    /// AdjacentEdges. The Contains checks keep both lists free of duplicates when the same edge
    /// arrives again or both ends are one node.
    /// </summary>
    private void AddAdjacency(NodeWrapper fromNode, NodeWrapper toNode, EdgeWrapperBase edge)
    {
        // Initialize collections if needed
        if (!AdjacencyList.ContainsKey(fromNode))
        {
            // A node without an adjacency entry also gets a new empty AdjacentEdges list, so the
            // two stay in step. Nodes returned by GetOrCreateNode already have an entry, so this
            // branch leaves them alone.
            AdjacencyList[fromNode] = new List<EdgeWrapperBase>();
            fromNode.AdjacentEdges = new List<EdgeWrapperBase>();
        }

        if (!AdjacencyList.ContainsKey(toNode))
        {
            AdjacencyList[toNode] = new List<EdgeWrapperBase>();
            toNode.AdjacentEdges = new List<EdgeWrapperBase>();
        }

        // Add edge to both nodes if not already present
        if (!AdjacencyList[fromNode].Contains(edge))
        {
            AdjacencyList[fromNode].Add(edge);
            fromNode.AdjacentEdges.Add(edge);
        }

        if (!AdjacencyList[toNode].Contains(edge))
        {
            AdjacencyList[toNode].Add(edge);
            toNode.AdjacentEdges.Add(edge);
        }
    }

    /// <summary>
    /// Gives an edge two twin half-edges, HalfEdge1 originating at startNode and HalfEdge2 at
    /// endNode. It appends each half-edge to its origin node's list and re-sorts both nodes' rings.
    /// New half-edges are created only when the edge has neither.
    /// </summary>
    private void InitializeHalfEdges(EdgeWrapperBase edge, NodeWrapper startNode, NodeWrapper endNode)
    {
        // Create half edges if they don't exist
        if (edge.HalfEdge1 == null && edge.HalfEdge2 == null)
        {
            edge.HalfEdge1 = new HalfEdgeWrapper(startNode, edge);
            edge.HalfEdge2 = new HalfEdgeWrapper(endNode, edge);

            edge.HalfEdge1.Twin = edge.HalfEdge2;
            edge.HalfEdge2.Twin = edge.HalfEdge1;
        }

        // Ensure nodes have half edge collections
        startNode.HalfEdges ??= [];
        // A node reset by ResetNodeReferences already has an empty list here; the null-coalescing
        // assignment covers nodes that were never reset.
        endNode.HalfEdges ??= [];

        // Add half edges to respective nodes
        startNode.HalfEdges.Add(edge.HalfEdge1);
        endNode.HalfEdges.Add(edge.HalfEdge2);

        // Compute next/previous relationships for each node's half edges
        ComputeNextPreviousHalfEdges(startNode);
        // Both ends are relinked because the new half-edge changes the angular order around each
        // of them.
        ComputeNextPreviousHalfEdges(endNode);
    }

    /// <summary>
    /// Links the half-edges leaving a node into a ring in counterclockwise order: each one's Next
    /// is the following half-edge by angle and its Previous the preceding one, wrapping around.
    /// With one half-edge or none there is nothing to link, and existing links are left as they
    /// are.
    /// </summary>
    private void ComputeNextPreviousHalfEdges(NodeWrapper node)
    {
        _logger.LogOperation("ComputeHalfEdges", "Computing next/previous half-edges",
            new Dictionary<string, object>
            {
                ["NodePosition"] = node.OriginalPosition.ToString(),
                ["HalfEdgeCount"] = node.HalfEdges.Count
            });

        if (node.HalfEdges.Count <= 1)
            return;

        var sortedHalfEdges = SortHalfEdgesCounterClockwise(node);

        _logger.LogOperation("SortedHalfEdges", "Half-edges sorted",
            new Dictionary<string, object>
            {
                ["SortedCount"] = sortedHalfEdges.Count,
                ["ValidLinks"] = sortedHalfEdges.Count(he => he.Next != null && he.Previous != null)
            });

        // Establish next/previous relationships
        for (int i = 0; i < sortedHalfEdges.Count; i++)
        {
            var currentHalfEdge = sortedHalfEdges[i];
            // Modular indexing closes the ring. Example with sorted half-edges [e, n, w] at angles
            // 0, π/2 and π: e.Next=n and e.Previous=w, while w.Next=e and w.Previous=n.
            var nextHalfEdge = sortedHalfEdges[(i + 1) % sortedHalfEdges.Count];
            var previousHalfEdge = sortedHalfEdges[(i - 1 + sortedHalfEdges.Count) % sortedHalfEdges.Count];

            // Ensure we're not setting circular references to itself
            if (currentHalfEdge != nextHalfEdge && currentHalfEdge != previousHalfEdge)
            {
                // With exactly two half-edges, Next and Previous are the same neighbour, for
                // example a.Next = a.Previous = b.
                currentHalfEdge.Next = nextHalfEdge;
                currentHalfEdge.Previous = previousHalfEdge;
            }
        }

        // Validate relationships to ensure no one-way navigation
        foreach (var halfEdge in sortedHalfEdges)
        {
            // A link is kept only if it is mutual. Any half-edge whose Next does not point back,
            // or whose Previous does not point forward, has both links cleared, so ring traversal
            // never follows a one-way link.
            bool nextIsValid = halfEdge.Next != null && halfEdge.Next.Previous == halfEdge;
            bool previousIsValid = halfEdge.Previous != null && halfEdge.Previous.Next == halfEdge;

            if (!nextIsValid || !previousIsValid)
            {
                halfEdge.Next = null;
                halfEdge.Previous = null;
            }
        }
    }

    /// <summary>
    /// Orders a node's half-edges by the plan bearing from the node to each far end, which is the
    /// twin's origin. The bearing is measured counterclockwise from +X in [0, 2π), and 3D distance
    /// breaks ties.
    /// </summary>
    private List<HalfEdgeWrapper> SortHalfEdgesCounterClockwise(NodeWrapper node)
    {
        Vector3d referenceVector = new Vector3d(1, 0, 0);

        // Sort half edges based on the angle they make with the reference vector (counter-clockwise)
        var nodePosition = node.OriginalPosition;
        // OrderBy compares the tuples element by element and is stable, so equal keys keep their
        // order in HalfEdges.
        var sortedEdges = node.HalfEdges.OrderBy(halfEdge =>
        {
            // Half-edges with no twin or no twin origin get (MaxValue, MaxValue) and therefore
            // sort after every real bearing.
            if (halfEdge.Twin?.Origin?.OriginalPosition == null)
                return (double.MaxValue, double.MaxValue);

            // A far end within globalTolerance on all three axes keys on the raw Atan2 of the
            // offsets (range −π to π) with distance 0, so such keys can be negative and sort
            // first. For other far ends a negative bearing is shifted up: an offset of (0,−1)
            // gives −π/2, stored as 3π/2.
            var edgedPoint = halfEdge.Twin.Origin.OriginalPosition;

            // Handle the case where the edge points are too close or identical
            if (Math.Abs(edgedPoint.X - nodePosition.X) <= globalTolerance &&
                Math.Abs(edgedPoint.Y - nodePosition.Y) <= globalTolerance &&
                Math.Abs(edgedPoint.Z - nodePosition.Z) <= globalTolerance)
            {
                // Edge case: Sort by relative position, not just angle
                return (Math.Atan2(edgedPoint.Y - nodePosition.Y, edgedPoint.X - nodePosition.X), 0.0);
            }

            // Create vector manually from Point3dWrapper properties
            var edgeVector = new Vector3d(
                edgedPoint.X - nodePosition.X,
                edgedPoint.Y - nodePosition.Y,
                edgedPoint.Z - nodePosition.Z
            ).GetNormal();

            // Calculate angle to reference vector
            double angle = Math.Atan2(edgeVector.Y, edgeVector.X);

            // Ensure angle is positive (0 to 2π)
            if (angle < 0)
                angle += 2 * Math.PI;

            // Add distance as secondary sorting key
            double distance = Math.Sqrt(
                Math.Pow(edgedPoint.X - nodePosition.X, 2) +
                Math.Pow(edgedPoint.Y - nodePosition.Y, 2) +
                Math.Pow(edgedPoint.Z - nodePosition.Z, 2)
            );

            // The angle lies in [0, 2π) and distance is used only as a tie-breaker, so a
            // nearer neighbour at the same bearing sorts first.
            return (angle, distance); // Distance only breaks ties in angle
        }).ToList();

        return sortedEdges;
    } 

    /// <summary>
    /// Clears graph state left on nodes by an earlier build, so a fresh build starts from empty
    /// lists. Adjacency and half-edge lists are replaced, and positions are reset to the node's own
    /// position. Each edge's half-edges are dropped. The overlap and missed flags are read before
    /// the reset and written back afterwards, so they come out as they went in.
    /// </summary>
    private void ResetNodeReferences(List<EdgeWrapperBase> edges)
    {
        _logger.LogOperation("ResetNodeReferences", "Resetting node adjacency lists and half edge references",
            new Dictionary<string, object> { ["EdgeCount"] = edges.Count });

        foreach (var edge in edges)
        {
            // Reset start node - preserve spatial/overlap flags
            if (edge.StartNode != null)
            {
                bool isOverlapping = edge.StartNode.IsOverlapping;
                bool isMissed = edge.StartNode.IsMissed;

                edge.StartNode.AdjacentEdges = [];
                edge.StartNode.HalfEdges = [];
                // Positions are collected with GlobalEqualPointTolerance and a false flag,
                // matching the sets GetOrCreateNode creates for new nodes.
                edge.StartNode.OriginalPositions = new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false)) { edge.StartNode.OriginalPosition };

                edge.StartNode.IsOverlapping = isOverlapping;
                edge.StartNode.IsMissed = isMissed;
            }

            // Reset end node - preserve spatial/overlap flags
            if (edge.EndNode != null)
            {
                bool isOverlapping = edge.EndNode.IsOverlapping;
                bool isMissed = edge.EndNode.IsMissed;

                edge.EndNode.AdjacentEdges = [];
                edge.EndNode.HalfEdges = [];
                edge.EndNode.OriginalPositions = new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false)) { edge.EndNode.OriginalPosition };

                edge.EndNode.IsOverlapping = isOverlapping;
                edge.EndNode.IsMissed = isMissed;
            }

            // Reset half edge references
            edge.HalfEdge1 = null;
            // Nulling both lets InitializeHalfEdges create fresh twins when AddEdge runs on this
            // edge again.
            edge.HalfEdge2 = null;

            // Reset any additional nodes for polyline edges - preserve spatial/overlap flags
            if (edge is IPolySubEdgeContainer)
            {
                // Polyline-like edges also carry their intermediate vertices in Nodes, which are
                // reset the same way as the end nodes.
                foreach (var node in edge.Nodes)
                {
                    bool isOverlapping = node.IsOverlapping;
                    bool isMissed = node.IsMissed;

                    node.AdjacentEdges = [];
                    node.HalfEdges = [];
                    node.OriginalPositions = new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false)) { node.OriginalPosition };

                    node.IsOverlapping = isOverlapping;
                    node.IsMissed = isMissed;
                }
            }
        }

        _logger.LogOperation("ResetNodeReferences", "Node references reset completed");
    }

    /// <summary>
    /// Runs ResetNodeReferences over all edges, then AddEdge in list order while reporting
    /// progress. cancel is a plain value fixed for the call: when true and the list is non-empty,
    /// the loop stops before the first edge and onProcessingEnded runs. Otherwise every edge is
    /// added and onProcessingEnded is not called here.
    /// </summary>
    public void BuildGraph(
        List<EdgeWrapperBase> edges,
        Action onProcessingEnded,
        Action<string> onProcessingProgressed,
        bool cancel)
    {
        _logger.LogOperation("BuildGraph", "Starting graph construction", new Dictionary<string, object> { ["EdgeCount"] = edges.Count });

        // First reset all node references for all edges
        ResetNodeReferences(edges);

        for (int i = 0; i < edges.Count; i++)
        {
            if (cancel)
            {
                onProcessingEnded();
                return;
            }

            var edge = edges[i];

            // Progress is reported for the first edge, every 50th edge and the last one. Example
            // with 120 edges: i = 0, 50, 100 and 119 report "1 out of 120. 119 remaining...", then
            // 51, then 101, then "120 out of 120. 0 remaining...".
            if (i == 0 || i == edges.Count - 1 || i % 50 == 0)
                onProcessingProgressed($"{i + 1} out of {edges.Count}. {edges.Count - (i + 1)} remaining...");

            // Node resolution depends on insertion order: the first edge to reach a location fixes
            // the node there, and later endpoints within tolerance merge into it.
            AddEdge(edge);
        }

        // NodeCount is the number of adjacency keys, which includes nodes created for vertices
        // that ended up with an empty edge list.
        _logger.LogOperation("BuildGraph.Complete", "Graph construction completed",
            new Dictionary<string, object>
            {
                ["EdgeCount"] = edges.Count,
                ["GraphTolerance"] = globalTolerance,
                ["NodeCount"] = AdjacencyList.Count,
                ["CreatedNodeCount"] = _nodeCreateCount,
                ["ReusedNodeCount"] = _nodeReuseCount,
                ["ToleranceMergeCount"] = _nodeToleranceMergeCount
            });
    }

    /// <summary>
    /// Returns the canonical node for an incoming node. That is either a node the plan index finds
    /// within tolerance of its X and Y, so elevation plays no part in the match, or the incoming
    /// node itself, registered as new.
    /// </summary>
    private NodeWrapper GetOrCreateNode(NodeWrapper node)
    {
        var existingNode = _planNodeIndex.TryFindWithinTolerance(node.OriginalPosition.X, node.OriginalPosition.Y);

        if (existingNode != null)
        {
            // Reuse is counted whether the positions are identical or merely inside tolerance;
            // TrackNodeToleranceReuse counts the latter separately.
            _nodeReuseCount++;
            TrackNodeToleranceReuse(existingNode, node);

            if (node.OriginalPosition != null)
            {
                // The incoming position is recorded on the surviving node when it lies within
                // tolerance on X and Y; the set's comparer decides whether it counts as already
                // present.
                if (Math.Abs(node.OriginalPosition.X - existingNode.OriginalPosition.X) <= globalTolerance &&
                    Math.Abs(node.OriginalPosition.Y - existingNode.OriginalPosition.Y) <= globalTolerance)
                {
                    existingNode.OriginalPositions ??= new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false)) { existingNode.OriginalPosition };
                    existingNode.OriginalPositions.Add(node.OriginalPosition);
                }
            }

            // Transfer adjacent edges
            if (node.AdjacentEdges != null && node.AdjacentEdges.Any())
            {
                // Edges already attached to the discarded incoming node are copied over without
                // duplicates, so they stay reachable from the canonical node.
                existingNode.AdjacentEdges ??= [];
                foreach (var edge in node.AdjacentEdges)
                {
                    if (!existingNode.AdjacentEdges.Contains(edge))
                        existingNode.AdjacentEdges.Add(edge);
                }
            }

            return existingNode;
        }

        // Create new node
        _nodeCreateCount++;
        // A new node is entered in the position map, the plan index and AdjacencyList. Its
        // adjacency list and position set are replaced, discarding anything it carried in.
        nodeDictionary[node.OriginalPosition] = node;
        _planNodeIndex.Add(node.OriginalPosition.X, node.OriginalPosition.Y, node);
        AdjacencyList[node] = [];
        node.AdjacentEdges = [];
        node.OriginalPositions = new HashSet<Point3dWrapper>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false)) { node.OriginalPosition };
        return node;
    }

    /// <summary>
    /// Counts reuses where the positions really differ: the largest axis difference, Z included,
    /// must exceed GlobalEqualPointTolerance. Example: with that tolerance at 0.001 and an incoming
    /// offset of (0.004, 0, 0.2), maxDelta is 0.2. The merge is counted even though the plan lookup
    /// matched.
    /// </summary>
    private void TrackNodeToleranceReuse(NodeWrapper existingNode, NodeWrapper incomingNode)
    {
        if (existingNode?.OriginalPosition == null || incomingNode?.OriginalPosition == null)
            return;

        double deltaX = Math.Abs(existingNode.OriginalPosition.X - incomingNode.OriginalPosition.X);
        double deltaY = Math.Abs(existingNode.OriginalPosition.Y - incomingNode.OriginalPosition.Y);
        double deltaZ = Math.Abs(existingNode.OriginalPosition.Z - incomingNode.OriginalPosition.Z);
        double maxDelta = Math.Max(deltaX, Math.Max(deltaY, deltaZ));

        if (maxDelta <= DocumentManager.GlobalEqualPointTolerance)
            return;

        _nodeToleranceMergeCount++;

        // Only the first ToleranceMergeSampleLimit counted merges per instance are logged; the
        // counter keeps rising after that.
        if (_nodeToleranceMergeSamplesLogged >= ToleranceMergeSampleLimit)
            return;

        _nodeToleranceMergeSamplesLogged++;
        _logger.LogOperation(
            "GraphWrapper.NodeToleranceReuse",
            "Reusing graph node for a distinct endpoint inside graph tolerance",
            new Dictionary<string, object>
            {
                ["GraphTolerance"] = globalTolerance,
                ["DocumentTolerance"] = DocumentManager.GlobalEqualPointTolerance,
                ["DeltaX"] = deltaX,
                ["DeltaY"] = deltaY,
                ["DeltaZ"] = deltaZ,
                ["MaxDelta"] = maxDelta,
                ["ExistingPosition"] = $"X={existingNode.OriginalPosition.X}, Y={existingNode.OriginalPosition.Y}, Z={existingNode.OriginalPosition.Z}",
                ["IncomingPosition"] = $"X={incomingNode.OriginalPosition.X}, Y={incomingNode.OriginalPosition.Y}, Z={incomingNode.OriginalPosition.Z}",
                ["SampleNumber"] = _nodeToleranceMergeSamplesLogged,
                ["SampleLimit"] = ToleranceMergeSampleLimit
            });
    }

    /// <summary>
    /// Adds connectedNode's position to node.OriginalPositions only when the two nodes lie within
    /// tolerance in plan and no recorded position is within tolerance of it on all three axes. In
    /// practice this records the far end of a very short edge whose ends resolved to different
    /// nodes. For longer edges, or when both ends are one node, nothing is added.
    /// </summary>
    private void UpdateOriginalPositions(NodeWrapper node, NodeWrapper connectedNode)
    {
        if (Math.Abs(connectedNode.OriginalPosition.X - node.OriginalPosition.X) <= globalTolerance &&
            Math.Abs(connectedNode.OriginalPosition.Y - node.OriginalPosition.Y) <= globalTolerance &&
            !node.OriginalPositions.Any(pos => Math.Abs(pos.X - connectedNode.OriginalPosition.X) <= globalTolerance &&
                                              Math.Abs(pos.Y - connectedNode.OriginalPosition.Y) <= globalTolerance &&
                                              Math.Abs(pos.Z - connectedNode.OriginalPosition.Z) <= globalTolerance))
        {
            node.OriginalPositions.Add(connectedNode.OriginalPosition);
        }
    }

    /// <summary>
    /// Looks for sub-edges with a naked end whose parent has a split at its start or end. It
    /// removes those sub-edges that are themselves zero length by redrawing the parent polyline,
    /// then rebuilds the whole graph from the edges that remain.
    /// </summary>
    public void ProcessNakedSubedgesAndTrim()
    {
        _logger.LogOperation("ProcessNakedSubedges", "Starting to process subedges with naked nodes");

        // Step 1: Collect all (subedge, parent) pairs that have naked nodes
        var subedgesWithParents = new List<(EdgeWrapperBase subEdge, EdgeWrapperBase parent)>();

        // An edge is reached once per end node, and all of its parent's sub-edges are examined
        // each time, so the Contains check is what keeps each (sub-edge, parent) pair listed once.
        foreach (var kvp in AdjacencyList)
        {
            foreach (var edge in kvp.Value)
            {
                // Only edges whose Parent is a sub-edge container lead anywhere, and every
                // sub-edge of that parent becomes a candidate, not only the edge found here.
                if (edge.Parent is not IPolySubEdgeContainer parentWithSubEdges) continue;
                var parent = edge.Parent;
                foreach (var subEdge in parentWithSubEdges.SubEdgeWrappers)
                {
                    if (subEdge.StartNode.IsNaked || subEdge.EndNode.IsNaked)
                    {
                        if (!subedgesWithParents.Contains((subEdge, parent)))
                            subedgesWithParents.Add((subEdge, parent));
                    }
                }
            }
        }

        // Step 2: Process each collected subedge
        foreach (var (subEdge, parent) in subedgesWithParents)
        {
            // A failure on one sub-edge is logged and the loop moves on to the next pair.
            try
            {
                if (parent.SplitInfo?.ParameterPointPairs == null ||
                    !parent.SplitInfo.ParameterPointPairs.Values.Any())
                    continue;

                // The checks below only ask whether a split lies at the start or the end of the
                // parent, using distances taken in ascending order.
                var orderedPairs = parent.SplitInfo.GetParameterPointPairsOrderedByDistance();

                // With one split, removal is attempted when it sits at distance 0 or at the
                // parent's length, within GlobalEqualPointTolerance. Example: a parent of length
                // 10, a split at 9.9995 and a tolerance of 0.001 give a difference of 0.0005, so
                // removal is attempted.
                if (orderedPairs.Count == 1)
                {
                    double distance = orderedPairs[0].Distance;

                    // These checks only decide whether removal is tried; RemoveSubedgeAndRedraw
                    // still refuses a sub-edge that is not naked or is longer than the tolerance.
                    if (distance <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // Single split at start
                        RemoveSubedgeAndRedraw(subEdge, parent);
                        continue;
                    }

                    double distanceDifference = Math.Abs(distance - parent.GetLength());
                    if (distanceDifference <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // Single split at end
                        RemoveSubedgeAndRedraw(subEdge, parent);
                    }
                } else if (orderedPairs.Count >= 2)
                {
                    // With two or more splits, removal is attempted when the first split is at the
                    // start or the last two share effectively the same distance. Example:
                    // distances [2, 10, 10.0004] with a tolerance of 0.001 differ by 0.0004 at the
                    // end, so removal is attempted.
                    double distance = orderedPairs[0].Distance;
                    if (distance <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // First split at start, second at end
                        RemoveSubedgeAndRedraw(subEdge, parent);
                        continue;
                    }
                    double distanceDifference = Math.Abs(orderedPairs[^2].Distance - orderedPairs[^1].Distance);
                    if (distanceDifference <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // First split at start, second at end
                        RemoveSubedgeAndRedraw(subEdge, parent);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ProcessNakedSubedges", "Error processing subedge", ex,
                    new Dictionary<string, object> { ["EdgeId"] = subEdge.ObjectId.Handle.Value, ["ParentId"] = parent.ObjectId.Handle.Value });
            }
        }

        // After the trims, the edges still in the graph are collected once each; a sub-edge that
        // its redrawn parent no longer holds is replaced by that parent's current sub-edges. All
        // indices are cleared, and the graph is rebuilt without cancellation so the nodes reflect
        // the redrawn polylines.
        List<EdgeWrapperBase> toRebuild = [.. AdjacencyList.Values.SelectMany(edges => edges)
            .SelectMany(e => e.Parent is IPolySubEdgeContainer container && !container.SubEdgeWrappers.Contains(e) ? container.SubEdgeWrappers.Cast<EdgeWrapperBase>() : new[] { e })
            .Distinct()];

        AdjacencyList.Clear();
        nodeDictionary.Clear();
        _planNodeIndex.Clear();

        // BuildGraph resets node references again, and the created, reused and merge counters keep
        // accumulating on top of the earlier build.
        BuildGraph(toRebuild, () =>
            _logger.LogOperation("ProcessNakedSubedges", "Graph rebuild completed"), (msg) =>
            _logger.LogOperation("ProcessNakedSubedges", msg), false);
    }

    /// <summary>
    /// Drops a zero-length naked sub-edge from its parent and rebuilds the parent's vertex list
    /// from the remaining sub-edges. Inside a transaction on the active document, it then replaces
    /// the parent's curve and sub-edges with a newly exploded polyline.
    /// </summary>
    private void RemoveSubedgeAndRedraw(EdgeWrapperBase edge, EdgeWrapperBase parent)
    {
        // The direct cast throws for a parent that is not a sub-edge container; the one caller
        // here only passes parents that passed that type check.
        var parentWithSubEdges = (IPolySubEdgeContainer)parent;

        // SAFETY: Only remove if edge actually has naked nodes and will be invisible
        if (edge.StartNode == null || edge.EndNode == null ||
            (!edge.StartNode.IsNaked && !edge.EndNode.IsNaked) ||
            edge.StartPoint.GetAutocadPoint3d().DistanceTo(edge.EndPoint.GetAutocadPoint3d()) > DocumentManager.GlobalEqualPointTolerance)
        {
            // The same "no naked nodes" message is written when the sub-edge is skipped for its
            // length rather than for nakedness.
            _logger.LogOperation("RemoveSubedgeAndRedraw", "Skipping edge removal - no naked nodes found",
                new Dictionary<string, object> 
                { 
                    ["EdgeId"] = edge.ObjectId.Handle.Value, 
                    ["ParentId"] = parent.ObjectId.Handle.Value,
                    ["StartNodeNaked"] = edge.StartNode?.IsNaked ?? false,
                    ["EndNodeNaked"] = edge.EndNode?.IsNaked ?? false
                });
            return;
        }

        _logger.LogOperation("RemoveSubedgeAndRedraw", "Removing subedge and redrawing polyline",
            new Dictionary<string, object> { ["EdgeId"] = edge.ObjectId.Handle.Value, ["ParentId"] = parent.ObjectId.Handle.Value });

        // Break connections FIRST before removing from collections
        if (edge.StartNode != null && AdjacencyList.ContainsKey(edge.StartNode))
        {
            // Removing the edge from both AdjacencyList and the node's AdjacentEdges keeps the two
            // views matching until the rebuild.
            AdjacencyList[edge.StartNode].Remove(edge);
            edge.StartNode.AdjacentEdges?.Remove(edge);
        }
        if (edge.EndNode != null && AdjacencyList.ContainsKey(edge.EndNode))
        {
            AdjacencyList[edge.EndNode].Remove(edge);
            edge.EndNode.AdjacentEdges?.Remove(edge);
        }

        // Remove the subedge from collection
        parentWithSubEdges.SubEdgeWrappers.Remove(edge);

        // Rebuild points list using remaining valid nodes
        var newPoints = parentWithSubEdges.SubEdgeWrappers.SelectMany(e => new[] { e.StartNode.OriginalPosition }).ToList();
        // The vertices are the start of each remaining sub-edge plus the end of the last. Example:
        // sub-edges A→B, B→B' and B'→C with B→B' removed give [A, B', C], where B' lies within
        // tolerance of B. With no sub-edges left, the list is empty.
        if (parentWithSubEdges.SubEdgeWrappers.Any())
            newPoints.Add(parentWithSubEdges.SubEdgeWrappers.Last().EndNode.OriginalPosition);

        // Redraw the parent edge with new polyline
        using var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "RemoveSubedgeAndRedraw");
        // The parent's entity is opened for write through the transaction just started and passed
        // to CreatePolylineFromPoints together with the new points.
        var curve = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction.GetObject(parent.ObjectId, OpenMode.ForWrite) as Curve;
        using (var newPolyline = PolyEdgeWrapperUtils.CreatePolylineFromPoints(newPoints, curve))
        {
            // The parent now refers to the new polyline and its sub-edges are replaced by those
            // exploded from it. Sub-edge objects collected earlier for this parent are therefore
            // no longer in its list, which the rebuild step accounts for.
            parent.Curve = newPolyline;

            // Re-explode the edge
            var updatedSubEdges = Exploder.ExplodePolyline(newPolyline, newPolyline, parent, "RemoveSubedgeAndRedraw");

            // Update parent's engine Edge
            parentWithSubEdges.SubEdgeWrappers.Clear();
            parentWithSubEdges.AddSubSegments(updatedSubEdges);
        }
        // Complete is reached only after the sub-edges are replaced; if anything above throws, the
        // using disposes the transaction without Complete being called.
        tx.Complete();
    }
    
    /// <summary>
    /// Collects candidates the same way as the trim pass but changes no geometry. For qualifying
    /// sub-edges it retires one split pair on the parent through UpdateSplittingPairs, and no graph
    /// rebuild follows.
    /// </summary>
    internal void ProcessNakedSubEdgesAndClean()
    {
        _logger.LogOperation("ProcessNakedSubEdgesAndClean", "Starting to process subedges with naked nodes for cleaning");
        var subedgesWithParents = new List<(EdgeWrapperBase subEdge, EdgeWrapperBase parent)>();
        
        foreach (var kvp in AdjacencyList)
        {
            foreach (var edge in kvp.Value)
            {
                if (edge.Parent is not IPolySubEdgeContainer parentWithSubEdges) continue;
                var parent = edge.Parent;

                if (parent == null) continue;
                
                foreach (var subEdge in parentWithSubEdges.SubEdgeWrappers)
                {
                    if (subEdge.StartNode.IsNaked || subEdge.EndNode.IsNaked)
                    {
                        if (!subedgesWithParents.Contains((subEdge, parent)))
                            subedgesWithParents.Add((subEdge, parent));
                    }
                }
            }
        }

        // Step 2: Process each collected subedge
        foreach (var (subEdge, parent) in subedgesWithParents)
        {
            try
            {
                if (parent.SplitInfo?.ParameterPointPairs == null ||
                    !parent.SplitInfo.ParameterPointPairs.Values.Any())
                    continue;

                var orderedPairs = parent.SplitInfo.GetParameterPointPairsOrderedByDistance();

                // With three pairs, only the middle one is considered: it is retired when it sits
                // at distance 0 or at the same distance as the last pair. Example: distances [0,
                // 0.0003, 8] with a tolerance of 0.001 retire the pair at 0.0003.
                if (orderedPairs.Count == 3)
                {
                    var pointDistancePair = orderedPairs[1];
                    double distance = pointDistancePair.Distance;

                    if (distance <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // Single split at start
                        UpdateSplittingPairs(subEdge, parent, pointDistancePair);
                        continue;
                    }

                    double distanceDifference = Math.Abs(distance - orderedPairs[^1].Distance);
                    if (distanceDifference <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // Single split at end
                        UpdateSplittingPairs(subEdge, parent, pointDistancePair);
                    }
                } else if (orderedPairs.Count >= 4)
                {
                    // With four or more pairs, the second pair is retired if it is at the start;
                    // otherwise the second-to-last pair is retired if it coincides with the last.
                    // Example: distances [0, 3, 9.9996, 10] retire the pair at 9.9996.
                    var pointDistancePair = orderedPairs[1];
                    double distance = pointDistancePair.Distance;
                    if (distance <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // First split at start, second at end
                        UpdateSplittingPairs(subEdge, parent, pointDistancePair);
                        continue;
                    }

                    var lastPointDistancePair = orderedPairs[^2];
                    double distanceDifference = Math.Abs(lastPointDistancePair.Distance - orderedPairs[^1].Distance);
                    if (distanceDifference <= DocumentManager.GlobalEqualPointTolerance)
                    {
                        // First split at start, second at end
                        UpdateSplittingPairs(subEdge, parent, lastPointDistancePair);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ProcessNakedSubEdgesAndClean", "Error processing subedge", ex,
                    new Dictionary<string, object> { ["EdgeId"] = subEdge.ObjectId.Handle.Value, ["ParentId"] = parent.ObjectId.Handle.Value });
            }
        }
    }

    /// <summary>
    /// Retires one split pair on the parent when the sub-edge passes the same naked, zero-length
    /// guard as RemoveSubedgeAndRedraw. It then marks the parent's split info Valid if at least two
    /// pairs remain, and Invalid otherwise. Example: three pairs with one moved leave two, so the
    /// split info is marked Valid.
    /// </summary>
    private void UpdateSplittingPairs(EdgeWrapperBase edge, EdgeWrapperBase parent, PointDistancePair splitPairToUpdate)
    {
        // SAFETY: Only update if edge actually has naked nodes (was actually invalid)
        if (edge.StartNode == null || edge.EndNode == null ||
            (!edge.StartNode.IsNaked && !edge.EndNode.IsNaked) ||
            edge.StartPoint.GetAutocadPoint3d().DistanceTo(edge.EndPoint.GetAutocadPoint3d()) > DocumentManager.GlobalEqualPointTolerance)
        {
            // The same "no naked nodes" message is written when the sub-edge is skipped for its
            // length rather than for nakedness.
            _logger.LogOperation("UpdateSplittingPairs", "Skipping edge update - no naked nodes found",
                new Dictionary<string, object> 
                { 
                    ["EdgeId"] = edge.ObjectId.Handle.Value, 
                    ["ParentId"] = parent.ObjectId.Handle.Value,
                    ["StartNodeNaked"] = edge.StartNode?.IsNaked ?? false,
                    ["EndNodeNaked"] = edge.EndNode?.IsNaked ?? false
                });
            return;
        }

        _logger.LogOperation("UpdateSplittingPairs", "Updating parameter point pairs for edge with naked nodes",
            new Dictionary<string, object> 
            { 
                ["EdgeId"] = edge.ObjectId.Handle.Value, 
                ["ParentId"] = parent.ObjectId.Handle.Value,
                ["SplitPairDistance"] = splitPairToUpdate.Distance,
                ["SplitPairPoint"] = $"{splitPairToUpdate.Node.OriginalPosition.X},{splitPairToUpdate.Node.OriginalPosition.Y},{splitPairToUpdate.Node.OriginalPosition.Z}"
            });

        // Move the invalid parameter point pair to the removed collection and remove its corresponding node
        if (parent.SplitInfo.MoveParameterPointPairToRemoved(splitPairToUpdate.Distance, parent))
        {
            // The pair is located by its Distance; when the move reports false, nothing is logged
            // here, but the validity check below still runs on the unchanged pairs.
            _logger.LogOperation("UpdateSplittingPairs", "Moved parameter point pair to removed collection and removed corresponding node",
                new Dictionary<string, object> 
                { 
                    ["EdgeId"] = edge.ObjectId.Handle.Value, 
                    ["ParentId"] = parent.ObjectId.Handle.Value,
                    ["MovedDistance"] = splitPairToUpdate.Distance,
                    ["RemainingParameterPairsCount"] = parent.SplitInfo.ParameterPointPairs.Count,
                    ["RemovedParameterPairsCount"] = parent.SplitInfo.RemovedParameterPointPairs.Count,
                    ["NodesCount"] = parent.Nodes.Count
                });
        }

        // Check if SplitInfo is still valid (has minimum required split pairs)
        if (parent.SplitInfo.ParameterPointPairs.Values.Any() && parent.SplitInfo.ParameterPointPairs.Count >= 2)
        {
            parent.SplitInfo.ToggleIsValid(ActionResultType.Valid);
        }
        else
        {
            // Mark as invalid if no split pairs remain
            parent.SplitInfo.ToggleIsValid(ActionResultType.Invalid);
        }
        // The final log records the validity flag and both pair counts after the update, so
        // repeated retirements on the same parent can be followed in the log.
        _logger.LogOperation("UpdateSplittingPairs", "Completed updating parameter point pairs",
            new Dictionary<string, object> 
            { 
                ["EdgeId"] = edge.ObjectId.Handle.Value, 
                ["ParentId"] = parent.ObjectId.Handle.Value,
                ["SplitInfoValid"] = parent.SplitInfo.IsValid,
                ["FinalParameterPairsCount"] = parent.SplitInfo.ParameterPointPairs.Count,
                ["RemovedParameterPairsCount"] = parent.SplitInfo.RemovedParameterPointPairs.Count
            });
    }
}
