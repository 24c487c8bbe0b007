using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

/// <summary>
/// Exposes wizard layer selections to the WebView2 (JSON of <see cref="LORDETEC.Civil3D.Common.MVVM.Models.LayerConfiguration"/>).
/// </summary>
[ComVisible(true)]
public sealed class WizardLayerSelectionsHost
{
    /// <summary>
    /// Must match the name OnLoaded registers the host under, which is the same literal.
    /// </summary>
    public const string HostName = "wizardLayerSelections";

    private readonly string _payloadJson;

    public WizardLayerSelectionsHost(string payloadJson)
    {
        // Null becomes an empty string so GetPayload never hands script a null.
        _payloadJson = payloadJson ?? string.Empty;
    }

    /// <summary>Called from JavaScript via chrome.webview.hostObjects.wizardLayerSelections.GetPayload()</summary>
    public string GetPayload() => _payloadJson;
}
