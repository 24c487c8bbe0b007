/*
 * Serializes a pre file check graph to JSON and exposes it to the wizard's WebView2 page as the
 * host object "preFileCheckGraph". The WebView comes from WizardWebViewResolver, and the tab it
 * matched is remembered as the last report tab. A null graph, a missing WebView or any exception,
 * which is logged, returns false.
 */
using System;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    internal static class PreFileCheckGraphInjector
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private const string HostName = "preFileCheckGraph";

        public static bool InjectGraph(GraphVisualizationData? graph)
        {
            if (graph == null)
            {
                return false;
            }

            try
            {
                // The resolver returns true only when CoreWebView2 is initialized, so the
                // dereference below relies on this check.
                if (!WizardWebViewResolver.TryResolveWizardWebView(out Microsoft.Web.WebView2.Wpf.WebView2? webView, out string? resolvedTabName))
                {
                    return false;
                }

                // The remembered tab is the resolver's last fallback when no other candidate tab
                // has a WebView.
                if (!string.IsNullOrEmpty(resolvedTabName))
                {
                    global::Commands.Production.GradingStateManager.LastWizardReportTabName = resolvedTabName;
                }

                string payloadJson = JsonConvert.SerializeObject(graph);
                webView.CoreWebView2.AddHostObjectToScript(
                    HostName,
                    new PreFileCheckGraphHost(payloadJson));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("PreFileCheckGraphInjector.InjectGraph", "Failed to inject pre file check graph", ex);
                return false;
            }
        }
    }
}
