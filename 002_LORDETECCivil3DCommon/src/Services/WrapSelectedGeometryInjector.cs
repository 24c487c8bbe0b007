using Commands.Production;

using Core;

using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;

using Microsoft.Web.WebView2.Wpf;

using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Owns hand-off of the wrap-selected-geometry payload into the grading
    /// wizard's Surfaces-tab SVG surface (GEO.WrapSelectedGeometry). The
    /// host object and completion socket task names are the sole contract
    /// with Site Visit Surface.js and SurfacesViewModel.HandleProgressUpdate
    /// (the legacy wrapped_geometry_ready path and GradingTemplate.html are
    /// retired).
    /// </summary>
    internal static class WrapSelectedGeometryInjector
    {
        /// <summary>
        /// Host name and task name are matched by string in the page script and SurfacesViewModel;
        /// changing either breaks the handoff.
        /// </summary>
        internal const string HostName = "siteVisWrapped";
        internal const string CompletedTask = "WrapSelectedGeometryCompleted";

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Host-objects the serialized wrap payload under
        /// <see cref="HostName"/> into the wizard webview (active wizard
        /// tab), then signals completion only after the object is live —
        /// the SVG tab's import reads it synchronously.
        /// </summary>
        internal static bool Push(string payloadJson, string payloadVersion)
        {
            try
            {
                // Completion is still broadcast without a version so listeners waiting on the
                // socket stop waiting even when no webview was found.
                if (!TryResolveWizardWebView(out var webView, out var resolvedTabName))
                {
                    NotifyCompleted();
                    return false;
                }

                // Remember wherever the wrap payload was last pushed so later
                // resolution passes can pin the live wizard tab.
                if (!string.IsNullOrEmpty(resolvedTabName))
                {
                    // Stored so TryResolveWizardWebView can use it as the last fallback when no
                    // other tab resolves.
                    global::Commands.Production.GradingStateManager.LastWizardReportTabName = resolvedTabName;
                }

                // The host object must exist before completion is signalled because the SVG tab
                // reads it synchronously on receiving the event.
                webView.CoreWebView2.AddHostObjectToScript(
                    HostName,
                    new LotLinesTypeHost(payloadJson ?? string.Empty));

                // Only a successful push carries the payload version; every failure path signals
                // completion without one.
                NotifyCompleted(payloadVersion);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.Push",
                    "Failed to push wrapped geometry payload", ex);
                NotifyCompleted();
                return false;
            }
        }

        /// <summary>
        /// Clears any previously pushed wrap payload (empty string) and
        /// signals completion so a failed or cancelled wrap drops the stale
        /// SVG preview.
        /// </summary>
        internal static void NotifyFailed()
        {
            try
            {
                if (TryResolveWizardWebView(out var webView, out _))
                {
                    // Replacing the host with an empty payload, rather than leaving the old one,
                    // makes the SVG drop its stale preview.
                    webView.CoreWebView2.AddHostObjectToScript(
                        HostName,
                        new LotLinesTypeHost(string.Empty));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.NotifyFailed",
                    "Failed to clear wrapped payload host", ex);
            }

            // Sent even when clearing failed, so the waiting pane never hangs.
            NotifyCompleted();
        }

        internal static void NotifyCompleted(string? payloadVersion = null)
        {
            try
            {
                // The version key is added only when supplied; otherwise the plain 100% progress
                // message is sent.
                Dictionary<string, object>? extraData = payloadVersion != null
                    ? new Dictionary<string, object> { ["payloadVersion"] = payloadVersion }
                    : null;

                WebSocketServerManager.Server?.SendProgress(CompletedTask, 100, extraData);
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryInjector.NotifyCompleted",
                    "Failed to broadcast completion", ex);
            }
        }

        private static bool TryResolveWizardWebView(out WebView2? webView, out string? resolvedTabName)
        {
            webView = null;
            resolvedTabName = null;

            // Prefer the wizard tab bound to this drawing, then the active
            // palette tab, then any other wizard tab — so pushes land on the
            // host whose Surfaces tab renders, not on whichever tab happens to
            // sit at the end of the palette order.
            string? docName = WindowFocusHelper.GetC3DFileName();
            // The tab bound to the current drawing's file name wins; otherwise the last known form
            // title is used.
            var active = !string.IsNullOrEmpty(docName)
                         && GradingStateManager.FormTitlesByFile.TryGetValue(docName, out var t)
                         && !string.IsNullOrEmpty(t)
                ? t : GradingStateManager.FormTitle;
            string? activeTab = string.IsNullOrEmpty(active)
                ? PaletteSetServices.GetCurrentTabName()
                : active;

            bool resolved = !string.IsNullOrEmpty(activeTab) &&
                            PaletteSetServices.TryGetWebViewForTab(activeTab!, out webView);
            if (resolved)
            {
                resolvedTabName = activeTab;
            }

            // Retries the form title only when it differs from the tab already tried.
            if (!resolved &&
                !string.IsNullOrEmpty(GradingStateManager.FormTitle) &&
                GradingStateManager.FormTitle != activeTab)
            {
                resolved = PaletteSetServices.TryGetWebViewForTab(
                    GradingStateManager.FormTitle, out webView);
                if (resolved)
                {
                    resolvedTabName = GradingStateManager.FormTitle;
                }
            }

            // The palette's current tab is resolved afresh at each use; the last-pushed tab is the
            // final fallback.
            if (!resolved && !string.IsNullOrEmpty(PaletteSetServices.GetCurrentTabName()))
            {
                resolved = PaletteSetServices.TryGetWebViewForTab(
                    PaletteSetServices.GetCurrentTabName()!, out webView);
                if (resolved)
                {
                    resolvedTabName = PaletteSetServices.GetCurrentTabName();
                }
            }

            if (!resolved && !string.IsNullOrEmpty(GradingStateManager.LastWizardReportTabName))
            {
                resolved = PaletteSetServices.TryGetWebViewForTab(
                    GradingStateManager.LastWizardReportTabName, out webView);
                if (resolved)
                {
                    resolvedTabName = GradingStateManager.LastWizardReportTabName;
                }
            }

            // A webview found before CoreWebView2 has initialised counts as unresolved, since
            // callers use CoreWebView2 directly.
            return resolved && webView?.CoreWebView2 != null;
        }
    }
}
