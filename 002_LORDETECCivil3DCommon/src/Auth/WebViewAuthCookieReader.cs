/*
 * Reads the API's access and refresh token cookies from the WebView2 profile by creating a
 * throwaway WebView2 control in an off-screen window on a WPF dispatcher. RunInHiddenWebViewAsync
 * picks a dispatcher and marshals onto it when the caller is on another thread.
 * RunOnDispatcherAsync builds the hidden window, initializes the control against the shared
 * secure-hosted environment, runs the supplied work, and tears the window and control down in its
 * finally block. Cancellation and non-critical failures become a null result.
 */
using System;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Helpers;
using System.Runtime.InteropServices;
using System.Reflection;
using LORDETEC.Civil3D.Common.Loggers;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Auth
{
    /// <summary>
    /// Either token may be null, but ReadAuthCookiesAsync never returns an instance with both
    /// blank.
    /// </summary>
    internal sealed class WebViewAuthCookieState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    internal sealed class WebViewAuthCookieReader : IWebViewAuthCookieReader
    {
        private const string AccessTokenCookieName = "access_token";
        private const string RefreshTokenCookieName = "refresh_token";
        private readonly Func<string> _apiBaseUrlProvider;
        /// <summary>
        /// Optional; when null, RunInHiddenWebViewAsync falls back to finding a dispatcher itself.
        /// </summary>
        private readonly Func<System.Windows.Threading.Dispatcher> _dispatcherProvider;

        internal WebViewAuthCookieReader(
            Func<string> apiBaseUrlProvider,
            Func<System.Windows.Threading.Dispatcher> dispatcherProvider = null)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            _dispatcherProvider = dispatcherProvider;
        }

        public Task<WebViewAuthCookieState> TryReadAuthCookiesAsync(
            CancellationToken cancellationToken = default)
        {
            var apiBaseUrl = _apiBaseUrlProvider.Invoke();
            // With no API URL there is no cookie URL to query, so null is returned without
            // touching WebView2.
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                return Task.FromResult<WebViewAuthCookieState>(null);
            }
            return RunInHiddenWebViewAsync(webView => ReadAuthCookiesAsync(webView, apiBaseUrl),
                _dispatcherProvider, "read auth cookies from", cancellationToken);
        }

        /// <summary>
        /// T is constrained to a class so that null can stand for every failure path.
        /// </summary>
        internal static Task<T> RunInHiddenWebViewAsync<T>(
            Func<Microsoft.Web.WebView2.Core.CoreWebView2, Task<T>> work,
            Func<System.Windows.Threading.Dispatcher> dispatcherProvider,
            string purpose, CancellationToken cancellationToken)
            where T : class
        {
            // When this environment variable is non-blank, null is returned and no WebView is
            // created.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CFB_E2E_WEBVIEW2_PORT")))
            {
                return Task.FromResult<T>(null);
            }
            // Preference order: the injected dispatcher, the Autodesk ribbon's dispatcher, then
            // the current WPF Application's; if all three are null, so is the result.
            var dispatcher = dispatcherProvider?.Invoke()
                ?? TryGetAutodeskRibbonDispatcher()
                ?? System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return Task.FromResult<T>(null);
            }
            // On the dispatcher thread the work runs inline; otherwise InvokeAsync queues it and
            // Unwrap flattens the Task<Task<T>> into the work's own task.
            if (dispatcher.CheckAccess())
            {
                return RunOnDispatcherAsync(work, purpose, cancellationToken);
            }
            return dispatcher.InvokeAsync(
                () => RunOnDispatcherAsync(work, purpose, cancellationToken)).Task.Unwrap();
        }

        private static async Task<WebViewAuthCookieState> ReadAuthCookiesAsync(
            Microsoft.Web.WebView2.Core.CoreWebView2 webView,
            string apiBaseUrl)
        {
            var normalizedApiBaseUrl = apiBaseUrl.TrimEnd('/');
            // Cookies are requested for the auth status URL under the API base, so only cookies
            // whose domain and path match that URL come back.
            var cookieUrl = normalizedApiBaseUrl + "/api/v1/auth/status";
            // The prefix inferred from the API URL selects which name variants count for the
            // current environment.
            var currentCookiePrefix = AuthCookieNameResolver.InferCookiePrefixFromApiBaseUrl(apiBaseUrl);
            var cookies = await webView.CookieManager.GetCookiesAsync(cookieUrl);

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

            // Null only when both are blank, so a refresh token on its own still produces a state.
            if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken))
            {
                return null;
            }

            return new WebViewAuthCookieState
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
        }

        private static async Task<T> RunOnDispatcherAsync<T>(
            Func<Microsoft.Web.WebView2.Core.CoreWebView2, Task<T>> work,
            string purpose,
            CancellationToken cancellationToken) where T : class
        {
            Microsoft.Web.WebView2.Wpf.WebView2 webView = null;
            System.Windows.Window hiddenWindow = null;
            var failureMessage = "[AUTH] Failed to " + purpose + " WebView2 profile";

            try
            {
                webView = new Microsoft.Web.WebView2.Wpf.WebView2();
                // Checked after the control exists, so an early cancellation skips straight to the
                // finally cleanup, which still disposes the control.
                cancellationToken.ThrowIfCancellationRequested();
                // At 1x1 pixels and -10000,-10000, with no taskbar entry or activation, the window
                // stays out of sight and out of focus while still giving the control a shown
                // parent window.
                hiddenWindow = new System.Windows.Window
                {
                    Width = 1,
                    Height = 1,
                    Left = -10000,
                    Top = -10000,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    WindowStyle = System.Windows.WindowStyle.None,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    Content = webView
                };
                hiddenWindow.Show();
                // Awaiting an empty Background-priority item lets pending higher-priority layout
                // and render work run first, so the control is loaded before initialization.
                await hiddenWindow.Dispatcher.InvokeAsync(() => { },
                    System.Windows.Threading.DispatcherPriority.Background, cancellationToken);

                // ConfigureAwait(true) keeps each continuation on the dispatcher thread, where the
                // WebView2 control must be used.
                var environment = await WebViewInitializer
                    .GetSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode.SecureHosted)
                    .ConfigureAwait(true);
                await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                return await work(webView.CoreWebView2).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null without logging; the other handled exceptions are
                // logged with the purpose-specific message first.
                return null;
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            catch (COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            catch (ArgumentException ex)
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            catch (ExternalException ex)
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage(failureMessage, ex);
                return null;
            }
            finally
            {
                if (hiddenWindow != null)
                {
                    // Close failures are only logged, so the control below is still disposed.
                    try
                    {
                        hiddenWindow.Content = null;
                        hiddenWindow.Close();
                    }
                    catch (COMException ex)
                    {
                        WebView2InitLogger.Instance.LogMessage(
                            "[AUTH] Failed to close hidden WebView2 auth window", ex);
                    }
                    catch (InvalidOperationException ex)
                    {
                        WebView2InitLogger.Instance.LogMessage(
                            "[AUTH] Failed to close hidden WebView2 auth window", ex);
                    }
                }
                if (webView != null)
                {
                    WebView2LifecycleHelper.DetachAndDispose(
                        webView,
                        hiddenWindow,
                        WebView2InitLogger.Instance);
                }
            }
        }

        /// <summary>
        /// Looked up by name with throwOnError false, so a missing type, property or value anywhere
        /// along the chain yields null.
        /// </summary>
        private static System.Windows.Threading.Dispatcher TryGetAutodeskRibbonDispatcher()
        {
            try
            {
                var componentManagerType = System.Type.GetType(
                    "Autodesk.Windows.ComponentManager, AdWindows",
                    throwOnError: false);
                var ribbonProperty = componentManagerType?.GetProperty(
                    "Ribbon",
                    BindingFlags.Public | BindingFlags.Static);
                var ribbon = ribbonProperty?.GetValue(null);
                var dispatcherProperty = ribbon?.GetType().GetProperty(
                    "Dispatcher",
                    BindingFlags.Public | BindingFlags.Instance);
                return dispatcherProperty?.GetValue(ribbon) as System.Windows.Threading.Dispatcher;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Non-critical reflection errors also give null, letting the caller fall through
                // to the next dispatcher candidate.
                return null;
            }
        }
    }
}
