/*
 * Finds the WebView2 of the palette tab that should receive wizard report content by trying tab
 * names in a fixed order. It tries the form title mapped to the current drawing file, or the
 * global form title, or the current palette tab when neither is set; then the global form title;
 * then the current palette tab; then the last tab a report went to. The first tab that yields a
 * WebView wins and its name is returned. Success also requires CoreWebView2 to be initialized.
 */
using LORDETEC.Civil3D.Common.Services;
using Microsoft.Web.WebView2.Wpf;
using Commands.Production;

namespace LORDETEC.Civil3D.Common.Services
{
    internal static class WizardWebViewResolver
    {
        internal static bool TryResolveWizardWebView(
            out WebView2? webView,
            out string? resolvedTabName)
        {
            webView = null;
            resolvedTabName = null;

            // Prefer the wizard/result surface that is active right now.
            var drawingFileName = WindowFocusHelper.GetC3DFileName();
            string? expectedFormTitle = null;
            // For example, if the current file "Site.dwg" maps to "Grading - Site", that tab is
            // tried first; with no mapping or an empty title, the global FormTitle is used
            // instead.
            bool hasExpectedFormTitle = !string.IsNullOrEmpty(drawingFileName)
                && GradingStateManager.FormTitlesByFile.TryGetValue(drawingFileName, out expectedFormTitle)
                && !string.IsNullOrEmpty(expectedFormTitle);
            string? preferredTabName = hasExpectedFormTitle ? expectedFormTitle : GradingStateManager.FormTitle;
            if (string.IsNullOrEmpty(preferredTabName))
            {
                preferredTabName = PaletteSetServices.GetCurrentTabName();
            }

            bool resolved = false;
            if (!string.IsNullOrEmpty(preferredTabName)
                && PaletteSetServices.TryGetWebViewForTab(preferredTabName, out webView))
            {
                resolvedTabName = preferredTabName;
                resolved = true;
            }

            if (!resolved
                && !string.IsNullOrEmpty(GradingStateManager.FormTitle)
                && GradingStateManager.FormTitle != preferredTabName
                && PaletteSetServices.TryGetWebViewForTab(GradingStateManager.FormTitle, out webView))
            {
                resolvedTabName = GradingStateManager.FormTitle;
                resolved = true;
            }

            // This step repeats an earlier lookup when the preferred name itself came from the
            // current tab.
            if (!resolved && !string.IsNullOrEmpty(PaletteSetServices.GetCurrentTabName())
                && PaletteSetServices.TryGetWebViewForTab(PaletteSetServices.GetCurrentTabName(), out webView))
            {
                resolvedTabName = PaletteSetServices.GetCurrentTabName();
                resolved = true;
            }

            // The last resort is the tab the injectors remember after a successful resolve.
            if (!resolved && !string.IsNullOrEmpty(GradingStateManager.LastWizardReportTabName)
                && PaletteSetServices.TryGetWebViewForTab(GradingStateManager.LastWizardReportTabName, out webView))
            {
                resolvedTabName = GradingStateManager.LastWizardReportTabName;
                resolved = true;
            }

            // A WebView found with a null CoreWebView2 counts as failure, but webView and
            // resolvedTabName keep the values set above, so callers should read them only on true.
            return resolved && webView?.CoreWebView2 != null;
        }
    }
}
