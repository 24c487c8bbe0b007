/*
 * Graph step exposing a map from each node to its edges, plus a geometry list; both are get-only.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IComputeNodeAdjacencyHandler : INodeAdjacencyHandler
    {
        Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyNodesDict { get; }
        List<GeometryWrapperBase> GeometryBaseList { get; }
    }
}
