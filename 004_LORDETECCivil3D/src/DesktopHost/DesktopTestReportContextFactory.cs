/*
 * Combines the plugin version with the last run's captured test context, read from the optional
 * store path, into the desktop report payload.
 */
using LORDETEC.Civil3D.Common.Configuration;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal static class DesktopTestReportContextFactory
    {
        internal static JObject BuildPayload(string pluginVersion, string storePath = null)
        {
            var captured = TestReportContextStore.ReadLastRunPayload(storePath);
            return ReportContextFactory.BuildDesktopPayload(pluginVersion, captured);
        }
    }
}
