/*
 * Prepares a WPF WebView2 control for a modal. It obtains a browser environment shared per
 * security mode, binds the control to it and optionally seeds auth cookies. It then applies
 * settings, exposes theme, connection and debuggingMode host objects, hooks process-failure and
 * download handling, lets the modal's view model run, and only then navigates to the modal URL.
 * Environments are cached as tasks in static fields guarded by a lock, and a fixed runtime found
 * beside the assembly is preferred over the machine-wide Evergreen runtime. EmergencyCleanup
 * undoes the host objects and download handler, and a browser process failure also triggers it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Theme;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.Helpers {

    public class WebViewInitializer {
        /// <summary>
        /// Guards both static environment task fields; being static, it is shared by every
        /// instance.
        /// </summary>
        private static readonly object _environmentLock = new object();

        private readonly WebView2 _webView;
        private readonly bool _isDevelopment;
        private readonly WebViewSecurityMode _securityMode;
        /// <summary>
        /// One task per security mode, shared by all instances; null means no creation has been
        /// started.
        /// </summary>
        private static Task<CoreWebView2Environment> _secureHostedEnvironmentTask;
        private static Task<CoreWebView2Environment> _legacyInteropEnvironmentTask;
        private ThemeWebViewBridge _themeBridge;
        private WebView2DownloadHandler _downloadHandler;
        /// <summary>
        /// Set only when EmergencyCleanup completes its main block. Later calls, including repeated
        /// ProcessFailed events, then return immediately.
        /// </summary>
        private bool _isCleanedUp;

        public WebViewInitializer(WebView2 webView, bool isDevelopment, WebViewSecurityMode securityMode) {
            _webView = webView;
            _isDevelopment = isDevelopment;
            _securityMode = securityMode;
            WebView2InitLogger.Instance.LogMessage($"WebViewInitializer created with isDevelopment: {isDevelopment}, securityMode: {securityMode}");
        }

        /// <summary>
        /// Navigates to about:blank, removes the three host objects, detaches the download handler
        /// and then disposes the theme bridge. It does not dispose the control itself.
        /// </summary>
        public void EmergencyCleanup() {
            if (_isCleanedUp) {
                return;
            }

            try {
                WebView2InitLogger.Instance.LogMessage("Performing emergency WebView cleanup");

                if (_webView == null) {
                    WebView2InitLogger.Instance.LogMessage("WebView is null, skipping emergency cleanup");
                    return;
                }

                try {
                    // Reading CoreWebView2 sits inside its own try because the property can throw
                    // on a torn-down control. Both kinds of failure are logged, and the theme
                    // bridge is still disposed afterwards.
                    if (_webView.CoreWebView2 != null) {
                        try {
                            _webView.CoreWebView2.Navigate("about:blank");
                            _webView.CoreWebView2.RemoveHostObjectFromScript("connection");
                            _webView.CoreWebView2.RemoveHostObjectFromScript("debuggingMode");
                            // The theme object is added only when creating the bridge succeeds
                            // (see InitializeAsync), so its removal gets its own catch and a
                            // failure there still lets the download handler be detached.
                            try {
                                _webView.CoreWebView2.RemoveHostObjectFromScript("theme");
                            } catch (ArgumentException) {
                            } catch (InvalidOperationException) {
                            }
                            if (_downloadHandler != null) {
                                _downloadHandler.Detach(_webView.CoreWebView2);
                            }
                        } catch (InvalidComObjectException ex) {
                            WebView2InitLogger.Instance.LogMessage("COM object already released during emergency cleanup", ex);
                        } catch (Exception ex) {
                            WebView2InitLogger.Instance.LogMessage("Error during CoreWebView2 emergency cleanup", ex);
                        }
                    }
                } catch (Exception ex) {
                    WebView2InitLogger.Instance.LogMessage("Error accessing CoreWebView2 during emergency cleanup", ex);
                }

                DisposeThemeBridge();
                _isCleanedUp = true;
                WebView2InitLogger.Instance.LogMessage("Emergency WebView cleanup completed");
            } catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("Failed to perform emergency WebView cleanup", ex);
            }
        }

        /// <summary>
        /// Null-safe. The field is cleared in finally even if Dispose throws, so a second call does
        /// nothing.
        /// </summary>
        private void DisposeThemeBridge() {
            if (_themeBridge == null) {
                return;
            }

            try {
                _themeBridge.Dispose();
            } catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("Failed to dispose theme bridge", ex);
            } finally {
                _themeBridge = null;
            }
        }

        /// <summary>
        /// Each await is followed by a cancellation check, so a view closed during initialization
        /// stops before the control is touched further. Cancellation is logged and swallowed only
        /// when this token requested it; any other failure is logged and rethrown. Both paths
        /// dispose the theme bridge.
        /// </summary>
        public async Task InitializeAsync(Modal modal, CancellationToken cancellationToken) {
            try {
                cancellationToken.ThrowIfCancellationRequested();
                WebView2InitLogger.Instance.LogMessage("Starting WebView2 initialization");

                CoreWebView2Environment env = await GetSharedCoreWebView2EnvironmentAsync(_securityMode);
                cancellationToken.ThrowIfCancellationRequested();

                // Binds the control to the shared environment. CoreWebView2 is usable only after
                // this completes, and every later step depends on it.
                await _webView.EnsureCoreWebView2Async(env);
                cancellationToken.ThrowIfCancellationRequested();

                // Runs before any Navigate, so any seeded cookies are already in the profile when
                // the modal URL loads.
                await SeedAutomationAuthCookiesAsync();
                cancellationToken.ThrowIfCancellationRequested();

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = _isDevelopment;
                _webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Disposes any bridge left by an earlier InitializeAsync on this instance before a
                // new one is created.
                DisposeThemeBridge();
                try {
                    // A theme failure is not fatal: it is logged, the bridge is discarded, and
                    // initialization continues without the theme host object.
                    _themeBridge = new ThemeWebViewBridge(_webView, WebView2InitLogger.Instance);
                    string themePayload = _themeBridge.CreateHostPayload();
                    _webView.CoreWebView2.AddHostObjectToScript("theme", themePayload);
                } catch (Exception ex) {
                    WebView2InitLogger.Instance.LogMessage("Failed to register theme host object", ex);
                    DisposeThemeBridge();
                }

                _webView.CoreWebView2.AddHostObjectToScript("connection", true);
                _webView.CoreWebView2.AddHostObjectToScript("debuggingMode", _isDevelopment);

                // ProcessFailed runs EmergencyCleanup, so a crashed browser process leads to the
                // host objects being removed.
                _webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                // Register the download interceptor before the first Navigate.
                _downloadHandler = new WebView2DownloadHandler(_webView);
                _downloadHandler.Attach(_webView.CoreWebView2);

                WebView2InitLogger.Instance.LogMessage("Initializing WebView2 with modal URL: " + modal.Url);
                cancellationToken.ThrowIfCancellationRequested();

                // OnLoaded receives the control before navigation. If the view model also
                // implements IAsyncWebViewLoad, navigation waits until its WaitForWebViewLoadAsync
                // finishes or the token is canceled.
                modal.ViewModel.OnLoaded(_webView);
                if (modal.ViewModel is IAsyncWebViewLoad asyncWebViewLoad) {
                    await WaitForAsyncWebViewLoadAsync(asyncWebViewLoad, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                _webView.CoreWebView2.Navigate(modal.Url);

                WebView2InitLogger.Instance.LogMessage("WebView2 initialization completed successfully");
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                WebView2InitLogger.Instance.LogMessage("WebView2 initialization canceled because the view was closed");
                DisposeThemeBridge();
            } catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("Failed to initialize WebView2", ex);
                DisposeThemeBridge();
                throw;
            }
        }

        /// <summary>
        /// Races the load against an infinite delay bound to the token. If cancellation wins,
        /// ThrowIfCancellationRequested throws OperationCanceledException; the load task keeps
        /// running but is no longer awaited. A token that can never be canceled skips the race and
        /// awaits the load directly.
        /// </summary>
        private static async Task WaitForAsyncWebViewLoadAsync(IAsyncWebViewLoad asyncWebViewLoad, CancellationToken cancellationToken) {
            var loadTask = asyncWebViewLoad.WaitForWebViewLoadAsync();
            if (!cancellationToken.CanBeCanceled) {
                await loadTask;
                return;
            }

            var cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(loadTask, cancellationTask) == cancellationTask) {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Awaiting the completed task surfaces its exception, if it faulted.
            await loadTask;
        }

        /// <summary>
        /// Does anything only when CFB_E2E_WEBVIEW2_USER_DATA_ROOT is set to a non-blank value. It
        /// writes the stored session token and refresh token into the control's cookie manager for
        /// the API URL. A missing session, or an API URL that is not absolute, is logged and
        /// skipped.
        /// </summary>
        private async Task SeedAutomationAuthCookiesAsync() {
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CFB_E2E_WEBVIEW2_USER_DATA_ROOT"))) {
                return;
            }

            // Uses CancellationToken.None, so this lookup does not observe the initialization
            // token.
            var authState = await AuthSessionService.Current.GetValidStateAsync(CancellationToken.None);
            if (authState == null || string.IsNullOrWhiteSpace(authState.Token)) {
                WebView2InitLogger.Instance.LogMessage("[AUTH] No stored session available for isolated automation profile");
                return;
            }

            string apiUrl = EnvironmentManager.Instance.GetApiUrl();
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out _)) {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Cannot seed automation cookies for invalid API URL");
                return;
            }

            WebViewAuthCookieWriter.AddAuthCookies(_webView.CoreWebView2.CookieManager, apiUrl, authState.Token, authState.RefreshToken);
            WebView2InitLogger.Instance.LogMessage("[AUTH] Seeded isolated automation profile from stored desktop session");
        }

        /// <summary>
        /// Runs as a browser event handler, so any exception from logging or cleanup is caught and
        /// logged here rather than escaping.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
            try {
                WebView2InitLogger.Instance.LogMessage($"WebView2 process failed: {e.ProcessFailedKind}");
                EmergencyCleanup();
            } catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("Error handling WebView2 process failure", ex);
            }
        }

        /// <summary>
        /// Uses the WebView2Runtime\win-*\ folder beside the add-in bundle when present.
        /// </summary>
        private static string TryResolveBundledBrowserExecutableFolder() {
            // Maps the process architecture to a folder name such as win-x64. Any other
            // architecture gives null, and the machine runtime is used instead.
            string rid = GetBundledRuntimeRid();
            if (rid == null || !IsSafeBundledRuntimeRidSegment(rid)) {
                return null;
            }

            // Two GetDirectoryName calls take the assembly's folder and then its parent. The
            // runtime is looked for under that parent in WebView2Runtime followed by the
            // architecture folder.
            string assemblyPath = typeof(WebViewInitializer).Assembly.Location;
            string commonDir = Path.GetDirectoryName(assemblyPath);
            if (string.IsNullOrEmpty(commonDir)) {
                return null;
            }

            string contentsDir = Path.GetDirectoryName(commonDir);
            if (string.IsNullOrEmpty(contentsDir)) {
                return null;
            }

            string folder = TrustedPathCombine.CombineSegments(contentsDir, "WebView2Runtime", rid);
            if (string.IsNullOrEmpty(folder)) {
                return null;
            }

            // The folder counts only if msedgewebview2.exe exists in it. The folder, not the exe
            // path, is returned because CreateAsync takes a folder.
            string exe = TrustedPathCombine.CombineSegments(folder, "msedgewebview2.exe");
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
                return null;
            }

            return folder;
        }

        /// <summary>
        /// Rejects any value that could lead outside the WebView2Runtime folder: blank, rooted, "."
        /// or "..", a path separator, or an invalid file-name character.
        /// </summary>
        private static bool IsSafeBundledRuntimeRidSegment(string rid) {
            if (string.IsNullOrWhiteSpace(rid) ||
                Path.IsPathRooted(rid) ||
                rid == "." ||
                rid == ".." ||
                rid.IndexOfAny(new[] { '/', '\\' }) >= 0) {
                return false;
            }
            return rid.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static string GetBundledRuntimeRid() {
            switch (RuntimeInformation.ProcessArchitecture) {
                case Architecture.Arm64: return "win-arm64";
                case Architecture.X64: return "win-x64";
                case Architecture.X86: return "win-x86";
                default: return null;
            }
        }

        /// <summary>
        /// Each flag is appended to AdditionalBrowserArguments with a space separator. Software
        /// rendering adds the two GPU flags. CFB_E2E_WEBVIEW2_PORT adds a remote-debugging flag
        /// only when its trimmed value parses as an integer from 1 to 65535; for example " 9222 "
        /// becomes "--remote-debugging-port=9222", while "0" or "abc" is ignored.
        /// </summary>
        private static CoreWebView2EnvironmentOptions CreateEnvironmentOptions() {
            // Neither mode turns off the same-origin policy or lets pages read local files; both
            // load the web app's own pages.
            var options = new CoreWebView2EnvironmentOptions();

            if (EmulatedGraphicsEnvironment.ShouldForceSoftwareRendering) {
                options.AdditionalBrowserArguments = string.IsNullOrWhiteSpace(options.AdditionalBrowserArguments)
                    ? "--disable-gpu --disable-gpu-compositing"
                    : options.AdditionalBrowserArguments + " --disable-gpu --disable-gpu-compositing";
                WebView2InitLogger.Instance.LogMessage(
                    "Forcing WebView2 software rendering (--disable-gpu --disable-gpu-compositing) — reason: "
                    + EmulatedGraphicsEnvironment.DecisionReason);
            }

            string debugPort = Environment.GetEnvironmentVariable("CFB_E2E_WEBVIEW2_PORT");
            if (!string.IsNullOrWhiteSpace(debugPort) && int.TryParse(debugPort.Trim(), out int portNumber) && portNumber > 0 && portNumber <= 65535) {
                string remoteDebuggingArg = "--remote-debugging-port=" + debugPort.Trim();
                options.AdditionalBrowserArguments = string.IsNullOrWhiteSpace(options.AdditionalBrowserArguments)
                    ? remoteDebuggingArg
                    : options.AdditionalBrowserArguments + " " + remoteDebuggingArg;
                WebView2InitLogger.Instance.LogMessage("E2E WebView2 remote debugging enabled on port " + debugPort.Trim());
            }

            return options;
        }

        /// <summary>
        /// Returns one cached environment per security mode (secure hosted vs. legacy interop).
        /// A failed creation is evicted from the cache so a later call can retry.
        /// </summary>
        public static async Task<CoreWebView2Environment> GetSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode) {
            // The lock covers only the lookup and the store, not the await. Concurrent callers for
            // the same mode therefore share one creation task.
            Task<CoreWebView2Environment> environmentTask;
            lock (_environmentLock) {
                environmentTask = GetCachedEnvironmentTask(securityMode);
                if (environmentTask == null) {
                    // The task is stored before anyone awaits it, so a second caller arriving
                    // during creation awaits the same task instead of starting another.
                    environmentTask = CreateSharedCoreWebView2EnvironmentAsync(securityMode);
                    SetCachedEnvironmentTask(securityMode, environmentTask);
                }
            }

            try {
                // ConfigureAwait(false) affects only this method's continuation; InitializeAsync's
                // own await still resumes on its captured context.
                return await environmentTask.ConfigureAwait(false);
            } catch {
                lock (_environmentLock) {
                    // ReferenceEquals limits eviction to the task that failed; if another caller
                    // already stored a newer task, that one stays cached. Every waiter on the
                    // failed task rethrows the same exception.
                    if (ReferenceEquals(GetCachedEnvironmentTask(securityMode), environmentTask)) {
                        SetCachedEnvironmentTask(securityMode, null);
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Tries the bundled runtime folder first. If the runtime check or CreateAsync fails there,
        /// it checks again and creates with a null folder, which selects the installed Evergreen
        /// runtime. Without a bundled folder, any failure is rethrown directly. Both attempts use
        /// the same user data folder and options.
        /// </summary>
        private static async Task<CoreWebView2Environment> CreateSharedCoreWebView2EnvironmentAsync(WebViewSecurityMode securityMode) {
            CoreWebView2EnvironmentOptions options = CreateEnvironmentOptions();
            string userDataFolder = WebView2ProfileManager.GetUserDataFolder(securityMode);

            string bundledFolder = TryResolveBundledBrowserExecutableFolder();
            if (bundledFolder != null) {
                WebView2InitLogger.Instance.LogMessage(
                    "Using bundled WebView2 fixed runtime (matches shipped NuGet binaries): " + bundledFolder);
            } else {
                WebView2InitLogger.Instance.LogMessage(
                    "Bundled WebView2 not found beside the add-in (Contents\\WebView2Runtime\\win-*\\msedgewebview2.exe); using machine Evergreen runtime");
            }

            WebView2InitLogger.Instance.LogMessage($"Creating shared WebView2 CoreWebView2Environment for {securityMode} using profile {userDataFolder} (requested security mode: {securityMode}).");

            try {
                EnsureWebView2RuntimeAvailable(bundledFolder);

                return await CoreWebView2Environment.CreateAsync(bundledFolder, userDataFolder, options).ConfigureAwait(false);
            } catch (Exception ex) {
                if (bundledFolder == null) {
                    WebView2InitLogger.Instance.LogMessage("WebView2 environment creation failed", ex);
                    throw;
                }

                WebView2InitLogger.Instance.LogMessage(
                    "Bundled WebView2 environment creation failed; falling back to Evergreen runtime.", ex);
                EnsureWebView2RuntimeAvailable(null);
                return await CoreWebView2Environment.CreateAsync(null, userDataFolder, options).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Any mode other than LegacyInterop uses the secure hosted slot.
        /// </summary>
        private static Task<CoreWebView2Environment> GetCachedEnvironmentTask(WebViewSecurityMode securityMode) {
            return securityMode == WebViewSecurityMode.LegacyInterop
                ? _legacyInteropEnvironmentTask
                : _secureHostedEnvironmentTask;
        }

        private static void SetCachedEnvironmentTask(WebViewSecurityMode securityMode, Task<CoreWebView2Environment> environmentTask) {
            if (securityMode == WebViewSecurityMode.LegacyInterop) {
                _legacyInteropEnvironmentTask = environmentTask;
                return;
            }

            _secureHostedEnvironmentTask = environmentTask;
        }

        /// <summary>
        /// A null folder checks the installed runtime, and a folder checks that location. An empty
        /// version becomes an exception whose message says which runtime is missing. Exceptions
        /// from the lookup itself are logged and rethrown as well.
        /// </summary>
        private static void EnsureWebView2RuntimeAvailable(string browserExecutableFolder) {
            try {
                WebView2InitLogger.Instance.LogMessage("Checking WebView2 runtime");
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
                WebView2InitLogger.Instance.LogMessage("WebView2 runtime version: " + version + ", Available: " + (!string.IsNullOrEmpty(version)));

                if (string.IsNullOrEmpty(version)) {
                    if (string.IsNullOrEmpty(browserExecutableFolder)) {
                        throw new Exception("WebView2 Evergreen runtime is not installed");
                    }

                    throw new Exception("Bundled WebView2 runtime is missing or incomplete at: " + browserExecutableFolder);
                }

                WebView2InitLogger.Instance.LogMessage("WebView2 runtime check passed");
            } catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("WebView2 runtime check failed", ex);
                throw;
            }
        }

    }
}
