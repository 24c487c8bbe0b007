/*
 * Contract for asynchronously writing access and refresh tokens as WebView cookies; returns
 * whether it succeeded.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth;

internal interface IWebViewAuthCookieWriter
{
    Task<bool> TryWriteAuthCookiesAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default);
}
