/*
 * Hosts a WebView2 page inside a Civil 3D view: it turns a modal path into a full URL, initializes
 * and navigates the browser, and routes JSON messages from the page into CAD commands, palette
 * changes, telemetry and the hosted view model. The constructor resolves the URL and security mode
 * and wires the message handler, and OnLoadedAsync then initializes and navigates. Messages are
 * parsed on the WebView callback and re-run in the AutoCAD application context. The page's close
 * request, CloseWindow and the host's window-closed event all pass through once-only flags into
 * Dispose. A static pending workflow, armed by Submit, is shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Base;
using System.Runtime.InteropServices;
using System.Threading;
using LORDETEC.Civil3D.Common.Commands.Production;
using Commands.Production;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using System.ComponentModel;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// One instance exists per hosted view. It is registered with WebViewManager in the constructor
    /// and unregistered in Dispose or the finalizer, and it remembers the CAD document session that
    /// was active at creation so that later messages can be refused once that session stops being
    /// current.
    /// </summary>
    public class WebView2ViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Built after the URI is resolved, because its security mode comes from the matched modal.
        /// OnLoadedAsync awaits it, and Dispose calls its emergency cleanup before the control is
        /// torn down.
        /// </summary>
        private readonly WebViewInitializer _webViewInitializer;
        private readonly WebView2ErrorLogger _errorLogger;
        private readonly WebView2InitLogger _logger;
        /// <summary>
        /// The hosted form's view model. It receives saves, resets, the raw text of every message
        /// that is forwarded, and decides the type-specific teardown, such as stopping the live
        /// layer sync for the wizard or cancelling graph approval.
        /// </summary>
        private readonly ViewModelBase _viewModel;
        /// <summary>
        /// The document session captured at construction. Every message is checked against it in
        /// the application context, and Dispose cancels any graph approval held for this session.
        /// </summary>
        private readonly CadDocumentSession _originSession;
        private readonly FrameworkElement _hostView;
        /// <summary>
        /// Null when no registered modal matches the path. In that case _currentUri stays empty,
        /// OnLoadedAsync returns without navigating, and the security mode falls back to
        /// LegacyInterop.
        /// </summary>
        private Modal _modal;
        private string _pathName;
        private WebView2 _webView;
        /// <summary>
        /// Full navigation URL: the base URL joined with the path, plus the query flags that
        /// InitializeUri appends. It stays null when the URI could not be built.
        /// </summary>
        private string _currentUri;
        /// <summary>
        /// Read by callers after close to learn whether the user cancelled. CloseWindow,
        /// HandleWebClose and HandleWebSubmit assign it, and HandleWindowClosed sets it to true
        /// when _closeShouldCancel is still set.
        /// </summary>
        public bool Cancelled = false;
        private EnvironmentManager _environmentManager;
        /// <summary>
        /// Set once under _disposalLock by Dispose(bool). The message and submit handlers also
        /// force it to true when an ObjectDisposedException escapes, so that later handlers which
        /// check the flag stop early.
        /// </summary>
        private volatile bool _disposed = false;
        /// <summary>
        /// Once-only guard for the native close request. It is cleared again only when the fallback
        /// Dispose throws before disposal has completed, so a later request can retry.
        /// </summary>
        private bool _windowCloseRequestedHandled = false;
        /// <summary>
        /// Once-only guard for HandleWindowClosed. Like the close-request flag, it is reset only
        /// when the dispose that follows fails without completing.
        /// </summary>
        private bool _windowClosedHandled = false;
        /// <summary>
        /// Ensures that WindowClosing subscribers hear exactly one notification, whichever close
        /// path runs first.
        /// </summary>
        private bool _windowClosingNotified = false;
        /// <summary>
        /// Cached so that the same delegate instance can later be removed from WebMessageReceived.
        /// A fresh method-group conversion would be a different delegate and could not be
        /// unsubscribed.
        /// </summary>
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _webMessageReceivedHandler;
        /// <summary>
        /// Guards the static pending-workflow fields. Because those fields are static, one Submit
        /// from any instance replaces whatever workflow was pending for every other instance.
        /// </summary>
        private static readonly object _pendingLock = new object();
        /// <summary>
        /// Work deferred by Submit until the progress page reports ProgressReady or the fallback
        /// timer fires. Whichever runs first takes it and nulls it, so it runs at most once.
        /// </summary>
        private static Action _pendingProgressWorkflow;
        private static System.Windows.Threading.Dispatcher _pendingProgressDispatcher;
        /// <summary>
        /// A one-shot timer armed with ProgressReadyFallbackMs. It runs the pending workflow with
        /// reason "fallback-timeout" if ProgressReady never arrives, and is disposed as soon as
        /// either path runs.
        /// </summary>
        private static System.Threading.Timer _pendingProgressFallbackTimer;
        /// <summary>
        /// Message types that emit a "plugin_web_message_received" telemetry event before they are
        /// dispatched. Matching ignores case, so "submit" counts as well as "Submit".
        /// </summary>
        private static readonly HashSet<string> _highValueMessageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ProceedTo2D",
            "ProceedTo2DAnyway",
            "ProceedTo3D",
            "ProceedTo3DAnyway",
            "ProceedToGradingAnyway",
            "ContinueToReview",
            "Run2D",
            "Run3D",
            "RunPreFileCheck",
            "RunPreFileCheckFromHoldUp",
            "ShowPreFileCheckHoldUp",
            "DismissPreFileCheckDefect",
            "OpenGrading",
            "Cancel",
            "CancelProcess",
            "ProgressReady",
            "Submit",
            "Reprocess"
        };
        /// <summary>
        /// Delay in milliseconds before a deferred progress workflow runs without waiting for
        /// ProgressReady. For example, if Submit arms the timer and no ProgressReady arrives within
        /// 5000 ms, the workflow runs from the timer callback.
        /// </summary>
        private const int ProgressReadyFallbackMs = 5000;
        /// <summary>
        /// Starts true and becomes false only when OnLoadedAsync begins initialization. Until then
        /// CloseWindow returns immediately and incoming messages other than the sign-in ones are
        /// skipped.
        /// </summary>
        private bool _isClosed = true;
        // Add a lock object for thread-safe disposal
        private readonly object _disposalLock = new object();

        /// <summary>
        /// Cancelled inside Dispose. It aborts an in-flight browser initialization, stops the
        /// navigation that would follow it, and is passed to the browser sign-in handler.
        /// </summary>
        private readonly CancellationTokenSource _initializationCancellation = new CancellationTokenSource();
        /// <summary>
        /// Decides whether HandleWindowClosed marks the run as cancelled. It starts true,
        /// CloseWindow overwrites it with its argument, and a native close request copies the
        /// current Cancelled value into it.
        /// </summary>
        private bool _closeShouldCancel = true;

        #endregion

        #region Constructors

        /// <summary>
        /// The order matters here. The URI must be resolved before the WebViewInitializer is built,
        /// because ResolveSecurityMode reads the _modal that InitializeUri sets, and the message
        /// handler is attached last. Any failure is logged and rethrown, so a half-built instance
        /// is not returned.
        /// </summary>
        public WebView2ViewModel(FrameworkElement hostView, ViewModelBase baseViewModel, string path)
        {
            try
            {
                _hostView = hostView ?? throw new ArgumentNullException(nameof(hostView));
                _viewModel = baseViewModel ?? throw new ArgumentNullException(nameof(baseViewModel));
                _pathName = path ?? throw new ArgumentNullException(nameof(path));
                // Captures whichever document is active at construction. Later messages act only
                // while this session is still current, even if the user switches drawings.
                _originSession = CadCommandGate.GetSession(Managers.DocumentManager.ActiveDocument);
                _environmentManager = EnvironmentManager.Instance;
                _logger = LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance;

                _logger.LogMessage("Initializing WebView2ViewModel");

                // The host view must contain an element named "webView". Without it construction
                // fails here, before registration or any event wiring takes place.
                _webView = (WebView2)_hostView.FindName("webView");
                if (_webView == null)
                {
                    throw new InvalidOperationException("WebView2 control not found in host view");
                }

                // Registers before any further step can throw. A failure later in the constructor
                // still leaves the instance registered, and only the finalizer would unregister
                // it.
                LORDETEC.Civil3D.Common.Managers.WebViewManager.RegisterWebView(this);

                // Wire NavigationCompleted in constructor to guarantee it's called
                _webView.NavigationCompleted += WebView_NavigationCompleted;
                _logger.LogMessage("NavigationCompleted event handler wired up in constructor");

                // Browser errors are written to WebView2Errors.log under the user's roaming
                // application data folder.
                _errorLogger = new WebView2ErrorLogger(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebView2Errors.log"));

                InitializeUri();

                // Passes the modal found by InitializeUri. When no modal matched, it passes null
                // and the initializer gets LegacyInterop.
                _webViewInitializer = new WebViewInitializer(_webView, _environmentManager.IsDevelopment, ResolveSecurityMode(_modal));

                // InitializeEvents removes any earlier subscriptions before adding its own, so
                // calling it again does not duplicate message handling.
                InitializeEvents();

                _logger.LogMessage("WebView2ViewModel initialization completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to initialize WebView2ViewModel", ex);
                throw;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the hosted view model. The message switch reads it to choose host-specific
        /// behaviour, such as wizard forwarding or the Submit workflow.
        /// </summary>
        public ViewModelBase ViewModel => _viewModel;
        public Modal Modal => _modal;
        public WebView2 WebViewControl => _webView;

        public string PathName { get => _pathName; set => _pathName = value; }
        public string TabName { get; set; }

        /// <summary>
        /// Read from the environment manager on every access, so a change to EnvironmentManager
        /// changes the base URL used by any later call to InitializeUri.
        /// </summary>
        private string _baseUrl => _environmentManager.GetUrl();
        public bool IsClosed => _isClosed;

        public EnvironmentManager EnvironmentManager { get => _environmentManager; set => _environmentManager = value; }

        /// <summary>
        /// Reads the flag under the same lock that Dispose uses, so a caller never sees a value
        /// that is only partly updated while disposal starts.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                lock (_disposalLock)
                {
                    return _disposed;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Declared with new, so it is a separate event from any same-named base member. It is
        /// raised only through NotifyWindowClosingOnce.
        /// </summary>
        public new event EventHandler<EventArgs> WindowClosing;
        /// <summary>
        /// Raised only for successful navigations. A failed navigation is logged and subscribers
        /// are not told.
        /// </summary>
        public event EventHandler<EventArgs> NavigationCompleted;

        #endregion
        #region Public Methods

        /// <summary>
        /// Must be called after construction for the page to appear. It marks the view open,
        /// initializes the browser through the initializer using the cancellation token, then
        /// attaches the CoreWebView2 handlers and sets Source. A cancellation caused by Dispose is
        /// logged and swallowed; any other failure is logged and rethrown.
        /// </summary>
        public async Task OnLoadedAsync()
        {
            // Empty when InitializeUri matched no modal or returned early. The view then stays
            // closed and blank.
            if (string.IsNullOrEmpty(_currentUri))
            {
                WebView2InitLogger.Instance.LogMessage("OnLoaded called with empty URI");
                return;
            }

            try
            {
                WebView2InitLogger.Instance.LogMessage("Starting WebView2 initialization");
                // Cleared before the first await, so CloseWindow and message handling become
                // active even while initialization is still in progress.
                _isClosed = false;

                // Ensure any previously registered handlers are removed before reattaching
                _webView.CoreWebView2InitializationCompleted -= WebView_CoreWebView2InitializationCompleted;
                // The remove-then-add pair keeps exactly one subscription when OnLoadedAsync runs
                // more than once on the same control.
                _webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

                // Helper handles environment creation and initialization
                await _webViewInitializer.InitializeAsync(_modal, _initializationCancellation.Token);

                // Guard against disposal that may have occurred during awaits
                if (IsDisposed || _initializationCancellation.IsCancellationRequested)
                {
                    _logger.LogMessage("Skipping post-initialization navigation because the WebView2 view was closed");
                    return;
                }

                // Called here and also from the InitializationCompleted handler. Both paths
                // unsubscribe before subscribing, so whichever runs second leaves a single
                // WindowCloseRequested handler.
                AttachCoreWebView2Handlers();

                WebView2InitLogger.Instance.LogMessage($"Navigating to URI: {_currentUri}");
                // Checked a second time because Dispose may run on another thread between the
                // handler attachment and the navigation.
                if (IsDisposed || _initializationCancellation.IsCancellationRequested)
                {
                    _logger.LogMessage("Skipping URI navigation because the WebView2 view was closed");
                    return;
                }
                // Setting Source starts the navigation, and WebView_NavigationCompleted reports
                // its outcome.
                _webView.Source = new Uri(_currentUri);
            }
            catch (OperationCanceledException) when (_initializationCancellation.IsCancellationRequested || IsDisposed)
            {
                _logger.LogMessage("WebView2 initialization canceled because the view was closed");
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"Failed to initialize WebView2", ex);
                throw;
            }
        }

        /// <summary>
        /// Wired in the constructor so that it catches the first navigation started by
        /// OnLoadedAsync. Exceptions thrown by subscribers are logged rather than propagated into
        /// the WebView callback.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    _logger.LogMessage($"Navigation completed successfully to {_currentUri}");
                    // Raise public event for subscribers (modal manager or host)
                    NavigationCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _logger.LogMessage($"Navigation failed: {e.WebErrorStatus}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error in navigation completed handler", ex);
            }
        }

        /// <summary>
        /// Attaches the close handler as soon as the core is ready. A failed initialization is only
        /// logged; OnLoadedAsync sees the failure through its own await.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    _logger.LogMessage("CoreWebView2 initialization completed successfully");
                    AttachCoreWebView2Handlers();
                }
                else
                {
                    _logger.LogMessage($"CoreWebView2 initialization failed: {e.InitializationException}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error in CoreWebView2 initialization completed handler", ex);
            }
        }

        /// <summary>
        /// Does nothing until CoreWebView2 exists, which is why it is called again after
        /// initialization completes. Any error is logged and not rethrown.
        /// </summary>
        private void AttachCoreWebView2Handlers()
        {
            try
            {
                var coreWebView = _webView?.CoreWebView2;
                if (coreWebView == null)
                {
                    return;
                }

                // Without this setting the page's postMessage calls would not raise
                // WebMessageReceived, and no message types would reach this class.
                coreWebView.Settings.IsWebMessageEnabled = true;

                // Use X (close) button via WebMessage (window.postMessage) + WindowCloseRequested.
                // Do NOT inject window.close() — that often never raises WindowCloseRequested,
                // so the palette stays open while only CloseWindowForUser closes.
                coreWebView.WindowCloseRequested -= OnWindowCloseRequested;
                coreWebView.WindowCloseRequested += OnWindowCloseRequested;

                _logger.LogMessage("Subscribed to WindowCloseRequested event");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error subscribing to CoreWebView2 events", ex);
            }
        }

        /// <summary>
        /// Handles the page's own close request. It runs at most once per instance, notifies
        /// WindowClosing, then queues Dispose on the host dispatcher instead of disposing inside
        /// the COM callback. If queuing fails, it disposes directly, and if that also fails the
        /// guard is reset so that a later request can try again.
        /// </summary>
        private void OnWindowCloseRequested(object sender, object e)
        {
            _logger.LogMessage("WindowCloseRequested event received");
            LogLifecycleBreadcrumb("WindowCloseRequested.Received");

            // The check and the set happen under one lock, so two close requests arriving together
            // cannot both proceed to disposal.
            lock (_disposalLock)
            {
                if (_disposed || _windowCloseRequestedHandled)
                {
                    _logger.LogMessage("WindowCloseRequested ignored because disposal is already in progress");
                    return;
                }

                _windowCloseRequestedHandled = true;
            }

            // X button / native close request. Only treat as user-cancel when this host
            // explicitly configured cancel-on-close (e.g. Bug Report modal). Wizard/grading
            // must never be marked cancelled — that would block graph inspect,
            // entity inspect, and forwarded grading commands.
            _closeShouldCancel = Cancelled;
            NotifyWindowClosingOnce("WindowCloseRequested");

            // Defer disposal to a background dispatcher tick rather than synchronous Dispose()
            // inside this native COM callback. Shorter reentrant COM teardown matters when the
            // webview is still navigated to the hosted React app (after wizard form submit).
            // Do NOT disable Dispose during WindowCloseRequested: handling may run after status "closed"
            // while cleanup must still complete when the user hits Close, not only when HandleWindowClosed wins.
            try
            {
                // Prefers the host view's dispatcher. CurrentDispatcher is used only when there is
                // no host view, and it belongs to whichever thread is running this callback.
                var dispatcher = _hostView?.Dispatcher
                    ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

                // Background priority lets the current COM callback return first. The IsDisposed
                // check inside the lambda covers the case where HandleWindowClosed disposed the
                // instance in the meantime.
                dispatcher.BeginInvoke((Action)(() =>
                {
                    LogLifecycleBreadcrumb("WindowCloseRequested.DeferredDispose");
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error scheduling deferred dispose from WindowCloseRequested", ex);

                // Best-effort fallback: if scheduling fails, still attempt dispose
                try
                {
                    LogLifecycleBreadcrumb("WindowCloseRequested.FallbackDispose");
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }
                catch (Exception disposeEx)
                {
                    _logger.LogMessage("Error during fallback dispose from WindowCloseRequested", disposeEx);
                    // Only a disposal that did not complete re-arms the guard. If Dispose had
                    // already set _disposed before throwing, the flag stays set and further
                    // requests are ignored.
                    lock (_disposalLock)
                    {
                        if (!_disposed)
                        {
                            _windowCloseRequestedHandled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds _currentUri from the path and fills in the matched modal. As a side effect it may
        /// start a wizard session and records the active plugin session for activity tracking.
        /// Missing input or no matching modal returns with _currentUri unset, while other
        /// exceptions are logged and rethrown to the constructor.
        /// </summary>
        private void InitializeUri()
        {
            try
            {
                _logger.LogMessage($"Initializing URI for path: {_pathName}");

                // A null path is rejected in the constructor, so only an empty string reaches this
                // branch.
                if (string.IsNullOrEmpty(_pathName))
                {
                    _logger.LogMessage("ERROR: _pathName is null or empty");
                    return;
                }

                // This instance is never used afterwards; matching reads the static
                // ModalManager.All list.
                var modalManager = new ModalManager();

                // First, normalize the input path
                var normalizedPath = _pathName.Trim('/');

                // Ensure Wizard session starts when opening wizard path. Guard against
                // dev builds where a prior wizard session leaked and never cleared.
                // Auto-start only when no session is already in progress; then the new
                // modal inherits the wizard-local enforcement behavior like other forms.
                if (normalizedPath.StartsWith("wizard", StringComparison.OrdinalIgnoreCase))
                {
                    // Uses the active MDI document at this moment, which may differ from the
                    // session captured in _originSession if focus moved.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                    // Only reset on a fresh wizard entry (no session yet). Never clear on
                    // modal/WebView reinit — that would drop CFB_E2E_WIZARD_LIGHT_REVIEW.
                    if (WizardStateService.GetWizardSessionId(doc) == null)
                    {
                        WizardStateService.StartWizardSession(doc);
                    }
                }

                // Try to find exact match first, then try to match partial paths
                _modal = ModalManager.All.FirstOrDefault(m =>
                    string.Equals(m.Path.Trim('/'), normalizedPath, StringComparison.OrdinalIgnoreCase) ||
                    normalizedPath.StartsWith(m.Path.Trim('/') + "/", StringComparison.OrdinalIgnoreCase));

                // Matching is case-insensitive and accepts an exact path or a child path. For
                // example, "/Wizard/2d-checks/site/" trims to "Wizard/2d-checks/site" and matches
                // a modal whose path is "wizard" through the "wizard/" prefix. The first match in
                // ModalManager.All wins.
                if (_modal == null)
                {
                    _logger.LogMessage($"ERROR: No modal found for path: {_pathName}");
                    return;
                }

                // Base URL should be just the base domain
                string baseUrl = $"{_baseUrl.TrimEnd('/')}/";

                // Get the actual path from modal
                string fullPath = normalizedPath.TrimStart('/');

                // E2E / headless bootstrap only: skip lot-block-v1 in low-memory sandboxes.
                // Production defaults remain unchanged when CFB_E2E_WEBVIEW2_PORT is unset.
                var e2eWebView2Port = Environment.GetEnvironmentVariable("CFB_E2E_WEBVIEW2_PORT");
                // Applies only when the E2E port variable is set and the path equals the lot-block
                // grading modal path exactly. Sync mode "powersync" selects "lot-block-v3"; any
                // other value, including unset, selects "lot-block-v2".
                if (!string.IsNullOrWhiteSpace(e2eWebView2Port) &&
                    string.Equals(fullPath, ModalManager.LotBlockGrading.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // This replaces only the relative path. The modal already matched keeps its
                    // own name and security mode.
                    fullPath = string.Equals(
                        Environment.GetEnvironmentVariable("CFB_E2E_LOT_BLOCK_SYNC_MODE"),
                        "powersync",
                        StringComparison.OrdinalIgnoreCase)
                        ? "lot-block-v3"
                        : "lot-block-v2";
                }

                // Construct the final URI properly using URI joining
                _currentUri = new Uri(new Uri(baseUrl), fullPath).ToString();

                _logger.LogMessage($"Base URL: {baseUrl}");
                _logger.LogMessage($"Clean Path: {fullPath}");

                // Add WebSocket URL to URI if needed
                if (string.Equals(fullPath, "progress", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fullPath, "layer-review", StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith("lot-block", StringComparison.OrdinalIgnoreCase) ||
                    normalizedPath.StartsWith("wizard", StringComparison.OrdinalIgnoreCase))
                {
                    // Reading Server is kept for its side effect of starting the WebSocket server
                    // before its listener URL is read. The escaped URL lets these pages connect
                    // for live progress.
                    var server = global::Core.WebSocketServerManager.Server; // ensure server has started
                    var wsUrl = global::Core.WebSocketServerManager.ListenerUrl;
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?") +
                                  $"webSocketUrl={Uri.EscapeDataString(wsUrl)}";
                }

                // Each appended flag checks for an existing "?". For example, a wizard path
                // carrying "?reviewIssues=1" gets "&webSocketUrl=…&cfbE2E=1" rather than a second
                // question mark.
                if (!string.IsNullOrWhiteSpace(e2eWebView2Port))
                {
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?") + "cfbE2E=1";
                }

                // Set only when the hosted view model implements the hold-up interface and already
                // holds a decision, so the page can open in its blocked state.
                if (_viewModel is IPreFileCheckHoldUpViewModel preFileCheckHoldUp
                    && preFileCheckHoldUp.PreFileCheckDecision != null)
                {
                    _currentUri += (_currentUri.Contains("?") ? "&" : "?") + "preFileCheckBlocked=1";
                }

                // Storing the URL and view model on the shared modal instance makes them visible
                // to other code that reads the same modal.
                _modal.Url = _currentUri;
                _modal.ViewModel = _viewModel;

                _logger.LogMessage($"URI initialized successfully: {_currentUri}");

                string activeDrawing = null;
                string activeDrawingId = null;
                try
                {
                    var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                    activeDrawing = activeDoc?.Name;
                    // Use the same drawing_id resolution as analytics so plugin_activity_events
                    // stays linked to a stable persisted id across save/rename.
                    activeDrawingId = PersistentFileIdService.GetPersistentFileId(activeDoc);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Failed to read active drawing name", ex);
                }

                // The drawing name and id stay null if reading the active document fails. The
                // activity session is still recorded with the path and modal name.
                PluginActivityTracker.SetActiveSession(fullPath, _modal.Name, activeDrawing, activeDrawingId);
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Failed to initialize URI: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Picks the WebView security mode from the modal's own path, not from the requested child
        /// path. For example, a request for "wizard/3d-checks/site-configuration" matches the modal
        /// "wizard", so it gets SecureHosted. Paths not in the list, and a missing modal or path,
        /// fall back to LegacyInterop.
        /// </summary>
        private static WebViewSecurityMode ResolveSecurityMode(Modal modal)
        {
            if (modal == null || string.IsNullOrWhiteSpace(modal.Path))
            {
                return WebViewSecurityMode.LegacyInterop;
            }

            // The path is trimmed of slashes and lowercased before the switch, so "/Progress/"
            // selects the same mode as "progress".
            switch (modal.Path.Trim('/').ToLowerInvariant())
            {
                case "login":
                case "account":
                case "settings":
                case "progress":
                case "layer-review":
                case "lot-block":
                case "bug-report":
                case "2d-hold-up":
                case "grading-prep-review":
                case "2d-3d-hold-up":
                case "pre-2d-hold-up":
                case "wizard":
                    return WebViewSecurityMode.SecureHosted;
                default:
                    return WebViewSecurityMode.LegacyInterop;
            }
        }

        /// <summary>
        /// Drops any deferred Submit workflow without running it. The wizard host uses this on
        /// ProgressReady so that a workflow armed elsewhere does not fire into the wizard.
        /// </summary>
        private static void ClearPendingProgressWorkflow()
        {
            lock (_pendingLock)
            {
                _pendingProgressWorkflow = null;
                _pendingProgressDispatcher = null;
            }
            // Disposing the timer stops a fallback run that has not started yet;
            // ClearPendingProgressWorkflow also nulls the workflow first, so a late timer tick
            // finds nothing to run.
            _pendingProgressFallbackTimer?.Dispose();
            _pendingProgressFallbackTimer = null;
        }

        /// <summary>
        /// Uses the dispatcher held in the shared static field; the two-argument overload handles
        /// the rest.
        /// </summary>
        private static void RunPendingProgressWorkflow(string reason)
        {
            RunPendingProgressWorkflow(reason, _pendingProgressDispatcher);
        }

        /// <summary>
        /// Takes the workflow and clears the shared slot under the lock, so a ProgressReady message
        /// and a timer tick racing each other run the workflow once at most. The timer is disposed
        /// on every call. Nothing runs if no workflow is pending or the dispatcher is null.
        /// </summary>
        private static void RunPendingProgressWorkflow(string reason, System.Windows.Threading.Dispatcher dispatcher)
        {
            Action run = null;
            lock (_pendingLock)
            {
                run = _pendingProgressWorkflow;
                _pendingProgressWorkflow = null;
                _pendingProgressDispatcher = null;
            }

            // This runs on every call, including the timer's own callback, so the one-shot timer
            // is released after it fires.
            _pendingProgressFallbackTimer?.Dispose();
            _pendingProgressFallbackTimer = null;

            // A second trigger reaches this point with run null. For example, the timer fires at
            // 5000 ms and a late ProgressReady then returns here without doing anything.
            if (run == null || dispatcher == null)
            {
                return;
            }

            // Only the timeout path is reported, so telemetry counts how often the progress page
            // failed to report readiness in time.
            if (string.Equals(reason, "fallback-timeout", StringComparison.OrdinalIgnoreCase))
            {
                var fallbackData = PluginTelemetryContextFactory.Create();
                fallbackData["reason"] = reason;
                CaptureTelemetrySafe("plugin_progress_fallback_triggered", fallbackData);
            }

            // Queued at Background priority on the progress view's dispatcher. The workflow then
            // queues its own work, so it runs after the palette has had a chance to render.
            dispatcher.BeginInvoke(() => run(), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Swallows every exception, so a telemetry failure never breaks message handling or the
        /// progress workflow.
        /// </summary>
        private static void CaptureTelemetrySafe(string eventName, Dictionary<string, object> properties)
        {
            try
            {
                PluginTelemetry.Capture(eventName, properties);
            }
            catch
            {
                // Telemetry must not impact plugin UX.
            }
        }

        /// <summary>
        /// The host's window-closed path. It runs once: it clears the activity session, applies the
        /// cancel flag, notifies WindowClosing, unhooks events, marks the modal closed, resets
        /// progress to the starting state, and finally disposes. Each step has its own try, so a
        /// failure in one does not skip the later steps.
        /// </summary>
        public void HandleWindowClosed(object sender, EventArgs e)
        {
            LogLifecycleBreadcrumb("HandleWindowClosed.Entry");

            // Runs before the duplicate guard, so the activity session is cleared even on a
            // repeated call.
            PluginActivityTracker.ClearActiveSession();

            var shouldDispose = false;

            try
            {
                // shouldDispose is set inside the lock, so only the first caller reaches disposal
                // in the finally block.
                lock (_disposalLock)
                {
                    if (_windowClosedHandled)
                    {
                        _logger.LogMessage("Window closed handling already completed, skipping duplicate invocation");
                        return;
                    }

                    _windowClosedHandled = true;
                    shouldDispose = true;
                }

                // Only upgrades Cancelled to true and never resets it. A submit, which sets both
                // fields to false, therefore leaves the run uncancelled.
                if (_closeShouldCancel)
                {
                    Cancelled = true;
                }
                NotifyWindowClosingOnce("HandleWindowClosed");

                try
                {
                    // The live layer sync is stopped only for wizard hosts; other hosts leave it
                    // running.
                    if (_viewModel is WizardViewModel)
                    {
                        ProjectLayersLiveSyncService.Instance.Stop();
                    }

                    RemoveEvents();

                    if (_modal != null)
                    {
                        _modal.IsOpen = false;
                    }
                }
                catch (Exception innerEx)
                {
                    _logger.LogMessage("Error during HandleWindowClosed event cleanup", innerEx);
                }

                // Set before the progress reset, so any message arriving during reset is already
                // skipped by the closed check.
                _isClosed = true;

                // reset process to 0
                try
                {
                    // Tells any connected progress page to return to its idle state.
                    global::Core.WebSocketServerManager.Server?.SendProgress("Ready to start");
                }
                catch (Exception progressEx)
                {
                    _logger.LogMessage("Error sending ready progress during HandleWindowClosed", progressEx);
                }

                try
                {
                    // ResetProgress is marshalled to the progress dispatcher when the caller is on
                    // another thread. When ProgressProcess.Instance is null, the comparison is not
                    // false and the null-conditional call in the else branch does nothing.
                    if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
                    {
                        ProgressProcess.Instance.Dispatcher.InvokeAsync(() => ProgressProcess.Instance?.ResetProgress());
                    }
                    else
                    {
                        ProgressProcess.Instance?.ResetProgress();
                    }
                }
                catch (Exception progressEx)
                {
                    _logger.LogMessage("Error resetting progress during HandleWindowClosed", progressEx);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during window closed handling", ex);
                _isClosed = true;
            }
            finally
            {
                // Skipped when Dispose already ran. For example, Dispose closing a still-open
                // window can lead back here through the host's close wiring, and the IsDisposed
                // check then prevents a second disposal.
                if (shouldDispose && !IsDisposed)
                {
                    try
                    {
                        Dispose();
                    }
                    catch (Exception disposeEx)
                    {
                        _logger.LogMessage("Error disposing after window close handling", disposeEx);

                        // The guard is cleared only if disposal did not complete, allowing a later
                        // close to retry the cleanup.
                        lock (_disposalLock)
                        {
                            if (!_disposed)
                            {
                                _windowClosedHandled = false;
                            }
                        }
                    }
                }

                LogLifecycleBreadcrumb("HandleWindowClosed.Exit");
            }
        }

        /// <summary>
        /// The flag is set and the handlers are captured under the lock, then the handlers are
        /// invoked outside it. This keeps subscriber code out of the lock and prevents a second
        /// close path from notifying again.
        /// </summary>
        private void NotifyWindowClosingOnce(string source)
        {
            EventHandler<EventArgs> handlers;

            lock (_disposalLock)
            {
                if (_windowClosingNotified)
                {
                    _logger.LogMessage($"WindowClosing notification already sent, skipping duplicate from {source}");
                    return;
                }

                _windowClosingNotified = true;
                handlers = WindowClosing;
            }

            if (handlers == null)
            {
                _logger.LogMessage($"No WindowClosing subscribers to notify from {source}");
                return;
            }

            // Each subscriber is called separately, so an exception from one is logged and the
            // rest are still notified.
            foreach (EventHandler<EventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"Error raising WindowClosing event from {source}", ex);
                }
            }

            _logger.LogMessage($"WindowClosing event raised from {source}");
        }

        /// <summary>
        /// Closes the view programmatically. cancelOnly true records the close as a cancel, and
        /// false records it as a completion. A WPF Window is closed directly and its close event is
        /// expected to drive HandleWindowClosed; any other host element calls HandleWindowClosed at
        /// once. If Close throws, HandleWindowClosed runs as a fallback.
        /// </summary>
        public void CloseWindow(bool cancelOnly = true)
        {
            LogLifecycleBreadcrumb("CloseWindow.Entry");
            // A view that was never loaded, or has already closed, is left untouched.
            if (_isClosed) return;

            try
            {
                // Both fields are written before closing, so the once-only HandleWindowClosed sees
                // the caller's intent. For example, CloseWindow(false) after a submit leaves
                // Cancelled false.
                _closeShouldCancel = cancelOnly;
                Cancelled = cancelOnly;
                if (_hostView is Window window)
                {
                    window.Close();
                }
                else
                {
                    HandleWindowClosed(_hostView, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during window close", ex);
                HandleWindowClosed(_hostView, EventArgs.Empty);
            }
            LogLifecycleBreadcrumb("CloseWindow.Exit");
        }

        /// <summary>
        /// Re-finds the control by name rather than using _webView, then clears all subscriptions
        /// before attaching the single cached message handler. It is called from the constructor;
        /// failures there are logged and rethrown.
        /// </summary>
        internal void InitializeEvents()
        {
            try
            {
                _logger.LogMessage("Initializing WebView2ViewModel events");
                var webControl = (WebView2)_hostView.FindName("webView");

                if (webControl == null)
                {
                    throw new InvalidOperationException("WebView2 control not found in host view");
                }

                // RemoveEvents also unhooks NavigationCompleted, which the constructor wired just
                // before this call and which is not re-added here.
                RemoveEvents();

                // Cache the handler so the same delegate can be removed later
                if (_webMessageReceivedHandler == null)
                {
                    _webMessageReceivedHandler = OnWebMessageReceived;
                }

                webControl.WebMessageReceived += _webMessageReceivedHandler;
                _logger.LogMessage("WebView2ViewModel events initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to initialize WebView2ViewModel events", ex);
                throw;
            }
        }

        /// <summary>
        /// Unhooks every handler this class attaches: messages, navigation, initialization and the
        /// native close request. Each removal is wrapped separately so that one failure does not
        /// block the others. Removal is skipped entirely when the host, the control, or its core is
        /// already gone. It never throws.
        /// </summary>
        internal void RemoveEvents()
        {
            LogLifecycleBreadcrumb("RemoveEvents.Entry");

            try
            {
                _logger.LogMessage("Removing WebView2ViewModel events");

                // _webView is nulled by Dispose, so a RemoveEvents call after disposal returns
                // here.
                if (_hostView == null || _webView == null)
                {
                    _logger.LogMessage("Host view or WebView is null, skipping event removal");
                    return;
                }

                WebView2 webControl = null;
                try
                {
                    webControl = (WebView2)_hostView.FindName("webView");
                }
                catch (Exception findEx)
                {
                    _logger.LogMessage("Error finding WebView control, skip event removal", findEx);
                    return;
                }

                // Touching a torn-down control can raise COM or disposed errors, so
                // IsWebViewDisposed is checked before any removal.
                if (webControl != null && !IsWebViewDisposed(webControl))
                {
                    // Remove custom handlers first
                    try
                    {
                        if (_webMessageReceivedHandler != null)
                        {
                            webControl.WebMessageReceived -= _webMessageReceivedHandler;
                        }
                        _logger.LogMessage("Removed this.OnWebMessageReceived handler");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing this.OnWebMessageReceived handler", ex);
                    }

                    try
                    {
                        webControl.NavigationCompleted -= WebView_NavigationCompleted;
                        _logger.LogMessage("Removed NavigationCompleted handler");
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogMessage("WebView disposed during NavigationCompleted event removal");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing NavigationCompleted handler", ex);
                    }

                    // CoreWebView2InitializationCompleted may not be subscribed if async init never runs
                    try
                    {
                        webControl.CoreWebView2InitializationCompleted -= WebView_CoreWebView2InitializationCompleted;
                        _logger.LogMessage("Removed CoreWebView2InitializationCompleted handler");
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogMessage("WebView disposed during CoreWebView2InitializationCompleted event removal");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error removing CoreWebView2InitializationCompleted handler", ex);
                    }

                    // Remove CoreWebView2 specific handlers if CoreWebView2 is still valid
                    try
                    {
                        // The close handler lives on the core rather than on the WPF control, so
                        // it is removed only when a core exists.
                        if (webControl.CoreWebView2 != null &&
                            !IsInvalidComObject(webControl.CoreWebView2))
                        {
                            try
                            {
                                webControl.CoreWebView2.WindowCloseRequested -= OnWindowCloseRequested;
                                _logger.LogMessage("Unsubscribed from WindowCloseRequested event");
                            }
                            catch (ObjectDisposedException)
                            {
                                _logger.LogMessage("WebView disposed during WindowCloseRequested event removal");
                            }
                            catch (InvalidComObjectException ex)
                            {
                                _logger.LogMessage("COM object already released: WindowCloseRequested", ex);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage("Error unsubscribing from WindowCloseRequested event", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error accessing CoreWebView2 during event removal", ex);
                    }
                }

                _logger.LogMessage("WebView2ViewModel events removed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to remove WebView2ViewModel events", ex);
            }

            LogLifecycleBreadcrumb("RemoveEvents.Exit");
        }

        /// <summary>
        /// Returns true for null or when the probe throws; otherwise the object counts as usable.
        /// </summary>
        private bool IsInvalidComObject(object comObject)
        {
            if (comObject == null) return true;

            try
            {
                // Try to access a property to check if the COM object is still valid
                var _ = Marshal.IsComObject(comObject);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Probes the control by reading Source and, when a core exists, DocumentTitle. Disposed,
        /// invalid-operation and COM failures count as disposed, and any other exception type
        /// counts as disposed too, except NullReferenceException. A null control also counts as
        /// disposed.
        /// </summary>
        private bool IsWebViewDisposed(WebView2 webView)
        {
            if (webView == null) return true;

            try
            {
                // Try to access a property to check if the WebView is still valid
                var _ = webView.Source;
                var coreWebView = webView.CoreWebView2;
                if (coreWebView != null)
                {
                    var __ = coreWebView.DocumentTitle;
                }
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return true;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (Exception ex)
            {
                // Some WebView2 accessor implementations can throw NullReferenceException
                // during teardown/re-init transitions; treat that as non-disposed.
                if (ex is NullReferenceException)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Writes one state line per lifecycle stage: thread id, closed, disposed, close-handled,
        /// and whether the control and its core exist. The disposed flag is read under the lock;
        /// the other flags are read without it. Logging failures are swallowed.
        /// </summary>
        private void LogLifecycleBreadcrumb(string stage)
        {
            try
            {
                bool disposedSnapshot;
                lock (_disposalLock)
                {
                    disposedSnapshot = _disposed;
                }

                var hasWebView = _webView != null;
                var hasCoreWebView2 = false;

                if (hasWebView)
                {
                    try
                    {
                        hasCoreWebView2 = _webView.CoreWebView2 != null;
                    }
                    catch
                    {
                        hasCoreWebView2 = false;
                    }
                }

                _logger.LogMessage(
                    $"WebView2Lifecycle[{stage}] thread={Thread.CurrentThread.ManagedThreadId} " +
                    $"isClosed={_isClosed} isDisposed={disposedSnapshot} " +
                    $"windowCloseHandled={_windowCloseRequestedHandled} hasWebView={hasWebView} hasCoreWebView2={hasCoreWebView2}");
            }
            catch
            {
                // Breadcrumb logging must never impact runtime behavior.
            }
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Runs the disposal core and suppresses finalization, so the finalizer's unregister call
        /// does not run for an instance that was disposed explicitly.
        /// </summary>
        public void Dispose()
        {
            LogLifecycleBreadcrumb("Dispose.Entry");
            Dispose(true);
            GC.SuppressFinalize(this);
            LogLifecycleBreadcrumb("Dispose.Exit");
        }

        /// <summary>
        /// Only the first caller proceeds; the flag is set and initialization is cancelled under
        /// the lock. The order is: release graph approval, emergency cleanup, close the window if
        /// open, unhook events, remove host objects, navigate to about:blank, detach and dispose
        /// the control, and unregister. Every stage catches its own errors so that later stages
        /// still run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            LogLifecycleBreadcrumb("DisposeCore.Entry");

            // Cancelling inside the lock means OnLoadedAsync, after any await, sees the request
            // together with the disposed flag and skips navigation.
            lock (_disposalLock)
            {
                if (_disposed) return;
                _disposed = true;
                _initializationCancellation.Cancel();
            }

            _logger.LogMessage($"Disposing WebView2ViewModel (disposing={disposing})");

            try
            {
                // Release a blocked graph approval for the originating document session.
                if (disposing)
                {
                    // Wizard and progress hosts can hold a graph approval for their originating
                    // session. Cancelling it releases that wait when the view goes away.
                    if (_viewModel is WizardViewModel
                        || _viewModel is ProgressViewModel
                        || _viewModel is LORDETEC.Civil3D.MVVM.ViewModels.ProgressBarViewModel)
                    {
                        GraphApprovalGate.CancelForSession(_originSession);
                    }
                }

                // First try emergency cleanup to prevent aggressive COM exceptions
                try
                {
                    _logger.LogMessage("Performing emergency cleanup");
                    // Runs before any managed teardown and regardless of the disposing flag.
                    _webViewInitializer?.EmergencyCleanup();
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error during emergency cleanup", ex);
                }

                if (disposing)
                {
                    _logger.LogMessage("Disposing managed resources");

                    // Close the window if it's still open
                    try
                    {
                        // By now _disposed is true, so a HandleWindowClosed triggered by this
                        // Close skips its own dispose step and does not recurse.
                        if (!_isClosed && _hostView is Window window)
                        {
                            _logger.LogMessage("Window still open, closing it");
                            window.Close();
                        }

                        // Remove event handlers
                        RemoveEvents();

                        // Clear references
                        _modal = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error disposing managed resources", ex);
                    }
                }

                // Clean up WebView2 - very important for COM objects
                try
                {
                    _logger.LogMessage("Cleaning up WebView2 COM references");

                    // Check if WebView is still valid before attempting cleanup operations
                    if (_webView != null && !IsWebViewDisposed(_webView))
                    {
                        try
                        {
                            var webView = _webView;
                            var hasCoreWebView2 = false;

                            try
                            {
                                // Host objects can be removed and the page blanked only while the
                                // core exists and is usable. Otherwise those steps are skipped and
                                // the control is still handed to the lifecycle helper.
                                if (webView.CoreWebView2 != null && !IsInvalidComObject(webView.CoreWebView2))
                                {
                                    try
                                    {
                                        _logger.LogMessage("Removing any host objects");

                                        // Common host object names we might have registered
                                        var hostObjectNames = new[] {
                                    "connection",
                                    "lotLinesType",
                                    "modelData",
                                    "WebAPI",
                                    "viewModel"
                                };

                                        // Remove host objects safely
                                        foreach (var name in hostObjectNames)
                                        {
                                            try
                                            {
                                                // Removing a name that was never registered is
                                                // expected to fail. Those COM errors are ignored so
                                                // that the remaining names are still tried.
                                                webView.CoreWebView2.RemoveHostObjectFromScript(name);
                                            }
                                            catch (ObjectDisposedException)
                                            {
                                                _logger.LogMessage($"WebView disposed during host object removal: {name}");
                                                // Once the control reports itself disposed, the
                                                // remaining removals would fail the same way, so the
                                                // loop stops.
                                                break; // Stop trying to remove other objects if WebView is disposed
                                            }
                                            catch (InvalidComObjectException)
                                            {
                                                // This is expected if the object is already gone
                                            }
                                            catch (System.Runtime.InteropServices.COMException)
                                            {
                                                // This is likely due to the object already being gone
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogMessage($"Error removing host object '{name}'", ex);
                                            }
                                        }

                                        // Try to navigate to a blank page to release resources
                                        try
                                        {
                                            if (!IsWebViewDisposed(webView))
                                            {
                                                _logger.LogMessage("Navigating to blank page");
                                                // Unloading the hosted page before the control is
                                                // detached means no page script is still running
                                                // while the COM objects are released.
                                                webView.CoreWebView2.Navigate("about:blank");
                                            }
                                        }
                                        catch (ObjectDisposedException)
                                        {
                                            _logger.LogMessage("WebView disposed during navigation to blank page");
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogMessage("Error during navigation to blank page", ex);
                                        }
                                    }
                                    catch (ObjectDisposedException)
                                    {
                                        _logger.LogMessage("WebView disposed during CoreWebView2 cleanup operations");
                                    }
                                    catch (InvalidComObjectException ex)
                                    {
                                        _logger.LogMessage("CoreWebView2 COM object became invalid during cleanup", ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogMessage("Error during CoreWebView2 cleanup operations", ex);
                                    }

                                    hasCoreWebView2 = true;
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                _logger.LogMessage("WebView disposed while checking CoreWebView2 validity");
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage("Error checking CoreWebView2 validity", ex);
                            }

                            if (!hasCoreWebView2)
                            {
                                _logger.LogMessage("CoreWebView2 was null or invalid, skipped CoreWebView2 cleanup");
                            }

                            _logger.LogMessage("Disposing WebView control via lifecycle helper");
                            // Runs whether or not the core was usable, so the WPF control is
                            // always detached from the host once it passed the disposed check.
                            WebView2LifecycleHelper.DetachAndDispose(webView, _hostView, _logger);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage("Error during WebView cleanup process", ex);
                        }

                        // Nulled after every attempt, successful or not, so that later calls such
                        // as RemoveEvents and breadcrumbs treat the control as gone.
                        _webView = null;
                    }
                    else if (_webView != null)
                    {
                        _logger.LogMessage("WebView was already disposed, skipping cleanup operations");
                        _webView = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Critical error during WebView COM cleanup", ex);
                }

                try
                {
                    // Runs even when the WebView cleanup threw, because each earlier stage catches
                    // its own errors.
                    LORDETEC.Civil3D.Common.Managers.WebViewManager.UnregisterWebView(this);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Error unregistering from WebViewManager", ex);
                }
            }
            catch (Exception ex)
            {
                // Catch all other exceptions to ensure disposal completes
                _logger.LogMessage("Unexpected error during disposal", ex);
            }

            _logger.LogMessage("WebView2ViewModel disposal completed");
            LogLifecycleBreadcrumb("DisposeCore.Exit");
        }

        /// <summary>
        /// Only unregisters; no COM or WPF cleanup runs on the finalizer thread. After Dispose this
        /// does not run, because finalization is suppressed.
        /// </summary>
        ~WebView2ViewModel()
        {
            try
            {
                // Ensure we're unregistered even in case of errors
                LORDETEC.Civil3D.Common.Managers.WebViewManager.UnregisterWebView(this);
            }
            catch
            {
                // Ignore any exceptions in the finalizer
            }
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Opens a fresh wizard view model in a progress palette at the given wizard path. For a
        /// drawing that has already completed the wizard once, "returning=true" is added, using
        /// "&amp;" if the path already has a query.
        /// </summary>
        private static void OpenWizardAtPath(Autodesk.AutoCAD.ApplicationServices.Document doc, string wizardPath)
        {
            if (doc == null) return;
            // After a completed wizard run, signal re-selection so DefaultSitePlans
            // auto-selects only real C3D objects matching DWG layers (contours excluded).
            if (WizardStateService.HasCompletedWizardOnce(doc))
                wizardPath += (wizardPath.Contains("?") ? "&" : "?") + "returning=true";
            // A new WizardViewModel is created on every call, so each reopened wizard starts from
            // its own state.
            var wizardViewModel = new WizardViewModel();
            var wizardWebControl = new Web2ViewControl(wizardViewModel, wizardPath);
            var docTitle = WindowFocusHelper.GetC3DFileName();
            var paletteTitle = string.Empty;
            // The palette title is the cached form title for the current drawing file when one
            // exists and is non-empty; otherwise it is the wizard modal's name.
            if (GradingStateManager.FormTitlesByFile.TryGetValue(docTitle, out var cachedPaletteTitle))
                paletteTitle = cachedPaletteTitle;
            if (string.IsNullOrEmpty(paletteTitle))
                paletteTitle = Managers.ModalManager.Wizard.Name;
            PaletteSetServices.ShowProgressPalette(paletteTitle, wizardWebControl, true, 100, true, true);
        }

        /// <summary>
        /// Undoes a run's setup when its dispatch fails. Run2D, Run3D and RunPreFileCheck disable
        /// document activation and set an active command before dispatch, so a Failed outcome
        /// re-enables activation and clears that command. Any other outcome leaves them in place
        /// for the command to finish.
        /// </summary>
        private static void ResetRunDispatchState(Autodesk.AutoCAD.ApplicationServices.Document doc, CadDispatchOutcome outcome)
        {
            if (outcome != CadDispatchOutcome.Failed)
            {
                return;
            }

            Managers.DocumentActivationManager.Enable();
            if (doc != null)
            {
                PluginTelemetrySessionContextService.ClearActiveCommand(doc.Name);
            }
        }

        /// <summary>
        /// Sets Cancelled and closes as a cancel. The web message cases call this before opening
        /// their next view or command.
        /// </summary>
        private void HandleWebClose(object obj = null)
        {
            _logger.LogMessage("Handling web close");
            Cancelled = true;
            CloseWindow(cancelOnly: true);
        }

        /// <summary>
        /// Saves through the hosted view model and then closes as a completion. The disposed check
        /// happens under the lock; a disposed control skips the save and the close.
        /// </summary>
        private void HandleWebSubmit(object obj)
        {
            try
            {
                lock (_disposalLock)
                {
                    if (_disposed)
                    {
                        _logger.LogMessage("Skipping web submit - WebView2ViewModel is disposed");
                        return;
                    }
                }

                _logger.LogMessage("Handling web submit");
                var webControl = (WebView2)_hostView.FindName("webView");

                if (!IsWebViewDisposed(webControl))
                {
                    _viewModel.OnSave(obj, _viewModel, webControl);
                    Cancelled = false;
                    // cancelOnly false overrides the default close-as-cancel, so
                    // HandleWindowClosed leaves Cancelled false.
                    CloseWindow(cancelOnly: false);
                }
                else
                {
                    _logger.LogMessage("Skipping web submit - WebView control is disposed");
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed during web submit", ex);
                lock (_disposalLock)
                {
                    // Marks the instance disposed so that later handlers which check the flag stop
                    // early.
                    _disposed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during web submit", ex);
            }
        }

        /// <summary>
        /// The same save path as submit, but the view stays open and Cancelled is not changed.
        /// </summary>
        private void HandleWebSave(object obj)
        {
            try
            {
                lock (_disposalLock)
                {
                    if (_disposed)
                    {
                        _logger.LogMessage("Skipping web save - WebView2ViewModel is disposed");
                        return;
                    }
                }

                _logger.LogMessage("Handling web save");
                var webControl = (WebView2)_hostView.FindName("webView");

                if (!IsWebViewDisposed(webControl))
                {
                    _viewModel.OnSave(obj, _viewModel, webControl);
                }
                else
                {
                    _logger.LogMessage("Skipping web save - WebView control is disposed");
                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed during web save", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during web save", ex);
            }
        }

        private static string GetIncomingWebMessageText(CoreWebView2WebMessageReceivedEventArgs e)
        {
            return WebView2MessageHelper.GetMessageText(e);
        }

        /// <summary>
        /// Entry point for page messages. ObjectDisposedException marks the instance disposed, and
        /// other non-critical exceptions are logged. Critical exceptions, as classified by
        /// ExceptionHelper, are allowed to propagate.
        /// </summary>
        public override void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                ProcessWebMessageReceived(sender, e);
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed before message processing completed", ex);
                lock (_disposalLock)
                {
                    _disposed = true;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogMessage("Error entering web message processing", ex);
            }
        }

        /// <summary>
        /// Runs on the WebView callback and does only fast work: browser sign-in requests are
        /// handed off, test-report context requests are answered, and everything else is queued to
        /// the AutoCAD application context along with the page source and the original session id.
        /// </summary>
        private void ProcessWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The first parse only detects sign-in types. A message that is not JSON throws here
            // and is logged by OnWebMessageReceived.
            var message = GetIncomingWebMessageText(e);
            var data = JsonConvert.DeserializeObject<EventData>(message);
            // Sign-in messages are routed before the disposed/closed check, so they are handled
            // even after the view has closed.
            if (data?.Type == "BrowserSignIn" ||
                data?.Type == "BrowserSignInCancel" ||
                data?.Type == "BrowserSignInCapabilities")
            {
                // The response callback runs on the control's dispatcher and posts back only when
                // the instance is not disposed and the page's current Source is trusted for the
                // environment URL. A page that navigated elsewhere therefore receives no reply.
                BrowserSignInRequest.HandleAsync(
                    data,
                    e.Source,
                    _environmentManager.GetUrl(),
                    args => LORDETEC.Civil3D.Common.Configuration.DesktopCompanionLauncher.LaunchRoute(args),
                    response => _webView.Dispatcher.InvokeAsync(() =>
                    {
                        if (!_disposed)
                        {
                            var source = _webView.Source?.ToString();
                            if (!AuthBridgeOriginValidator.IsTrustedSource(source, _environmentManager.GetUrl()))
                            {
                                return;
                            }

                            _webView.CoreWebView2?.PostWebMessageAsJson(response);
                        }
                    }),
                    _initializationCancellation.Token,
                    LORDETEC.Civil3D.Common.Configuration.DesktopCompanionLauncher.IsCompanionRunning);
                return;
            }

            // Later in the method, every non-sign-in message is dropped once the view is disposed
            // or closed, including before OnLoadedAsync has cleared _isClosed.
            lock (_disposalLock)
            {
                if (_disposed || _isClosed)
                {
                    _logger.LogMessage("Skipping web message processing - ViewModel disposed or window closed");
                    return;
                }
            }

            message = GetIncomingWebMessageText(e);
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Never run reentrant WebView COM calls directly inside this CoreWebView2 message
            // callback. Keep the callback as a fast JSON-only handoff; CAD/UI/grading services
            // run later on the application message context.
            //
            // Skip if message doesn't start with "{".
            if (!message.TrimStart().StartsWith("{"))
            {
                return;
            }

            // A plain substring test on the raw text, so any message containing
            // "requestTestReportContext" in any case stops here, and only a TestReportViewModel
            // host replies.
            if (message.IndexOf("requestTestReportContext", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (_viewModel is TestReportViewModel testReport)
                {
                    testReport.TryPostContextPayloadForRequest(message, sender as WebView2);
                }

                return;
            }

            // Source and the session id are captured now, because the queued work runs later when
            // the WebView state may have changed.
            var source = e.Source;
            var originSessionId = _originSession?.Id;
            // A fault in entering the application context is logged through the continuation.
            // Exceptions inside the processing method are caught there and never reach this
            // continuation.
            ApplicationThreadExecutor
                .ExecuteAsync(() => ProcessWebMessageInApplicationContext(message, source, originSessionId))
                .ContinueWith(
                    faulted => _logger.LogMessage("Failed to enter AutoCAD application context for web message processing", faulted.Exception?.InnerException ?? faulted.Exception),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Runs in the AutoCAD application context. It re-parses the message and drops it unless
        /// the original document session is still current. The wizard host forwards review messages
        /// to the active review view model. Otherwise it records telemetry and identity, lets the
        /// auth bridge inspect the message, acts on the type, and finally forwards the raw text to
        /// the hosted view model.
        /// </summary>
        private void ProcessWebMessageInApplicationContext(string message, string source, string originSessionId)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<EventData>(message);
                if (data == null)
                {
                    return;
                }

                // A message from a view opened in another drawing is ignored once that drawing's
                // session is gone or no longer current, so no command runs against the wrong
                // document.
                if (!CadCommandGate.TryGetSession(originSessionId, out var originSession)
                    || !CadCommandGate.IsSessionCurrent(originSession))
                {
                    _logger.LogMessage($"Skipping web message for inactive document session: type={data.Type}, session={originSessionId ?? "(none)"}");
                    return;
                }

                var doc = originSession.Document;
                // These types are handled by the 2D review view model instead of the switch below,
                // but only when the host is the wizard and a review is active.
                var isWizardReviewIpc =
                    data.Type == "AutoFix" ||
                    data.Type == "AutoFixAll" ||
                    data.Type == "Dismiss" ||
                    data.Type == "DismissAll" ||
                    data.Type == "Focus" ||
                    data.Type == "UpdateIssueOrder" ||
                    data.Type == "SetAutoFocus" ||
                    data.Type == "Reprocess";
                var isWizardHost = ViewModel is WizardViewModel;
                var reviewViewModel = GradingStateManager.Wizard2DReviewViewModel;
                var hasActiveReview = reviewViewModel != null;
                // While autofix is busy, every wizard message is rejected, not only the review
                // types, and the rejection is recorded on the review.
                if (isWizardHost && hasActiveReview && reviewViewModel.IsAutofixInteractionBusy)
                {
                    reviewViewModel.RecordAutofixInteractionRejected(data.Type);
                    _logger.LogMessage($"Skipping wizard web message while autofix is busy: type={data.Type}");
                    return;
                }

                // Forwarded review messages return early, so they skip telemetry, the switch and
                // the hosted view model's own forwarding.
                if (isWizardHost && hasActiveReview && isWizardReviewIpc)
                {
                    if (reviewViewModel.IsReviewInteractionBlocked)
                    {
                        _logger.LogMessage(
                            $"Skipping forwarded review web message during teardown/close: type={data.Type}, " +
                            $"reviewDisposed={reviewViewModel.IsDisposed}, reviewTeardown={ZoomHelpers.IsReviewTeardownInProgress}, " +
                            $"entirePanelClosed={GradingStateManager.EntirePanelClosed}, " +
                            $"documentClosing={DocumentManager.IsDocumentCloseOrShutdownInProgress}");
                        return; // Zone Review already closed — do not auto-wrap/filter/timeout-resume
                    }

                    reviewViewModel.ProcessWebMessageFromHost(message);
                    // Same as MainViewModel: do not enable docked panel while doc is closing
                    if (!DocumentManager.IsDocumentCloseOrShutdownInProgress)
                    {
                        DocumentActivationManager.Enable();
                    }
                    return;
                }

                // doc can be null here if the session has no document. Cases that need a document
                // check for that themselves.
                var ed = doc?.Editor;
                // formTitle stays null when the current file has no cached title; Submit uses that
                // to choose its direct-dispatch path.
                GradingStateManager.FormTitlesByFile.TryGetValue(WindowFocusHelper.GetC3DFileName(), out var formTitle);

                // E2E-only probe: a native command with pure ACAD-styled messaging so the
                // integration suite can prove settlement stays consistent while CAD is busy.
                if (data.Type == "E2ECadQuiescenceStress"
                    && Environment.GetEnvironmentVariable("CFB_E2E_CAD_QUIESCENCE_STRESS") == "1")
                {
                    CadCommandGate.Dispatch(doc, "CFB_E2E_CAD_QUIESCENCE_STRESS ", "E2ECadQuiescenceStress", null, null, true);
                    return;
                }

                // Recorded per document name before any type handling, so telemetry emitted by the
                // following commands carries the page's session id.
                if (!string.IsNullOrWhiteSpace(data?.SessionId))
                {
                    PluginTelemetrySessionContextService.SetFrontendSessionId(doc?.Name, data.SessionId);
                }

                // The identity is stored when at least one identity field is present and a
                // document exists. Fields that are absent are stored as null.
                if (doc != null
                    && (!string.IsNullOrWhiteSpace(data?.DistinctId)
                        || !string.IsNullOrWhiteSpace(data?.UserId)
                        || !string.IsNullOrWhiteSpace(data?.Email)
                        || !string.IsNullOrWhiteSpace(data?.CompanyId)
                        || !string.IsNullOrWhiteSpace(data?.UserType)))
                {
                    PluginTelemetrySessionContextService.SetActorIdentity(doc.Name, new PluginTelemetrySessionContextService.ActorIdentityContext
                    {
                        DistinctId = data.DistinctId,
                        UserId = data.UserId,
                        Email = data.Email,
                        CompanyId = data.CompanyId,
                        UserType = data.UserType
                    });
                }

                if (data != null)
                {
                    // Instrument user command entrypoints to track funnel progression and
                    // isolate where users terminate in onboarding/QA.
                    if (_highValueMessageTypes.Contains(data.Type))
                    {
                        // Context comes from the origin document, and the message type is attached
                        // so that funnel steps can be told apart.
                        var telemetryData = PluginTelemetryContextFactory.Create(doc);
                        telemetryData["message_type"] = data.Type;
                        CaptureTelemetrySafe("plugin_web_message_received", telemetryData);
                    }

                    // Called for every message type before the switch, with the page's source and
                    // the environment URL.
                    PluginAuthBridgeService.Current.HandleAuthBridgeEvent(
                        data,
                        source,
                        _environmentManager.GetUrl());

                    // Cases that end in return skip the final forwarding to the hosted view model:
                    // ValidatePropertyLineLayer without a document, TargetLayer without a
                    // document, and Submit when it dispatches directly. Cases that end in break
                    // are forwarded.
                    switch (data.Type)
                    {
                        case "UpdateIssueOrder":
                            if (doc == null) break;
                            DocumentActivationManager.Enable();
                            break;
                        case "Isolate":
                            if (doc == null) break;
                            // Isolation is requested only for a JSON object payload with at least
                            // one layer name. An empty list does nothing.
                            if (data.Object is JObject jIso
                                && jIso.ToObject<EventPayload>() is { LayerNames: { Count: > 0 } } isoPayload)
                            {
                                LayerIsolationCommands.RequestIsolate(doc, isoPayload.LayerNames);
                            }
                            break;
                        case "Unisolate":
                            if (doc == null) break;
                            LayerIsolationCommands.RequestUnisolate(doc);
                            break;
                        case "ValidatePropertyLineLayer":
                            // A missing document returns rather than breaks, so this message is
                            // not forwarded to the view model.
                            if (doc == null) return;

                            var validationPayload = EventPayloadReader.TryDeserialize(data.EventPayload);
                            var layerName = EventPayloadReader.GetSingleLayerName(data.EventPayload);
                            // The layer type falls back in order: the typed payload, the raw
                            // payload reader, then the property-line type name.
                            var layerType = validationPayload?.LayerType
                                ?? EventPayloadReader.GetLayerType(data.EventPayload)
                                ?? LayerManager.PROPERTY_LINE_JSON_NAME;

                            _logger.LogMessage(
                                $"[LimitOfGrade] ValidatePropertyLineLayer received: layer='{layerName}' type='{layerType}' " +
                                $"eligible={BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(layerType)} " +
                                $"enableEntityValidation={validationPayload?.EnablePropertyLineEntityValidation}");

                            // Validation runs only for a named layer of an eligible type whose
                            // payload explicitly enables entity validation. Otherwise the case
                            // breaks without a broadcast.
                            if (string.IsNullOrWhiteSpace(layerName)
                                || !BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(layerType)
                                || validationPayload == null
                                || validationPayload.EnablePropertyLineEntityValidation != true)
                            {
                                break;
                            }

                            PropertyLineLayerValidationResult validationResult;
                            // Live-sync notifications are suppressed and the document is held
                            // under a read lock only for the validation call. The broadcast
                            // happens after both are released.
                            using (ProjectLayersLiveSyncService.Instance.SuppressNotifications())
                            using (var propertyLineValidationLock = doc.LockDocument(DocumentLockMode.Read, null, null, false))
                            {
                                validationResult = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(
                                    doc,
                                    layerName,
                                    layerType,
                                    validationPayload?.WizardSiteName);
                            }

                            _logger.LogMessage(
                                $"[LimitOfGrade] validation result for '{layerName}' type='{layerType}': " +
                                $"valid={validationResult?.IsValid} warningOnly={validationResult?.IsWarningOnly} " +
                                $"failureCode='{validationResult?.FailureCode}' " +
                                $"message='{validationResult?.Message}'");

                            // The layer and name indexes from the payload are echoed back so that
                            // the page can match the result to its dropdown row.
                            PropertyLineValidationMessenger.BroadcastResult(
                                layerName,
                                layerType,
                                validationResult,
                                validationPayload.LayerIndex,
                                validationPayload.NameIndex);
                            break;
                        case "TargetLayer":
                            // No active document: report the pick as cancelled.
                            if (doc == null)
                            {
                                // Even without a document, the page gets a cancel result for the
                                // pick it asked for, and the pending pick context is cleared.
                                var cancelPayload = EventPayloadReader.TryDeserialize(data.EventPayload);
                                var cancelLayerType = cancelPayload?.LayerType
                                    ?? EventPayloadReader.GetLayerType(data.EventPayload);
                                PropertyLineValidationMessenger.BroadcastPickCancelled(
                                    cancelLayerType,
                                    cancelPayload?.LayerIndex,
                                    cancelPayload?.NameIndex);
                                GetSelectedLayerCommand.ClearPendingPickContext();
                                return;
                            }

                            // Capture layer type at message-delivery time so the spawned command
                            // reads the correct value even if multiple messages are in the dispatch
                            // queue before the command starts executing. Property-line entity
                            // validation rides on the same payload the dropdown already sends.
                            var layerTypePayload = EventPayloadReader.TryDeserialize(data.EventPayload);
                            var pendingLayerType = layerTypePayload?.LayerType
                                ?? EventPayloadReader.GetLayerType(data.EventPayload);
                            var pendingLayerIndex = layerTypePayload?.LayerIndex;
                            var pendingNameIndex = layerTypePayload?.NameIndex;
                            var pendingPropertyValidation = layerTypePayload?.EnablePropertyLineEntityValidation == true;
                            var pendingWizardSiteName = layerTypePayload?.WizardSiteName;
                            // The static pending fields are assigned only just before dispatch, so
                            // the command reads this message's values.
                            CadCommandGate.DispatchAsync(
                                CadCommandGate.GetSession(doc),
                                "GetSelectedLayer ",
                                "TargetLayer",
                                () =>
                                {
                                    GetSelectedLayerCommand.PendingLayerType = pendingLayerType;
                                    GetSelectedLayerCommand.PendingLayerIndex = pendingLayerIndex;
                                    GetSelectedLayerCommand.PendingNameIndex = pendingNameIndex;
                                    GetSelectedLayerCommand.PendingEnablePropertyLineEntityValidation = pendingPropertyValidation;
                                    GetSelectedLayerCommand.PendingWizardSiteName = pendingWizardSiteName;
                                },
                                outcome =>
                                {
                                    // A failed dispatch clears the pending context, so a later
                                    // pick does not read stale values.
                                    if (outcome == CadDispatchOutcome.Failed)
                                    {
                                        GetSelectedLayerCommand.ClearPendingPickContext();
                                    }
                                });
                            break;
                        case "ProceedTo2D":
                            if (doc == null) break;
                            // Each "proceed" path starts a wizard session, closes this view as
                            // cancelled, then opens the wizard at its start path.
                            WizardStateService.StartWizardSession(doc);
                            HandleWebClose();
                            OpenWizardAtPath(doc, "wizard/2d-checks/set-your-project_name");
                            break;
                        case "ProceedTo2DAnyway":
                            if (doc == null) break;
                            HandleWebClose();
                            // The "anyway" variants skip the wizard and dispatch the linework
                            // command straight to the origin document after closing.
                            CadCommandGate.Dispatch(doc, "LORDETEC_2DLINEWORK_ANYWAY ", "ProceedTo2DAnyway");
                            break;
                        case "ProceedTo3D":
                            if (doc == null) break;
                            WizardStateService.StartWizardSession(doc);
                            HandleWebClose();
                            OpenWizardAtPath(doc, "wizard/3d-checks/site-configuration");
                            break;
                        case "ProceedTo3DAnyway":
                            if (doc == null) break;
                            HandleWebClose();
                            CadCommandGate.Dispatch(doc, "LORDETEC_3DLINEWORK_ANYWAY ", "ProceedTo3DAnyway");
                            break;
                        case "ProceedToGradingAnyway":
                            if (doc == null) break;
                            WizardStateService.StartWizardSession(doc);
                            HandleWebClose();
                            OpenWizardAtPath(doc, "wizard/2d-checks/set-your-project_name");
                            break;
                        case "ContinueToReview":
                            if (doc == null) break;
                            WizardStateService.StartWizardSession(doc);
                            HandleWebClose();
                            // The review opens only if the block and lot elements load. When they
                            // do not load, the case breaks after this view has already closed.
                            var unresolvedIssuesReviewService = new UnresolvedIssuesReviewService();
                            if (!unresolvedIssuesReviewService.TryLoadBlockLotElementsForReview(doc, out var blockLotElements))
                            {
                                break;
                            }
                            OpenWizardAtPath(doc, "wizard/2d-checks/grading-feature-line?reviewIssues=1");
                            var labelManager = new LabelManager(doc.Database, doc.Editor);
                            var blockLotElementsCapture = blockLotElements;
                            // The report is injected once, 400 ms after the review wizard is
                            // opened; the tick stops the timer before injecting.
                            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                            timer.Tick += (s, ev) =>
                            {
                                timer.Stop();
                                Services.Wizard2DReportInjector.InjectReport(blockLotElementsCapture, string.Empty, labelManager);
                            };
                            timer.Start();
                            break;
                        case "Run2D":
                            if (doc == null) break;
                            // The before-dispatch step marks the active command and disables
                            // document activation. ResetRunDispatchState undoes both only when
                            // dispatch fails.
                            CadCommandGate.DispatchAsync(
                                CadCommandGate.GetSession(doc),
                                "LORDETEC_RUN_2DLINEWORK ",
                                "Run2D",
                                () =>
                                {
                                    PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_2d");
                                    DocumentActivationManager.Disable();
                                },
                                outcome => ResetRunDispatchState(doc, outcome));
                            break;
                        case "WrapSelectedGeometry":
                            if (doc == null) break;
                            // Force rewrap is true only for a non-null "force" token. For example,
                            // {"force":null,"mode":"x"} gives force false and mode "x", while a
                            // missing object payload leaves false and null.
                            var wrapForceRewrap = false;
                            string wrapWizardMode = null;
                            if (data.Object is JObject wrapPayload)
                            {
                                var forceToken = wrapPayload["force"];
                                wrapForceRewrap = forceToken != null
                                    && forceToken.Type != JTokenType.Null
                                    && forceToken.Value<bool>();
                                var modeToken = wrapPayload["mode"];
                                wrapWizardMode = modeToken != null && modeToken.Type != JTokenType.Null
                                    ? modeToken.Value<string>()
                                    : null;
                            }
                            // The request is queued just before the command is sent. A blocked
                            // dispatch notifies the injector of the failure.
                            CadCommandGate.Dispatch(
                                doc,
                                "WRAPGEOMETRY ",
                                "WrapSelectedGeometry",
                                beforeDispatch: () => WrapSelectedGeometryCommand.EnqueueRequest(wrapForceRewrap, wrapWizardMode),
                                onBlocked: WrapSelectedGeometryInjector.NotifyFailed);
                            break;
                        case "Run3D":
                            if (doc == null) break;
                            CadCommandGate.DispatchAsync(
                                CadCommandGate.GetSession(doc),
                                "LORDETEC_RUN_3DLINEWORK ",
                                "Run3D",
                                () =>
                                {
                                    PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_3d");
                                    DocumentActivationManager.Disable();
                                },
                                outcome => ResetRunDispatchState(doc, outcome));
                            break;
                        case "RunPreFileCheck":
                            if (doc == null) break;
                            CadCommandGate.DispatchAsync(
                                CadCommandGate.GetSession(doc),
                                "LORDETEC_RUN_PRE_FILE_CHECK ",
                                "RunPreFileCheck",
                                () =>
                                {
                                    PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "run_pre_file_check");
                                    DocumentActivationManager.Disable();
                                },
                                outcome => ResetRunDispatchState(doc, outcome));
                            break;
                        case "RunPreFileCheckFromHoldUp":
                            if (doc == null) break;
                            // Closes this hold-up view first, then sends the pre-file check
                            // command to the origin document.
                            HandleWebClose();
                            CadCommandGate.Dispatch(
                                doc,
                                "LORDETEC_PRE_FILE_CHECK ",
                                "RunPreFileCheckFromHoldUp");
                            break;
                        case "ShowPreFileCheckHoldUp":
                            // Closes before the document check, so the view closes even when no
                            // document is available.
                            HandleWebClose();
                            if (doc == null) break;
                            GradingCommandValidationHelper.ShowPreFileCheckSummaryHoldUp(doc);
                            break;
                        case "DismissPreFileCheckDefect":
                            if (doc == null) break;
                            // Only a JSON object payload is dismissed; the control is passed along
                            // so that the service can reach the page.
                            if (data.Object is JObject dismissPayload)
                            {
                                var dismissRequest = dismissPayload.ToObject<PreFileCheckDismissPayload>();
                                PreFileCheckDismissService.Dismiss(doc, dismissRequest, _webView);
                            }
                            break;
                        case "OpenGrading":
                            if (doc == null) break;
                            PluginTelemetrySessionContextService.SetActiveCommand(doc.Name, "lot_zone_grading");
                            WizardStateService.SetWizardCompleted(doc);
                            // The wizard is marked completed before the grading command is queued,
                            // and the wizard session is cleared afterwards.
                            CadCommandGate.Dispatch(
                                doc,
                                "LORDETEC_LOTZONEGRADING_ANYWAY ",
                                "OpenGrading");
                            _logger.LogMessage("Queued lot and zone grading command; the grading view will replace the wizard tab after this WebView message returns");
                            WizardStateService.ClearWizardSession(doc);
                            break;
                        case "Close":
                            // Bug and test report editors close their whole view. Any other host
                            // closes its palette tab, by name when TabName is set and otherwise
                            // the active tab.
                            if (_viewModel is BugReportViewModel
                                || _viewModel is TestReportViewModel)
                            {
                                // Bug Report editor uses Close (not Cancel) for its cancel
                                // button, so the modal palette would otherwise stay open
                                // while BugReportCommand blocked on a synchronous toast.
                                HandleWebClose();
                                break;
                            }
                            if (!string.IsNullOrEmpty(TabName))
                            {
                                PaletteSetServices.CloseActiveTab(TabName);
                            }
                            else
                            {
                                PaletteSetServices.CloseActiveTab();
                            }
                            break;
                        case "Cancel":
                            // Closes as cancelled, then clears the wizard session and the active
                            // command for the origin document.
                            HandleWebClose();
                            WizardStateService.ClearWizardSession(doc);
                            PluginTelemetrySessionContextService.ClearActiveCommand(doc?.Name);
                            break;
                        case "InspectGraph":
                            // Inspect-only graph view (no snap clear/ZE) — separate from wizard/dialog preview
                            if (data.Object is JObject inspectPayload)
                            {
                                // Inspection runs only for an object payload that converts.
                                // Document activation is re-enabled in every case.
                                var payload = inspectPayload.ToObject<GraphInspectPayload>();
                                if (payload != null)
                                {
                                    GraphApprovalInspectionService.Inspect(payload);
                                }
                            }

                            // Restore Ready-state gestures overridden by the 2D graph-preview panel
                            DocumentActivationManager.Enable();
                            break;
                        case "GraphApprovalApprove":
                        case "GraphApprovalCancel":
                            // The approval is completed for the document session id named in the
                            // payload: true for GraphApprovalApprove, false for
                            // GraphApprovalCancel.
                            if (data.Object is JObject graphApprovalPayload)
                            {
                                var approvalDocId = graphApprovalPayload.Value<string>("documentSessionId");
                                GraphApprovalGate.Complete(approvalDocId, data.Type == "GraphApprovalApprove");
                            }

                            break;
                        case "InspectEntity":
                            // Any payload, or null, is passed through the reader; the inspection
                            // service receives whatever it yields.
                            BoundaryEntityInspectionService.Inspect(EventPayloadReader.TryDeserialize(data.Object));
                            break;
                        case "Save":
                            // Handle form data saving
                            HandleWebSave(data.Object);
                            break;
                        case "Submit":
                            // If the form tab is no longer in the palette, send the form command
                            // straight to the active document instead of submitting through the view.
                            if (string.IsNullOrEmpty(formTitle) || PaletteSetServices.TabExistsInPalette(formTitle) == false)
                            {
                                // When no cached form title exists, or its tab is gone from the
                                // palette, the project id is cleared and the form's command is
                                // sent to the active document instead of going through this view,
                                // then the method returns.
                                PersistentFileIdService.CurrentProjectId = null;
                                // The trailing space completes the command line, the same as the
                                // other dispatched command strings.
                                var submitCommandAnyway = $"{GradingStateManager.GetFormParameter(doc)} ";
                                CadCommandGate.Dispatch(
                                    Managers.DocumentManager.ActiveDocument,
                                    submitCommandAnyway,
                                    "Submit");
                                return;
                            }

                            // Read before HandleWebSubmit so that the deferred workflow is bound
                            // to the submitting form's view model.
                            var viewModel = ViewModel;

                            // Saves and closes this view as a completion before the progress
                            // palette opens.
                            HandleWebSubmit(data.Object);

                            // A new progress view is opened for the run; the deferred workflow
                            // targets its dispatcher.
                            var progressViewModel = new ProgressViewModel();
                            var webView2View = new Web2ViewControl(progressViewModel, Managers.ModalManager.ProgressBar.Path);

                            PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, webView2View, false, 100, true, true);

                            // Defer the workflow until "ProgressReady" IPC arrives from the progress page.
                            // This prevents the workflow from completing and calling ResetProgress() before
                            // the progress page has connected via WebSocket and can receive updates.
                            if (viewModel != null && webView2View.Dispatcher != null)
                            {
                                // Only the two layer-name review view models defer work. For any
                                // other view model, no workflow is stored and no timer is armed.
                                Action pendingWorkflow = null;

                                // The first matching type wins. The base-layer review awaits its
                                // command inside a try, so failures of the awaited work are
                                // logged.
                                if (viewModel is BaseLayerNameReviewViewModel baseLayerVm)
                                {
                                    pendingWorkflow = () => webView2View.Dispatcher.BeginInvoke((Action)(async () =>
                                    {
                                        try
                                        {
                                            await baseLayerVm.ExecuteCommandAsync();
                                        }
                                        catch (OperationCanceledException ex)
                                        {
                                            _logger.LogMessage("Deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel) was cancelled", ex);
                                        }
                                        catch (ObjectDisposedException ex)
                                        {
                                            _logger.LogMessage("Deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel) aborted because resources were disposed", ex);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogMessage("Error in deferred ExecuteCommandAsync (BaseLayerNameReviewViewModel)", ex);
                                        }
                                    }), System.Windows.Threading.DispatcherPriority.Background);
                                }
                                else if (viewModel is LayerNameReviewViewModel layerNameReviewViewModel)
                                {
                                    // This branch calls ExecuteCommandAsync without awaiting it;
                                    // the try covers only exceptions thrown before the call
                                    // returns.
                                    pendingWorkflow = () => webView2View.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        try
                                        {
                                            layerNameReviewViewModel.ExecuteCommandAsync();
                                        }
                                        catch (OperationCanceledException ex)
                                        {
                                            _logger.LogMessage("Deferred ExecuteCommandAsync (LayerNameReviewViewModel) was cancelled", ex);
                                        }
                                        catch (ObjectDisposedException ex)
                                        {
                                            _logger.LogMessage("Deferred ExecuteCommandAsync (LayerNameReviewViewModel) aborted because resources were disposed", ex);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogMessage("Error in deferred ExecuteCommandAsync (LayerNameReviewViewModel)", ex);
                                        }
                                    }), System.Windows.Threading.DispatcherPriority.Background);
                                }

                                // Stores the workflow in the shared slot and arms a 5000 ms
                                // one-shot fallback that runs it on this progress view's
                                // dispatcher if ProgressReady never arrives.
                                if (pendingWorkflow != null)
                                {
                                    // Captured locally so that the timer callback, which runs on a
                                    // thread-pool thread, holds the progress view's dispatcher
                                    // rather than reading shared state.
                                    var currentDispatcher = webView2View.Dispatcher;
                                    lock (_pendingLock)
                                    {
                                        _pendingProgressWorkflow = pendingWorkflow;
                                        _pendingProgressFallbackTimer = new System.Threading.Timer(
                                            _ => RunPendingProgressWorkflow("fallback-timeout", currentDispatcher),
                                            state: null,
                                            dueTime: ProgressReadyFallbackMs,
                                            period: Timeout.Infinite);
                                    }
                                }
                            }

                            break;
                        case "ProgressReady":
                            if (doc != null)
                            {
                                var progressReadyData = PluginTelemetryContextFactory.Create(doc);
                                progressReadyData["message_type"] = data.Type;
                                CaptureTelemetrySafe("plugin_progress_ready_received", progressReadyData);
                            }

                            // A wizard host discards any pending workflow on ProgressReady. Any
                            // other host runs it on its own host view's dispatcher and disposes
                            // the fallback timer.
                            if (this.ViewModel is WizardViewModel)
                            {
                                ClearPendingProgressWorkflow();
                            }
                            else
                            {
                                RunPendingProgressWorkflow("ProgressReady", _hostView.Dispatcher);
                            }
                            break;
                        case "CancelProcess":
                            // Document activation is re-enabled and the running checks are
                            // cancelled before telemetry or the progress update, so cancellation
                            // happens even when no document or server exists.
                            DocumentActivationManager.Enable();
                            ChecksCancellation.Cancel("webview");
                            if (doc != null)
                            {
                                var cancelData = PluginTelemetryContextFactory.Create(doc);
                                cancelData["command_name"] = PluginTelemetrySessionContextService.GetActiveCommand(doc.Name) ?? "cancel_process";
                                cancelData["error_stage"] = "web_message";
                                cancelData["error_code"] = "cancel_process";
                                cancelData["error_message"] = "Process cancellation requested from web message.";
                                CaptureTelemetrySafe("plugin_command_cancelled", cancelData);
                            }

                            // Tell the progress page that the process was cancelled
                            var server = global::Core.WebSocketServerManager.Server;

                            if (server == null)
                            {
                                break;
                            }

                            // The status name and flags are sent as extra data with no message
                            // text, so the progress page can show its cancelled state.
                            var progressData = new Dictionary<string, object>
                            {
                                { "status", global::Core.WebSocketTask.CancelProcess.Name },
                                { "Process was cancelled", true },
                                { "Please wait...", true }
                            };
                            server.SendProgress(null, extraData: progressData);
                            break;
                        case "Reset":
                            // Toggle the Reset property to notify listeners that the form should be reset
                            _viewModel.Reset = !_viewModel.Reset;
                            break;
                        case "Reprocess":
                            // Close as cancelled and clear the wizard session
                            HandleWebClose();
                            WizardStateService.ClearWizardSession(doc);
                            PluginTelemetrySessionContextService.ClearActiveCommand(doc?.Name);
                            break;
                        // Any type not listed, including types only the hosted view model
                        // understands, also clears layer isolation on the origin document before
                        // being forwarded.
                        default:
                            // Unknown WebView message → never leave vport filtered
                            if (doc != null)
                                LayerIsolationCommands.RequestUnisolate(doc);
                            break;
                    }

                    // Runs for every case that breaks rather than returns, so the hosted view
                    // model sees the message after the shared handling.
                    _viewModel.ProcessWebMessageFromHost(message);

                }
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogMessage("WebView disposed during message processing", ex);
                lock (_disposalLock)
                {
                    // Marks the instance disposed so that later messages stop at the disposed
                    // check.
                    _disposed = true;
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogMessage("Error processing web message", ex);
            }
        }

        /// <summary>
        /// Loads unresolved 2D issues for the document and opens their review through a new service
        /// instance.
        /// </summary>
        private void LoadUnresolved2DIssuesAndOpenReview(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var service = new UnresolvedIssuesReviewService();
            service.LoadUnresolved2DIssuesAndOpenReview(doc);
        }
        #endregion
    }
}
