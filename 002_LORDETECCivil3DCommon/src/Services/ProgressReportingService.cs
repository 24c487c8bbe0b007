/*
 * Forwards progress updates to the WebSocket server held by WebSocketServerManager, silently
 * dropping them when no server exists, so callers report progress through the
 * IProgressReportingService interface.
 */
using System.Collections.Generic;

using Core;

using LORDETEC.Civil3D.Common.Contracts;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Wraps static WebSocket event bus calls so command handlers can depend on IProgressReportingService instead.
    /// </summary>
    public class ProgressReportingService : IProgressReportingService
    {
        public void SendProgress(string message, int percentage)
        {
            WebSocketServerManager.Server?.SendProgress(message, percentage);
        }
        public void SendProgress(string taskName, int percentage, Dictionary<string, object> extraData = null)
        {
            if (WebSocketServerManager.Server == null) return;
            // A null extraData selects the two-argument overload, so the server never receives a
            // null dictionary.
            if (extraData != null)
                WebSocketServerManager.Server.SendProgress(taskName, percentage, extraData);
            else
                WebSocketServerManager.Server.SendProgress(taskName, percentage);
        }
    }
}
