/*
 * Contract for a long-running split step that exposes its process type, a run check, an execute
 * call and its block-lot data.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Contracts
{
    public interface ISplitHandler : ILongProcessingObject
    {
        SplitProcessType SplitProcessType { get; }

        void Execute();

        bool CanRun();

        BlockLotElements BlockLotElements { get; set; }
    }
}
