/*
 * Graph step that takes a settable node-to-edges map, the shape IComputeNodeAdjacencyHandler
 * exposes, and exposes a second, filtered map.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IFilterNodesHandler : INodeAdjacencyHandler
    {
        Dictionary<NodeWrapper, List<EdgeWrapperBase>> AdjacencyNodesDict { get; set; }
        Dictionary<NodeWrapper, List<EdgeWrapperBase>> FilteredNodesDict { get; }
    }
}
