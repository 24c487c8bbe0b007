/*
 * Base contract for split steps: tagged by SplitProcessType, given BlockLotElements, with CanRun,
 * Execute and ExecuteAction entry points.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface ISplitHandler
    {
        void Execute();
        bool CanRun();
        SplitProcessType SplitProcessType { get; }
        BlockLotElements BlockLotElements { get; set; }
        void ExecuteAction();
    }
}
