/*
 * Reads the access and refresh token cookies for the configured API out of the shared WebView2
 * profile. To do this it builds a throwaway, invisible WPF window that hosts a WebView2 control
 * and initialises the control against the shared environment. It then runs a callback against the
 * resulting CoreWebView2 and tears everything down afterwards. RunInHiddenWebViewAsync picks the
 * UI dispatcher and moves onto it when needed, while RunOnDispatcherAsync owns creation,
 * initialisation and disposal. The cookie writer reuses the same runner. Cancellation, a missing
 * dispatcher and caught failures all come back as null rather than as exceptions.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.Auth;

/// <summary>
/// Reads LORDETEC API auth cookies from the hidden WebView2 cookie store.
/// </summary>
internal sealed class WebViewAuthCookieReader : IWebViewAuthCookieReader
{
    /// <summary>
    /// Base names only: the names actually searched for come from AuthCookieNameResolver, which
    /// combines them with a prefix inferred from the API URL.
    /// </summary>
    private const string AccessTokenCookieName = "access_token";
    private const string RefreshTokenCookieName = "refresh_token";
    private readonly Func<string> _apiBaseUrlProvider;
    /// <summary>
    /// May be null, in which case RunInHiddenWebViewAsync falls back to the Autodesk ribbon
    /// dispatcher and then the application dispatcher.
    /// </summary>
    private readonly Func<Dispatcher> _dispatcherProvider;

    internal WebViewAuthCookieReader(
        Func<string> apiBaseUrlProvider,
        Func<Dispatcher> dispatcherProvider = null)
    {
        _apiBaseUrlProvider = apiBaseUrlProvider
            ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
        _dispatcherProvider = dispatcherProvider;
    }

    public Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(
        CancellationToken cancellationToken = default)
    {
        // The provider is called on every read, so a base URL that changes at runtime takes effect
        // without building a new reader.
        string apiBaseUrl = _apiBaseUrlProvider();
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            // Null means the same thing here as a read that found no tokens or failed, so callers
            // need only one check.
            return Task.FromResult<WebViewAuthCookieState>(null);
        }

        return RunInHiddenWebViewAsync(
            webView => ReadAuthCookiesAsync(webView, apiBaseUrl),
            _dispatcherProvider,
            "read auth cookies from",
            cancellationToken);
    }

    /// <summary>
    /// Shared runner, also used by WebViewAuthCookieWriter. T is restricted to reference types so
    /// that null can mean "nothing was done". Work that succeeds must therefore return non-null, or
    /// callers cannot tell success from failure.
    /// </summary>
    internal static Task<T> RunInHiddenWebViewAsync<T>(
        Func<Microsoft.Web.WebView2.Core.CoreWebView2, Task<T>> work,
        Func<Dispatcher> dispatcherProvider,
        string purpose,
        CancellationToken cancellationToken)
        where T : class
    {
        // Desktop integration tests use direct API fixtures and do not require a real
        // hidden WebView2 for local bootstrap assertions.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CFB_E2E_WEBVIEW2_PORT")))
        {
            // Setting this environment variable skips WebView2 entirely, so every reader and
            // writer call returns null.
            return Task.FromResult<T>(null);
        }

        Dispatcher dispatcher = dispatcherProvider?.Invoke();
        // Lookup order is the injected provider, then the ribbon's dispatcher found by reflection,
        // then the WPF application's dispatcher.
        dispatcher ??= TryGetAutodeskRibbonDispatcher() ?? Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // WebView2 needs a UI thread with a dispatcher, so with none available the call gives
            // up quietly.
            return Task.FromResult<T>(null);
        }

        if (dispatcher.CheckAccess())
        {
            // Already on the dispatcher thread, so the work runs inline instead of being queued
            // behind the current operation.
            return RunOnDispatcherAsync(work, purpose, cancellationToken);
        }

        // InvokeAsync yields a Task<Task<T>>, and Unwrap flattens it so the caller's await also
        // covers the async work and teardown, not just the queuing.
        return dispatcher.InvokeAsync(
                () => RunOnDispatcherAsync(work, purpose, cancellationToken))
            .Task
            .Unwrap();
    }

    private static async Task<WebViewAuthCookieState> ReadAuthCookiesAsync(
        Microsoft.Web.WebView2.Core.CoreWebView2 webView,
        string apiBaseUrl)
    {
        string probeUrl = apiBaseUrl.TrimEnd('/') + "/api/v1/auth/status";
        string currentCookiePrefix = AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiBaseUrl);
        var cookies = await webView.CookieManager.GetCookiesAsync(probeUrl);
        // Accessors for name, value and path are passed in, and the resolver decides which cookie
        // wins when several name variants or paths are present.
        string accessToken = AuthCookieNameResolver.FindCookieValueByNameVariants(
            cookies,
            cookie => cookie.Name,
            cookie => cookie.Value,
            cookie => cookie.Path,
            AuthCookieNameResolver.GetCookieNameVariants(AccessTokenCookieName, currentCookiePrefix));
        string refreshToken = AuthCookieNameResolver.FindCookieValueByNameVariants(
            cookies,
            cookie => cookie.Name,
            cookie => cookie.Value,
            cookie => cookie.Path,
            AuthCookieNameResolver.GetCookieNameVariants(RefreshTokenCookieName, currentCookiePrefix));

        // Either token on its own is enough to return a state; null results only when both are
        // blank.
        return string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken)
            ? null
            : new WebViewAuthCookieState
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
    }

    private static async Task<T> RunOnDispatcherAsync<T>(
        Func<Microsoft.Web.WebView2.Core.CoreWebView2, Task<T>> work,
        string purpose,
        CancellationToken cancellationToken)
        where T : class
    {
        Microsoft.Web.WebView2.Wpf.WebView2 webView = null;
        Window hiddenWindow = null;
        // For example the purpose "read auth cookies from" gives "[AUTH] Failed to read auth
        // cookies from WebView2 profile".
        string failurePrefix = "[AUTH] Failed to " + purpose + " WebView2 profile";
        try
        {
            webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            // Checked after the control exists so that cancellation still reaches the finally
            // block, which disposes it.
            cancellationToken.ThrowIfCancellationRequested();

            // A 1x1 borderless window placed far off-screen, kept out of the taskbar and not
            // activated, so the user never sees it or loses focus to it while it hosts the
            // control.
            hiddenWindow = new Window
            {
                Width = 1,
                Height = 1,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize
            };
            hiddenWindow.Content = webView;
            hiddenWindow.Show();
            // This empty Background-priority callback only runs after higher-priority dispatcher
            // work such as layout has been processed, so the shown window settles before
            // initialisation; it also observes cancellation.
            await hiddenWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background, cancellationToken);
            // Uses the shared environment so this control sees the same profile and cookie store
            // as the other WebView2 instances created through WebViewInitializer.
            var environment = await WebViewInitializer.GetSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode.SecureHosted);
            await webView.EnsureCoreWebView2Async(environment);

            // The callback runs on this dispatcher thread, and anything it throws goes through the
            // same catch blocks below.
            return await work(webView.CoreWebView2);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a normal outcome and is not logged.
            return null;
        }
        catch (ObjectDisposedException ex)
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        catch (ArgumentException ex)
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            WebView2InitLogger.Instance.LogMessage(failurePrefix, ex);
            return null;
        }
        finally
        {
            if (hiddenWindow != null)
            {
                try
                {
                    // Content is cleared before Close so the control is no longer parented to the
                    // window when DetachAndDispose runs.
                    hiddenWindow.Content = null;
                    hiddenWindow.Close();
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to close hidden WebView2 auth window", ex);
                }
                catch (InvalidOperationException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to close hidden WebView2 auth window", ex);
                }
            }

            if (webView != null)
            {
                // The hidden window is passed as the fallback dispatcher source. It may be null if
                // construction failed before the window was created.
                WebView2LifecycleHelper.DetachAndDispose(
                    webView,
                    hiddenWindow,
                    WebView2InitLogger.Instance);
            }
        }
    }

    /// <summary>
    /// Reaches the AdWindows ribbon through reflection only. It returns null when that assembly is
    /// not loaded, when Ribbon is null, or when reflection throws a non-critical exception.
    /// </summary>
    private static Dispatcher TryGetAutodeskRibbonDispatcher()
    {
        try
        {
            // With throwOnError false, a missing assembly or type yields null instead of an
            // exception.
            Type componentManagerType = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows", throwOnError: false);
            object ribbonControl = componentManagerType?
                .GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null);

            return ribbonControl?.GetType()
                .GetProperty("Dispatcher", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(ribbonControl) as Dispatcher;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            return null;
        }
    }
}
