/*
 * Graph step that accepts a GraphNetwork through its own setter and exposes
 * UpdatedBlockLotElements apart from its input elements.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IJoinGraphPathsSpinesHandler : INodeAdjacencyHandler
    {
        GraphWrapper GraphNetwork { get; set; }
        BlockLotElements UpdatedBlockLotElements { get; }
    }
}
