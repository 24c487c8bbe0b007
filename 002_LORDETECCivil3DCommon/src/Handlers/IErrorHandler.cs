/*
 * Error-check step tagged by ProcessType and run through CanRun and Execute.
 */
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IErrorHandler
    {
        void Execute();
        bool CanRun();
        ProcessType ProcessType { get; }
    }
}
