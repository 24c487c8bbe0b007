/*
 * Base contract for extension steps: settable BlockLotElements plus CanRun, Execute and
 * ExecuteAction.
 */
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IExtensionHandler
    {
        void Execute();
        bool CanRun();
        BlockLotElements BlockLotElements { get; set; }
        void ExecuteAction();
    }
}
