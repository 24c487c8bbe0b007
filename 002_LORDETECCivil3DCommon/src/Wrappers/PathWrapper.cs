namespace LORDETEC.Civil3D.Common.Wrappers;

public class PathWrapper
{
    private List<EdgeWrapperBase>? _path;
    public List<EdgeWrapperBase>? Path { get => _path; set => _path = value; }

    public PathWrapper(List<EdgeWrapperBase>? path)
    {
        _path = path;
    }

    public PathWrapper() { }

    /// <summary>
    /// Collects every edge reachable from currentNode by depth-first search and stores them in
    /// Path. The result lists edges in visit order, not as one continuous chain. Edges already in
    /// visitedEdges are skipped and the set is updated in place, so repeated calls split the graph
    /// into separate components.
    /// </summary>
    public void TraversePath(
    Dictionary<NodeWrapper, List<EdgeWrapperBase>?> adjacencyList,
    NodeWrapper currentNode,
    HashSet<EdgeWrapperBase> visitedEdges)
    {
        List<EdgeWrapperBase> curves = [];
        Stack<(NodeWrapper, EdgeWrapperBase)> stack = new();

        // Push all unvisited edges from the start node
        foreach (var edge in adjacencyList[currentNode]!)
        {
            if (!visitedEdges.Contains(edge))
            {
                stack.Push((currentNode, edge));
            }
        }

        while (stack.Count > 0)
        {
            var (prevNode, edge) = stack.Pop();

            // An edge can be pushed more than once from different nodes, so it is checked again
            // after popping.
            if (visitedEdges.Contains(edge))
                continue;

            // Visit this edge
            visitedEdges.Add(edge);
            curves.Add(edge);

            // Get the next node from the edge and push all unvisited edges from it
            NodeWrapper nextNode = edge.GetOppositeNode(prevNode);

            // Every node reached must be a key in adjacencyList with a non-null list, or this
            // throws.
            foreach (var nextEdge in adjacencyList[nextNode]!)
            {
                if (!visitedEdges.Contains(nextEdge))
                {
                    stack.Push((nextNode, nextEdge));
                }
            }
        }

        // Assign the found path to the Path property
        _path = curves;
    }
}
