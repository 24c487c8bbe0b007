/*
 * Stores the API access and refresh tokens as cookies in the WebView2 cookie store for the
 * configured API host. TryWriteAuthCookiesAsync reads the base URL and rejects blank input. It
 * then passes AddAuthCookies to WebViewAuthCookieReader.RunInHiddenWebViewAsync, whose WebView
 * supplies the cookie manager. AddAuthCookies works out the domain, Secure and SameSite from the
 * URL and writes each token through AddCookie.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace LORDETEC.Civil3D.Common.Auth;

// Writes the API auth cookies into WebView2's cookie store so that the
// host can persist issued tokens directly.
internal sealed class WebViewAuthCookieWriter : IWebViewAuthCookieWriter
{
    // Access token 1 hour, refresh token 30 days.
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Called on every write, so the URL in effect at that moment is used.
    /// </summary>
    private readonly Func<string> _apiBaseUrlProvider;
    private readonly Func<System.Windows.Threading.Dispatcher> _dispatcherProvider;

    internal WebViewAuthCookieWriter(Func<string> apiBaseUrlProvider,
        Func<System.Windows.Threading.Dispatcher> dispatcherProvider = null)
    {
        _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
        _dispatcherProvider = dispatcherProvider;
    }

    public async Task<bool> TryWriteAuthCookiesAsync(string accessToken, string refreshToken,
        CancellationToken cancellationToken = default)
    {
        var apiBaseUrl = _apiBaseUrlProvider();
        // A blank URL or access token returns false before any WebView is started; a blank refresh
        // token is still accepted.
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        var result = await WebViewAuthCookieReader.RunInHiddenWebViewAsync(webView =>
        {
            AddAuthCookies(webView.CookieManager, apiBaseUrl, accessToken, refreshToken);
            return Task.FromResult<object>(true);
        }, _dispatcherProvider, "write auth cookies to", cancellationToken).ConfigureAwait(false);
        // The callback yields a boxed true, so success is reported only when the helper hands back
        // a non-null result.
        return result != null;
    }

    // The cookie shape (prefix, lifetimes, SameSite derived from the
    // environment) is the contract.
    internal static void AddAuthCookies(CoreWebView2CookieManager cookieManager, string apiBaseUrl,
        string accessToken, string refreshToken)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
        {
            throw new ArgumentException("Invalid API URL for auth cookies", nameof(apiBaseUrl));
        }

        var prefix = AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiBaseUrl);
        var isHostedEnvironment = apiUri.Host.EndsWith(".lordetec.io", StringComparison.OrdinalIgnoreCase);
        var domain = isHostedEnvironment ? ".lordetec.io" : apiUri.Host;
        var secure = string.Equals(apiUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var sameSite = isHostedEnvironment || !secure
            ? CoreWebView2CookieSameSiteKind.Lax
            : CoreWebView2CookieSameSiteKind.None;

        AddCookie(cookieManager, prefix + "access_token", accessToken,
            domain, "/", secure, sameSite, AccessTokenLifetime);

        // Without a refresh token, only the access cookie is written and any stored refresh cookie
        // is left as it is. The refresh cookie's path confines it to requests under /api/v1/auth.
        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            AddCookie(cookieManager, prefix + "refresh_token", refreshToken,
                domain, "/api/v1/auth", secure, sameSite, RefreshTokenLifetime);
        }
    }

    private static void AddCookie(CoreWebView2CookieManager cookieManager, string name, string value,
        string domain, string path, bool secure, CoreWebView2CookieSameSiteKind sameSite, TimeSpan lifetime)
    {
        var cookie = cookieManager.CreateCookie(name, value, domain, path);
        // HttpOnly keeps both tokens out of page script; Secure is set only for HTTPS URLs.
        cookie.IsHttpOnly = true;
        cookie.IsSecure = secure;
        cookie.SameSite = sameSite;
        // Expiry is the local time of the write plus the lifetime, e.g. one hour ahead for the
        // access token.
        cookie.Expires = DateTime.Now.Add(lifetime);
        cookieManager.AddOrUpdateCookie(cookie);
    }
}
