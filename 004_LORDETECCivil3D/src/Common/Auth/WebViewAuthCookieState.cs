/*
 * Plain holder for an access token and refresh token pair; either may be null.
 */
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class WebViewAuthCookieState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
