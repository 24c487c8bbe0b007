/*
 * Declares handling of auth bridge events, given the source and configured app URLs, plus async
 * ribbon initialization.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IPluginAuthBridgeService
    {
        void HandleAuthBridgeEvent(EventData eventData, string sourceUrl, string configuredAppUrl);
        Task InitializeRibbonAsync(CancellationToken cancellationToken = default);
    }
}
