/*
 * Base contract for feature-line steps: a process type tag, settable BlockLotElements, and CanRun,
 * Execute and ExecuteAction entry points.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IFeatureLineHandler
    {
        void Execute();
        bool CanRun();
        FeatureLineProcessType FeatureLineProcessType { get; }
        BlockLotElements BlockLotElements { get; set; }
        void ExecuteAction();
    }
}
