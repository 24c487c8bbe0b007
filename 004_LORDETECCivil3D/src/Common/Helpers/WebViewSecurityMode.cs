namespace LORDETEC.Civil3D.Common.Helpers;

/// <summary>
/// Security posture for embedded WebView2 surfaces.
/// </summary>
public enum WebViewSecurityMode
{
    /// <summary>
    /// SecureHosted is the first member, so it is also the default value.
    /// </summary>
    SecureHosted,

    LegacyInterop
}
