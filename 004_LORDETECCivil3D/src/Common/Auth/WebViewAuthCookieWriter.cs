/*
 * Stores access and refresh tokens as HTTP-only cookies in the shared WebView2 profile by running
 * AddAuthCookies inside the reader's hidden-WebView runner. Cookie names carry the same
 * URL-derived prefix the reader searches for, and domain, Secure and SameSite are all derived from
 * the API URL.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LORDETEC.Civil3D.Common.Auth;

/// <summary>
/// Writes LORDETEC API auth cookies into the shared hidden WebView2 cookie store.
/// </summary>
internal sealed class WebViewAuthCookieWriter : IWebViewAuthCookieWriter
{
    /// <summary>
    /// Converted into an absolute Expires time when each cookie is written.
    /// </summary>
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    private readonly Func<string> _apiBaseUrlProvider;
    private readonly Func<Dispatcher> _dispatcherProvider;

    internal WebViewAuthCookieWriter(
        Func<string> apiBaseUrlProvider,
        Func<Dispatcher> dispatcherProvider = null)
    {
        _apiBaseUrlProvider = apiBaseUrlProvider
            ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
        _dispatcherProvider = dispatcherProvider;
    }

    public async Task<bool> TryWriteAuthCookiesAsync(
        string accessToken,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        string apiBaseUrl = _apiBaseUrlProvider();
        // An access token is required, while the refresh token is optional.
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        var result = await WebViewAuthCookieReader.RunInHiddenWebViewAsync(
                webView =>
                {
                    AddAuthCookies(webView.CookieManager, apiBaseUrl, accessToken, refreshToken);
                    // The boxed true is never read. The runner returns null on failure, so any
                    // non-null object signals that the cookies were added.
                    return Task.FromResult<object>(true);
                },
                _dispatcherProvider,
                "write auth cookies to",
                cancellationToken)
            .ConfigureAwait(false);

        // Exceptions thrown by AddAuthCookies, such as the invalid-URL ArgumentException, are
        // caught and logged by the runner and end up here as false.
        return result != null;
    }

    internal static void AddAuthCookies(
        Microsoft.Web.WebView2.Core.CoreWebView2CookieManager cookieManager,
        string apiBaseUrl,
        string accessToken,
        string refreshToken)
    {
        // A relative or malformed base URL fails here before any cookie is touched.
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
        {
            throw new ArgumentException("Invalid API URL for auth cookies", nameof(apiBaseUrl));
        }

        string prefix = AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiBaseUrl);
        // For example "api.lordetec.io" gives domain ".lordetec.io", so the cookie is shared
        // across subdomains, while "localhost" gives a host-only cookie for "localhost".
        bool isCloudDomainHost = apiUri.Host.EndsWith(".lordetec.io", StringComparison.OrdinalIgnoreCase);
        string domain = isCloudDomainHost ? ".lordetec.io" : apiUri.Host;
        bool secure = string.Equals(apiUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var sameSite = isCloudDomainHost || !secure
            ? Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.Lax
            : Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind.None;

        AddCookie(cookieManager, prefix + "access_token", accessToken, domain, "/", secure, sameSite, AccessTokenLifetime);
        // With a blank refresh token, no refresh cookie is written and any existing one is left
        // untouched.
        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            // The path /api/v1/auth covers the reader's probe URL /api/v1/auth/status, so the
            // reader can find this cookie again.
            AddCookie(
                cookieManager,
                prefix + "refresh_token",
                refreshToken,
                domain,
                "/api/v1/auth",
                secure,
                sameSite,
                RefreshTokenLifetime);
        }
    }

    private static void AddCookie(
        Microsoft.Web.WebView2.Core.CoreWebView2CookieManager cookieManager,
        string name,
        string value,
        string domain,
        string path,
        bool secure,
        Microsoft.Web.WebView2.Core.CoreWebView2CookieSameSiteKind sameSite,
        TimeSpan lifetime)
    {
        var cookie = cookieManager.CreateCookie(name, value, domain, path);
        cookie.IsHttpOnly = true;
        cookie.IsSecure = secure;
        cookie.SameSite = sameSite;
        // Expiry is computed from the local clock at the moment of writing.
        cookie.Expires = DateTime.Now.Add(lifetime);
        // Replaces any existing cookie with the same name, domain and path, so repeated writes
        // refresh the value and expiry.
        cookieManager.AddOrUpdateCookie(cookie);
    }
}
