/*
 * Serializes a pre file check result to JSON and registers it with the wizard's WebView2 page
 * under the host object name "preFileCheckReport". The WebView is found by WizardWebViewResolver,
 * whose matched tab is then saved as the last wizard report tab. It returns false for a null
 * result, when no WebView is found, or after logging any exception.
 */
using System;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    internal static class PreFileCheckReportInjector
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private const string HostName = "preFileCheckReport";

        public static bool InjectReport(PreFileCheckResult? result)
        {
            if (result == null)
            {
                return false;
            }

            try
            {
                // A true result guarantees CoreWebView2 is non-null, which the
                // AddHostObjectToScript call below depends on.
                if (!WizardWebViewResolver.TryResolveWizardWebView(out Microsoft.Web.WebView2.Wpf.WebView2? webView, out string? resolvedTabName))
                {
                    return false;
                }

                // A null or empty tab name leaves the previously remembered tab in place.
                if (!string.IsNullOrEmpty(resolvedTabName))
                {
                    global::Commands.Production.GradingStateManager.LastWizardReportTabName = resolvedTabName;
                }

                string payloadJson = JsonConvert.SerializeObject(result);
                webView.CoreWebView2.AddHostObjectToScript(
                    HostName,
                    new PreFileCheckReportHost(payloadJson));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckReportInjector.InjectReport", "Failed to inject pre file check report", ex);
                return false;
            }
        }
    }
}
