/*
 * Hosts one web route in a custom-chromed WPF window through WebView2, keeping navigation within
 * the origin of the configured app URL and answering messages the page posts. On load it builds
 * the control from a shared environment, hooks the navigation, content-loading and message events,
 * then opens the base URL joined with the route. Off-origin top-level navigations are handed to
 * the system shell, and off-origin frames are cancelled. On the bug-report route a payload host
 * object is exposed to script once content loads, and messages pass through a chain of handlers
 * ending at the auth bridge. Closing cancels sign-in work and unhooks everything.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Frontend;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost
{
    public partial class DesktopHostedWindow : Window
    {
        /// <summary>
        /// Relative path this window shows. It is compared case-insensitively, with outer slashes
        /// trimmed, against the displayed page path to recognise the bug-report route.
        /// </summary>
        private readonly string _route;
        private readonly DesktopTestingFilesBridge _testingFilesBridge;
        /// <summary>
        /// Current bug-report payload; null means nothing is exposed to script.
        /// UpdateBugReportPayload replaces it and OnClosed clears it.
        /// </summary>
        private DesktopBugReportPayload? _bugReportPayload;
        /// <summary>
        /// Created on first registration and then kept across navigations, so later payload updates
        /// push new JSON into the same object instead of registering a new one.
        /// </summary>
        private BugReportAttachmentsHost? _bugReportAttachmentsHost;
        /// <summary>
        /// Stops the host object being added twice in one page load. It is reset when a navigation
        /// to the bug-report route starts or when the object is removed.
        /// </summary>
        private bool _bugReportHostObjectRegistered;
        /// <summary>
        /// Id of the latest top-level navigation, so ContentLoading can skip events that belong to
        /// other navigations.
        /// </summary>
        private ulong _topLevelNavigationId;
        private readonly string _configuredAppUrl;
        private readonly string _allowedOrigin;
        /// <summary>
        /// Cancelled when the window closes, so that browser sign-in work started from this window
        /// stops.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _lifetimeCancellation =
            new System.Threading.CancellationTokenSource();

        internal string Route => _route;
        /// <summary>
        /// Raised with the page's reportId, which may be null, when the page acknowledges a
        /// bug-report submission.
        /// </summary>
        internal event Action<string>? BugReportSubmitted;

        /// <summary>
        /// Creates a hosted window for the specified route.
        /// </summary>
        /// <param name="route">The relative URL path (e.g., "ticket-screenshots", "demo").</param>
        /// <param name="title">Window title.</param>
        /// <param name="bugReportPayload">Optional email/attachment payload for the bug-report route.</param>
        public DesktopHostedWindow(
            string route,
            string title,
            DesktopBugReportPayload? bugReportPayload,
            int? currentCivilYear = null)
        {
            // A null route throws before anything else is built. A null title falls back to the
            // default caption, and the allowed origin is fixed before the handlers below are
            // attached.
            _route = route ?? throw new ArgumentNullException(nameof(route));
            _testingFilesBridge = new DesktopTestingFilesBridge(
                currentCivilYear,
                DesktopAutomationWorkerController.Current);
            _bugReportPayload = bugReportPayload;
            _configuredAppUrl = EnvironmentManager.Instance.GetUrl();
            _allowedOrigin = NormalizeOrigin(_configuredAppUrl);
            InitializeComponent();

            Title = title ?? "LORDETEC Desktop Companion";
            // Mirrors the title into the custom title bar text, because the caption shown is drawn
            // by the window's own template.
            WindowTitleText.Text = Title;

            // Apply centralized dimensions based on route
            ApplyRouteDimensions(route);

            // WebView2 setup is deferred to Loaded. StateChanged swaps the maximize and restore
            // buttons, and Closed tears the page down.
            Loaded += OnLoaded;
            StateChanged += OnStateChanged;
            Closed += OnClosed;
        }

        private void ApplyRouteDimensions(string route)
        {
            var dims = HostedRouteDimensions.ForRoute(route);
            Width = dims.Width;
            Height = dims.Height;
            MinWidth = dims.MinWidth;
            MinHeight = dims.MinHeight;
        }

        /// <summary>
        /// Handles window load - initializes WebView2 and navigates to the route.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Any failure in creating the environment, initializing the control or navigating is
            // logged, shown to the user, and closes the window. Without this catch the exception
            // would escape an async void handler.
            try
            {
                var environment = await WebViewInitializer.GetSharedCoreWebView2EnvironmentAsync(
                    WebViewSecurityMode.SecureHosted);

                await webView.EnsureCoreWebView2Async(environment);

                // Context menus and zoom are turned off. Host objects must be allowed, or the
                // attachment object added for the bug-report route would not be reachable from
                // script.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.AreHostObjectsAllowed = true;

                // The handlers are attached before the first Navigate, so the initial navigation
                // also passes the origin checks and records its id.
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting += CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.ContentLoading += CoreWebView2_ContentLoading;
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // Joins the base URL and the route with exactly one slash.
                var url = BuildAbsoluteUrl();
                webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to initialize hosted window", ex);

                MessageBox.Show(
                    "Failed to load the embedded LORDETEC experience.\n\n" + ex.Message,
                    "LORDETEC Desktop Companion",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Close();
            }
        }

        private string BuildAbsoluteUrl()
        {
            var baseUrl = _configuredAppUrl.TrimEnd('/');
            var routePath = _route.TrimStart('/');
            return $"{baseUrl}/{routePath}";
        }

        private void RegisterBugReportPayload()
        {
            // Registration needs a payload, a live control, a displayed page on the bug-report
            // route at the allowed origin, and no earlier registration in this page load. Each
            // failed precondition silently returns, and a later ContentLoading may try again.
            if (_bugReportPayload == null || webView?.CoreWebView2 == null)
            {
                return;
            }
            if (!IsBugReportRoute(webView.Source?.AbsoluteUri))
            {
                return;
            }

            if (_bugReportHostObjectRegistered)
            {
                return;
            }

            // Serialized before the try so that the success log can report its length.
            var payloadJson = _bugReportPayload.ToHostPayloadJson();

            try
            {
                // The same host instance is reused on every registration after navigations, so it
                // keeps whatever JSON UpdatePayload last gave it.
                if (_bugReportAttachmentsHost == null)
                {
                    _bugReportAttachmentsHost = new BugReportAttachmentsHost(payloadJson);
                }
                webView.CoreWebView2.AddHostObjectToScript(
                    "bugReportAttachments",
                    _bugReportAttachmentsHost);
                _bugReportHostObjectRegistered = true;
            }
            catch (SystemException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][BugReport] AddHostObjectToScript failed", ex);
                return;
            }

            // Reached only after a successful registration, because the catch returns.
            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][BugReport] Registered payload: jsonLength={payloadJson.Length}, attachments={_bugReportPayload.CountInlineAttachments()}, route={_route}");
        }

        internal void UpdateBugReportPayload(DesktopBugReportPayload payload)
        {
            // Only a non-null payload on a window whose route is exactly "bug-report" (any case)
            // is accepted. Other windows ignore updates.
            if (payload == null
                || !string.Equals(_route, "bug-report", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _bugReportPayload = payload;
            var payloadJson = payload.ToHostPayloadJson();

            // With no host object yet, registration picks up the payload stored above. If the page
            // is not on the route yet, ContentLoading registers it later.
            if (_bugReportAttachmentsHost == null)
            {
                RegisterBugReportPayload();
            }
            else
            {
                // An existing host object gets the new JSON directly, even if the page currently
                // shown is elsewhere.
                _bugReportAttachmentsHost.UpdatePayload(payloadJson);
            }

            // The page is told to re-read only when it is displaying the bug-report route. The
            // message carries just the type, and the data itself is read through the host object.
            if (webView?.CoreWebView2 == null || !IsBugReportRoute(webView.Source?.AbsoluteUri))
            {
                return;
            }

            try
            {
                var message = new JObject
                {
                    ["type"] = "bugReportPayloadUpdated",
                };
                webView.CoreWebView2.PostWebMessageAsJson(message.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][BugReport] Refreshed payload: jsonLength={payloadJson.Length}, attachments={payload.CountInlineAttachments()}");
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][BugReport] Failed to notify payload refresh",
                    ex);
            }
        }

        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any origin other than the configured one are dropped before any
            // handler sees them.
            if (!IsAllowedOrigin(e.Source))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost] Ignored privileged message from unexpected origin: " + e.Source);
                return;
            }

            var message = WebView2MessageHelper.GetMessageText(e);
            if (string.IsNullOrWhiteSpace(message)) return;

            // The plain text "CLOSE" is checked before JSON parsing and closes the window.
            if (string.Equals(message, "CLOSE", StringComparison.OrdinalIgnoreCase))
            {
                this.Close();
                return;
            }

            // The handlers run in order, and each returns true when it consumed the message, so a
            // matching type never reaches later handlers. Each handler parses the text itself, and
            // text that is not JSON falls through all of them.
            if (TryHandleTestReportContextRequest(message))
            {
                return;
            }

            if (TryHandleBugReportSubmitted(message))
            {
                return;
            }

            if (await TryHandleTestingFilesHostMessageAsync(message).ConfigureAwait(true))
            {
                return;
            }

            // Text that is not JSON leaves msg null, so it skips the sign-in branch and goes to
            // the auth bridge.
            EventData? msg = null;
            try
            {
                msg = JsonConvert.DeserializeObject<EventData>(message);
            }
            catch (JsonException)
            {
                msg = null;
            }

            // Check for browser sign-in request (desktop-specific)
            if (msg?.Type == "BrowserSignIn" ||
                msg?.Type == "BrowserSignInCancel" ||
                msg?.Type == "BrowserSignInCapabilities")
            {
                // Sign-in may relaunch this executable through the shell with the given arguments.
                // Work is tied to the window's cancellation token, so it stops when the window
                // closes.
                await BrowserSignInRequest.HandleAsync(
                    msg,
                    e.Source,
                    _configuredAppUrl,
                    args =>
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = Process.GetCurrentProcess().MainModule.FileName, // net48 has no Environment.ProcessPath
                            Arguments = args,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    },
                    response =>
                    {
                        // WebView2 calls must run on the UI thread, so responses are marshalled
                        // there. They are posted only if the page displayed at that moment still
                        // passes the source check against the configured URL.
                        Dispatcher.InvokeAsync(() =>
                        {
                            if (webView?.CoreWebView2 != null)
                            {
                                if (AuthBridgeOriginValidator.IsTrustedSource(webView.Source?.ToString(), _configuredAppUrl))
                                {
                                    webView.CoreWebView2.PostWebMessageAsJson(response);
                                }
                            }
                        });
                    },
                    _lifetimeCancellation.Token);

                return;
            }

            try
            {
                // Every other message goes to the shared auth bridge with its sender origin.
                // Failures are logged so they do not escape the async void handler.
                await DesktopAuthBridgeService.Current.HandleBridgeMessageAsync(message, e.Source, _configuredAppUrl)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to process auth bridge message", ex);
            }
        }

        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The id is recorded first, so ContentLoading can match this navigation even when it
            // goes to the bug-report route.
            _topLevelNavigationId = e.NavigationId;

            // A page on the bug-report route gets a fresh registration once its content loads. The
            // host object is not removed here, and the flag is cleared only so that it can be
            // added again.
            if (IsBugReportRoute(e.Uri))
            {
                _bugReportHostObjectRegistered = false;
                return;
            }

            // Off-origin top-level navigations are cancelled, and their URL is opened by the shell
            // only if it is absolute HTTP or HTTPS.
            if (!IsAllowedOrigin(e.Uri))
            {
                e.Cancel = true;
                OpenExternalUri(e.Uri);
                return;
            }

            // Any other page on the allowed origin loses access to the attachment object.
            RemoveBugReportHostObject();
        }

        private void CoreWebView2_FrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Frame navigations to other origins, or to URIs that cannot be parsed, are cancelled
            // silently and not opened externally.
            if (IsAllowedOrigin(e.Uri))
            {
                return;
            }

            e.Cancel = true;
        }

        private void CoreWebView2_ContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e)
        {
            // Only content for the recorded top-level navigation triggers registration. Content
            // events from other navigations are skipped.
            if (e.NavigationId != _topLevelNavigationId)
            {
                return;
            }

            // Reads the control's Source rather than the event, so the check applies to the page
            // actually displayed.
            var source = webView?.Source != null ? webView.Source.AbsoluteUri : null;
            if (IsBugReportRoute(source) && _bugReportPayload != null)
            {
                RegisterBugReportPayload();
            }
        }

        private void RemoveBugReportHostObject()
        {
            // With no control the call is skipped, but the flag is still cleared. If removal
            // throws, the exception is logged and the flag is left as it was.
            try
            {
                webView?.CoreWebView2?.RemoveHostObjectFromScript("bugReportAttachments");
                _bugReportHostObjectRegistered = false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][BugReport] Failed to remove attachment host object",
                    ex);
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Cancelling first stops pending sign-in callbacks. The host object is then removed
            // while the control still exists, the handlers are unhooked, and the references are
            // dropped.
            _lifetimeCancellation.Cancel();
            RemoveBugReportHostObject();

            if (webView?.CoreWebView2 != null)
            {
                webView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting -= CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.ContentLoading -= CoreWebView2_ContentLoading;
                webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            }

            _bugReportPayload = null;
            _bugReportAttachmentsHost = null;
        }

        private bool IsAllowedOrigin(string? source)
        {
            // Input that is not an absolute URI, or whose scheme is not HTTP or HTTPS
            // (NormalizeOrigin throws), counts as not allowed. Path, query and fragment play no
            // part.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var sourceUri))
            {
                return false;
            }

            try
            {
                return string.Equals(NormalizeOrigin(sourceUri), _allowedOrigin, StringComparison.OrdinalIgnoreCase);
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        private bool IsBugReportRoute(string? source)
        {
            // The origin must match first. Both paths are reduced to one leading slash with no
            // trailing slash and compared ignoring case, so route "bug-report" matches a page path
            // "/Bug-Report/".
            if (!IsAllowedOrigin(source) || !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri))
            {
                return false;
            }

            var expectedPath = "/" + _route.Trim('/');
            var actualPath = "/" + sourceUri.AbsolutePath.Trim('/');
            return string.Equals(actualPath, expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeOrigin(string source)
        {
            // Unlike IsAllowedOrigin, this overload throws instead of returning false, because it
            // validates the configured URL in the constructor.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var sourceUri))
            {
                throw new UriFormatException("The configured app URL must be an absolute URI.");
            }

            return NormalizeOrigin(sourceUri);
        }

        private static string NormalizeOrigin(Uri uri)
        {
            // Schemes other than HTTP and HTTPS throw, which callers that check sources treat as a
            // mismatch.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new UriFormatException("The configured app URL must use HTTP or HTTPS.");
            }

            var port = uri.IsDefaultPort ? -1 : uri.Port;
            return uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (port > 0 ? ":" + port : string.Empty);
        }

        private static void OpenExternalUri(string? uri)
        {
            // Blank input, non-absolute URIs and schemes other than HTTP and HTTPS are dropped
            // without opening anything. Launch failures are logged.
            if (string.IsNullOrWhiteSpace(uri))
            {
                return;
            }

            try
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
                    (!string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = target.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to open external navigation", ex);
            }
        }

        private bool TryHandleBugReportSubmitted(string message)
        {
            try
            {
                // Text that cannot be parsed returns false so the next handler can try it, and so
                // does a missing or different type. Any other exception, including one thrown by a
                // BugReportSubmitted subscriber, is logged and counted as handled.
                var json = JObject.Parse(message);
                var type = json["type"]?.Value<string>();
                if (!string.Equals(type, "bugReportSubmitted", StringComparison.Ordinal))
                {
                    return false;
                }

                var reportId = json["reportId"]?.Value<string>();
                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][BugReport] Submission acknowledged reportId={reportId ?? "<none>"}");
                BugReportSubmitted?.Invoke(reportId);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][BugReport] Failed to process submission acknowledgement",
                    ex);
                return true;
            }
        }
        private bool TryHandleTestReportContextRequest(string message)
        {
            try
            {
                // Answers "requestTestReportContext" with a "testReportContext" message built from
                // the app version. It returns false on text that cannot be parsed or on another
                // type, and a failure after matching is logged and counted as handled.
                var json = JObject.Parse(message);
                var type = json["type"]?.Value<string>();
                if (!string.Equals(type, "requestTestReportContext", StringComparison.Ordinal))
                {
                    return false;
                }

                var response = new JObject
                {
                    ["type"] = "testReportContext",
                    ["payload"] = DesktopTestReportContextFactory.BuildPayload(
                        EnvironmentManager.Instance.Version,
                        null)
                };

                webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestReport] Posted desktop context");
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[DesktopHost][TestReport] Failed to post desktop context",
                    ex);
                return true;
            }
        }

        private async System.Threading.Tasks.Task<bool> TryHandleTestingFilesHostMessageAsync(string message)
        {
            JObject json;
            try
            {
                // The message is parsed once and dispatched on its type. Unknown types return
                // false so the message continues to the sign-in and auth handling.
                json = JObject.Parse(message);
            }
            catch (JsonException)
            {
                return false;
            }

            var type = json["type"]?.Value<string>();
            if (string.Equals(type, "requestTestingFilesHostContext", StringComparison.Ordinal))
            {
                var response = new JObject
                {
                    ["type"] = "testingFilesHostContext",
                    ["payload"] = _testingFilesBridge.BuildContextPayload()
                };
                webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Formatting.None));
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Posted host context");
                return true;
            }

            if (string.Equals(type, "enrollAutomationWorker", StringComparison.Ordinal))
            {
                // A payload that is not a JSON object reaches the bridge as null. The requestId is
                // echoed so the page can pair the reply with its request.
                var result = _testingFilesBridge.EnrollAutomationWorker(json["payload"] as JObject);
                var enrollResponse = new JObject
                {
                    ["type"] = "automationWorkerEnrollmentResult",
                    ["requestId"] = json["requestId"]?.Value<string>(),
                    ["payload"] = result
                };
                webView.CoreWebView2.PostWebMessageAsJson(enrollResponse.ToString(Formatting.None));
                return true;
            }

            if (!string.Equals(type, "testTestingFilesInCivil", StringComparison.Ordinal))
            {
                return false;
            }

            // The requestId is read before launching, so it is echoed even when the download or
            // launch fails.
            var requestId = json["requestId"]?.Value<string>();
            JObject launchResult;
            try
            {
                launchResult = await _testingFilesBridge
                    .DownloadAndLaunchAsync(json["payload"] as JObject)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][TestingFiles] Failed to open testing file", ex);
                launchResult = new JObject
                {
                    ["status"] = "error",
                    ["message"] = ex.Message
                };
            }

            var launchResponse = new JObject
            {
                ["type"] = "testingFilesCivilTestResult",
                ["requestId"] = requestId,
                ["payload"] = launchResult
            };

            webView.CoreWebView2.PostWebMessageAsJson(launchResponse.ToString(Formatting.None));
            return true;
        }

        // Window chrome handlers

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button press drags the window, standing in for a system title bar.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // All window commands are always enabled.
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            // When maximized, the window gets an 8-unit border and shows Restore instead of
            // Maximize. Every other state removes the border and swaps the buttons back.
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }
    }
}
