/*
 * Base contract for graph steps: tagged by GraphActionType, given BlockLotElements, exposing
 * GraphNetwork, with CanRun, Execute and ExecuteAction entry points.
 */
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface INodeAdjacencyHandler
    {
        void Execute();
        bool CanRun();
        GraphActionType GraphActionType { get; }
        BlockLotElements BlockLotElements { get; set; }
        void ExecuteAction();
        GraphWrapper GraphNetwork { get; }
    }
}
