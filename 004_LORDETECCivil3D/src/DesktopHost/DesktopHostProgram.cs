using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.DesktopHost {
    /// <summary>
    /// The companion's start. A later start hands its flags to the running instance and exits;
    /// the first one owns the instance and serves its own flags and every forwarded one on this
    /// thread's dispatcher until --shutdown. Windows open in OpenWindow (DesktopHostProgram.Window.cs),
    /// the only part that needs WPF's PresentationFramework.
    /// </summary>
    internal static partial class DesktopHostProgram {
        private const string InstanceMutexName = "Local\\LORDETEC.Civil3D.DesktopHost";
        private static readonly object SignInSync = new object();
        private static Dispatcher _dispatcher;
        private static DesktopUpdateCoordinator _updateCoordinator;
        private static DesktopCrashListener _crashListener;
        private static CancellationTokenSource _signIn;

        [STAThread]
        internal static int Main(string[] args) {
            args = DesktopDeepLink.ExpandArguments(args);
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.EnableWerFlag)) {
                // The plug-in starts this elevated only to register AutoCAD crash dumps.
                DesktopCrashDumpConfigurator.EnableForAcad();
                return 0;
            }

            if (DesktopSingleInstanceCommandRelay.TrySendToRunningInstance(args)) {
                Report("Handed to the running instance: " + string.Join(" ", DesktopCommandLine.GetForwardableArguments(args)));
                return 0;
            }

            using (var instance = new Mutex(true, InstanceMutexName, out bool owned)) {
                if (!owned) {
                    Report("Another instance is running; nothing to hand to it");
                    return 0;
                }

                try {
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    _updateCoordinator = new DesktopUpdateCoordinator(Notify);
                    using (var relay = new DesktopSingleInstanceCommandRelay(forwarded => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => HandleArguments(forwarded))))) {
                        relay.Start();
                        Report("Started (pid " + Process.GetCurrentProcess().Id + ")");
                        _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => HandleArguments(args)));
                        Dispatcher.Run();
                    }

                    _crashListener?.Dispose();
                    _crashListener = null;
                    lock (SignInSync) {
                        _signIn?.Cancel();
                    }
                    Report("Stopped");
                    WebView2InitLogger.Instance.FlushLogBuffer();
                    return 0;
                }
                finally {
                    instance.ReleaseMutex();
                }
            }
        }

        /// <summary>Ends the dispatcher loop, and with it Main (queued, as Mono's WindowsBase has no BeginInvokeShutdown).</summary>
        internal static void RequestShutdown() {
            _dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(_dispatcher.InvokeShutdown));
        }

        private static void HandleArguments(string[] args) {
            Report("Handling: " + string.Join(" ", args));
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.ShutdownFlag)
                || DesktopCommandLine.HasFlag(args, DesktopCommandLine.ShutdownForInstallFlag)) {
                RequestShutdown();
                return;
            }

            if (_crashListener == null && DesktopCommandLine.TryGetOwnerProcessId(args, out int ownerProcessId)) {
                Report("Watching for crashes of the owner process " + ownerProcessId);
                _crashListener = new DesktopCrashListener(OnCrashDetected);
                _crashListener.Start();
            }

            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.CancelBrowserSignInFlag)) {
                lock (SignInSync) {
                    _signIn?.Cancel();
                }
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.SignInWithBrowserFlag)) {
                StartBrowserSignIn(DesktopCommandLine.TryGetSignInRequest(args, out Guid requestId) ? requestId : (Guid?)null);
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.CheckForUpdatesFlag)) {
                _ = CheckForUpdatesAsync();
            }

            // --quiet is never forwarded, so it keeps windows shut only for the start it came with.
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.QuietFlag)) {
                return;
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.OpenLoginFlag)) {
                ShowWindow("login", "LORDETEC - Sign In", null, null);
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.OpenBugReportFlag)) {
                ShowWindow("bug-report", "LORDETEC - Bug Report", null, null);
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.OpenTestReportFlag)) {
                ShowWindow("test-report", "LORDETEC - Test Report", null, null);
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.OpenTestingFilesFlag)) {
                ShowWindow("account/testing-files", "LORDETEC - Testing Files", null, null,
                    DesktopCommandLine.TryGetCivilYear(args, out int civilYear) ? civilYear : (int?)null);
            }
        }

        private static async Task CheckForUpdatesAsync() {
            try {
                await _updateCoordinator.CheckForUpdatesAsync(silent: false);
                Report(_updateCoordinator.UpdateAvailable
                    ? "Update available: " + _updateCoordinator.PendingUpdateVersion
                    : _updateCoordinator.PendingUpdateVersion == null
                        ? "No update known: the update server could not be reached (see the log)"
                        : "Up to date (latest " + _updateCoordinator.PendingUpdateVersion + ")");
            }
            catch (Exception ex) {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Check failed", ex);
                Report("Update check failed: " + ex.Message);
            }
        }

        private static void StartBrowserSignIn(Guid? requestId) {
            CancellationTokenSource cancellation;
            lock (SignInSync) {
                if (_signIn != null) {
                    if (requestId.HasValue) {
                        BrowserSignInRequest.Complete(requestId.Value, false, "A sign-in is already in progress.", alreadyInProgress: true);
                    }
                    return;
                }
                _signIn = cancellation = new CancellationTokenSource();
            }

            var signIn = new DesktopBrowserSignIn(
                () => EnvironmentManager.Instance.GetApiUrl(),
                () => EnvironmentManager.Instance.GetUrl(),
                url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
                completeSession: (result, token) => DesktopAuthBridgeService.Current.CompleteBrowserSignInAsync(result.AccessToken, result.RefreshToken, token));
            Task.Run(async () => {
                DesktopBrowserSignInResult result;
                try {
                    result = await signIn.SignInAsync(TimeSpan.FromMinutes(5), cancellation.Token).ConfigureAwait(false);
                }
                catch (Exception ex) {
                    WebView2InitLogger.Instance.LogMessage("[DesktopHost][Auth] Browser sign-in failed", ex);
                    result = DesktopBrowserSignInResult.Failed("Sign-in could not start: " + ex.Message, userCancelled: false);
                }

                Report(result.Succeeded ? "Signed in" : "Sign-in ended: " + result.Error);
                if (requestId.HasValue) {
                    BrowserSignInRequest.Complete(requestId.Value, result.Succeeded, result.Error, result.UserCancelled);
                }
                lock (SignInSync) {
                    _signIn = null;
                }
                cancellation.Dispose();
            });
        }

        /// <summary>
        /// Called off the UI thread; the bug-report window opens on the dispatcher. A submitted or
        /// dismissed prompt counts as handled; one that could not open is offered again later.
        /// </summary>
        private static void OnCrashDetected(DesktopCrashRecord record) {
            Report("Crash detected: " + record.IdentityHash + " (" + record.SourceKind + ")");
            var payload = new DesktopBugReportPayload {
                Prefill = new DesktopBugReportPrefill { Title = "Civil 3D closed unexpectedly" },
                CrashContext = new System.Collections.Generic.Dictionary<string, object> {
                    ["identity"] = record.IdentityHash,
                    ["source"] = record.SourceKind.ToString(),
                    ["occurredUtc"] = record.OccurredUtc.ToString("o"),
                    ["sizeBytes"] = record.SizeBytes
                }
            };
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if (!ShowWindow("bug-report", "LORDETEC - Bug Report", payload, () => _crashListener?.ConfirmCrashReportSubmitted(record))) {
                    _crashListener?.RevertCrashPrompt(record);
                }
            }));
        }

        /// <summary>
        /// False when no window opened because WPF can't load here (Mono). onClosed runs when the
        /// window closes, whether or not a report was sent.
        /// </summary>
        private static bool ShowWindow(string route, string title, DesktopBugReportPayload payload, Action onClosed, int? civilYear = null) {
            try {
                bool opened = false;
                OpenWindow(route, title, payload, civilYear, onClosed, ref opened);
                if (!opened) {
                    Report("The window for " + route + " is not in this build");
                }
                return opened;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException || ex is InvalidOperationException) {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] The window for " + route + " could not open", ex);
                Report("The window for " + route + " can't open here: " + ex.GetType().Name);
                return false;
            }
        }

        static partial void OpenWindow(string route, string title, DesktopBugReportPayload payload, int? civilYear, Action onClosed, ref bool opened);

        private static void Notify(ToolTipIcon icon, string title, string text, bool installOnClick) {
            Report(title + ": " + text);
        }

        private static void Report(string message) {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] " + message, null);
            Console.Out.WriteLine("[DesktopHost] " + message);
            Console.Out.Flush();
        }
    }
}
