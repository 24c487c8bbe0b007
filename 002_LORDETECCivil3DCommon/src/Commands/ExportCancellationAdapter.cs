/*
 * Forwards export cancellation checks to CadExportCancellationService, so code that depends on
 * IExportCancellationSignal can stop an export at a named stage.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Delegates to the existing <see cref="CadExportCancellationService"/>.
    /// </summary>
    internal sealed class ExportCancellationAdapter : IExportCancellationSignal
    {
        public void ThrowIfRequested(string stage)
        {
            // No try/catch here, so anything the service throws reaches the caller unchanged.
            CadExportCancellationService.ThrowIfRequested(stage);
        }
    }
}
