/*
 * Declares an async, cancellable read of WebView auth cookies into a WebViewAuthCookieState.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IWebViewAuthCookieReader
    {
        Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(CancellationToken cancellationToken = default);
    }
}
