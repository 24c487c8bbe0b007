/*
 * Runs the companion process. A start whose flags are handed to a running instance exits at once,
 * and so does the elevated crash-dump start. The start that takes the named mutex sets up the
 * dispatcher, the WPF application, the update coordinator, the tray and the command relay. It then
 * queues its own flags and blocks in Dispatcher.Run. Every flag set, local or forwarded, is
 * handled by HandleArguments on that dispatcher thread. Browser sign-in runs on the thread pool,
 * coordinated through SignInSync. Crash records go from the crash listener through
 * BuildCrashReportPayload to a bug-report window listed in CrashReportWindows. When the loop ends,
 * the tray, the listener and any sign-in are stopped before the mutex is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost {
    /// <summary>
    /// The companion's start. A later start hands its flags to the running instance and exits;
    /// the first one owns the instance and serves its own flags and every forwarded one on this
    /// thread's dispatcher until --shutdown. The WPF application object is made and windows open in
    /// DesktopHostProgram.Window.cs, the only part that needs WPF's PresentationFramework.
    /// </summary>
    internal static partial class DesktopHostProgram {
        /// <summary>
        /// The "Local\" prefix puts the mutex in the current Windows session's namespace, so only
        /// starts in the same logon session count as one instance.
        /// </summary>
        private const string InstanceMutexName = "Local\\LORDETEC.Civil3D.DesktopHost";
        /// <summary>
        /// Guards _signIn and _signInRequest, which the dispatcher thread and the sign-in task both
        /// read and write.
        /// </summary>
        private static readonly object SignInSync = new object();
        private static Dispatcher _dispatcher;
        private static DesktopUpdateCoordinator _updateCoordinator;
        private static DesktopCrashListener _crashListener;
        /// <summary>
        /// Non-null only while a browser sign-in is running; it is how a second sign-in is refused
        /// and how a cancel reaches the running one.
        /// </summary>
        private static CancellationTokenSource _signIn;
        /// <summary>
        /// Request id of the running sign-in, or null when the sign-in was started without one. A
        /// cancel must carry the same value to take effect.
        /// </summary>
        private static Guid? _signInRequest;
        /// <summary>The open crash reports (dispatcher thread only), each with what hands its window a newer payload.</summary>
        private static readonly Dictionary<DesktopCrashRecord, Action<DesktopBugReportPayload>> CrashReportWindows =
            new Dictionary<DesktopCrashRecord, Action<DesktopBugReportPayload>>();

        [STAThread]
        internal static int Main(string[] args) {
            args = DesktopDeepLink.ExpandArguments(args);
            // Checked before the single-instance handoff, so this registration start never
            // forwards its flags and never becomes the running instance.
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.EnableWerFlag)) {
                // The plug-in starts this elevated only to register AutoCAD crash dumps.
                DesktopCrashDumpConfigurator.EnableForAcad();
                return 0;
            }

            // When a running instance accepted the flags, this process has nothing left to do.
            if (DesktopSingleInstanceCommandRelay.TrySendToRunningInstance(args)) {
                Report("Handed to the running instance: " + string.Join(" ", DesktopCommandLine.GetForwardableArguments(args)));
                return 0;
            }

            // initiallyOwned asks for the mutex at creation; owned comes back false when another
            // process already holds it. That case means an instance exists even though the relay
            // could not reach it.
            using (var instance = new Mutex(true, InstanceMutexName, out bool owned)) {
                if (!owned) {
                    Report("Another instance is running; nothing to hand to it");
                    return 0;
                }

                // The finally releases the mutex on every path out of the instance's lifetime,
                // including an exception thrown from the loop.
                try {
                    // Captured before anything is queued, because the relay, the delayed update
                    // check and RequestShutdown all post to this dispatcher.
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    try {
                        // Only the load failures listed below are tolerated. Without an
                        // application object the companion still runs, but windows and the sign-in
                        // cookie step are unavailable.
                        CreateApplication();
                    }
                    catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException || ex is InvalidOperationException) {
                        Report("No WPF application here (" + ex.GetType().Name + "): no window, and no browser sign-in's WebView2 cookie step");
                    }
                    // The coordinator reports update notices through Notify, which prints them and
                    // shows them in the tray balloon when a tray exists.
                    _updateCoordinator = new DesktopUpdateCoordinator(Notify);
                    // StartTray returns only after the tray is up or has failed, so _tray is
                    // settled before any flag is handled.
                    StartTray();
                    // The relay calls its callback on its own thread; posting to the dispatcher
                    // makes every forwarded flag set run on the same thread as the local ones, one
                    // after another.
                    using (var relay = new DesktopSingleInstanceCommandRelay(forwarded => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => HandleArguments(forwarded))))) {
                        relay.Start();
                        Report("Started (pid " + Process.GetCurrentProcess().Id + ")");
                        // Queued rather than called directly, so the start's own flags are handled
                        // only once Dispatcher.Run below starts pumping.
                        _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => HandleArguments(args)));
                        // As the plug-in's start does its own: a silent update check 5 s after the start.
                        Task.Delay(5000).ContinueWith(delay => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _ = CheckForUpdatesAsync(silent: true))));
                        // Blocks until RequestShutdown queues InvokeShutdown; everything after
                        // this line is the instance's teardown.
                        Dispatcher.Run();
                    }

                    StopTray();
                    _crashListener?.Dispose();
                    _crashListener = null;
                    lock (SignInSync) {
                        // Because the sign-in task clears _signIn under this lock before disposing
                        // its source, a Cancel here sees either a live source or null.
                        _signIn?.Cancel();
                    }
                    Report("Stopped");
                    // Flushed last, so the "Stopped" line above still reaches the log.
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
            // A no-op before the dispatcher exists. Otherwise the shutdown is queued behind work
            // already posted, so that work runs first.
            _dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(_dispatcher.InvokeShutdown));
        }

        private static void HandleArguments(string[] args) {
            Report("Handling: " + string.Join(" ", args));
            // A shutdown flag ends handling at once: no listener is started and no sign-in, update
            // check or window is processed for that set.
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.ShutdownFlag)
                || DesktopCommandLine.HasFlag(args, DesktopCommandLine.ShutdownForInstallFlag)) {
                RequestShutdown();
                return;
            }

            // The listener watches the crash folders (WER dumps, CER sessions, AutoCAD crash logs),
            // not a process: the instance watches from its first start on.
            if (_crashListener == null) {
                Report("Watching for crashes");
                _crashListener = new DesktopCrashListener(OnCrashDetected);
                _crashListener.CrashRecordEnriched += OnCrashRecordEnriched;
                // The subscription to CrashRecordEnriched is made before Start, so no enrichment
                // raised by the listener can be missed.
                _crashListener.Start();
            }

            // Null when the flags carry no sign-in request id.
            Guid? requestId = DesktopCommandLine.TryGetSignInRequest(args, out Guid request) ? request : (Guid?)null;
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.CancelBrowserSignInFlag)) {
                lock (SignInSync) {
                    // A cancel names the request it cancels; another sign-in runs on.
                    if (Nullable.Equals(_signInRequest, requestId)) {
                        _signIn?.Cancel();
                    }
                }
            }
            // The cancel is handled before a new sign-in, so a set that carries both flags can end
            // the old sign-in and then start one. The new one is still refused if the old task has
            // not yet cleared _signIn.
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.SignInWithBrowserFlag)) {
                StartBrowserSignIn(requestId);
            }
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.CheckForUpdatesFlag)) {
                // Not awaited; CheckForUpdatesAsync catches its own errors, so a failure is
                // reported rather than left unobserved.
                _ = CheckForUpdatesAsync(silent: false);
            }

            // --quiet is never forwarded, so it keeps windows shut only for the start it came with.
            if (DesktopCommandLine.HasFlag(args, DesktopCommandLine.QuietFlag)) {
                // Sign-in, cancel and update checks above still run for a quiet set; only the
                // windows below are skipped.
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
                // The Civil year flag is only read for the testing-files window, which gets null
                // when the year is absent or not accepted.
                ShowWindow("account/testing-files", "LORDETEC - Testing Files", null, null,
                    DesktopCommandLine.TryGetCivilYear(args, out int civilYear) ? civilYear : (int?)null);
            }
        }

        private static async Task CheckForUpdatesAsync(bool silent) {
            try {
                await _updateCoordinator.CheckForUpdatesAsync(silent);
                // The three outcomes: an update is pending; PendingUpdateVersion is null, which
                // here is reported as the server being unreachable; or the latest version is
                // already installed.
                Report(_updateCoordinator.UpdateAvailable
                    ? "Update available: " + _updateCoordinator.PendingUpdateVersion
                    : _updateCoordinator.PendingUpdateVersion == null
                        ? "No update known: the update server could not be reached (see the log)"
                        : "Up to date (latest " + _updateCoordinator.PendingUpdateVersion + ")");
            }
            catch (Exception ex) {
                // Every exception is caught so the fire-and-forget callers never leave a faulted
                // task behind.
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Update] Check failed", ex);
                Report("Update check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only one browser sign-in runs at a time. A second request with an id is completed at
        /// once as already in progress, while one without an id is silently dropped.
        /// </summary>
        private static void StartBrowserSignIn(Guid? requestId) {
            CancellationTokenSource cancellation;
            lock (SignInSync) {
                if (_signIn != null) {
                    if (requestId.HasValue) {
                        BrowserSignInRequest.Complete(requestId.Value, false, "A sign-in is already in progress.", alreadyInProgress: true);
                    }
                    return;
                }
                // The source and the request id are set under the same lock that the cancel path
                // and the task's cleanup use, so the three always agree on which sign-in is
                // running.
                _signIn = cancellation = new CancellationTokenSource();
                _signInRequest = requestId;
            }

            // The URLs are passed as functions and read when the sign-in asks for them; the
            // browser is opened through the shell so the user's default handler is used.
            var signIn = new DesktopBrowserSignIn(
                () => EnvironmentManager.Instance.GetApiUrl(),
                () => EnvironmentManager.Instance.GetUrl(),
                url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
                completeSession: (result, token) => DesktopAuthBridgeService.Current.CompleteBrowserSignInAsync(result.AccessToken, result.RefreshToken, token));
            // Runs on the thread pool, keeping the dispatcher free for windows and further flags
            // while the user signs in.
            Task.Run(async () => {
                DesktopBrowserSignInResult result;
                try {
                    // A five-minute limit is passed to SignInAsync, and the token lets a cancel
                    // flag or shutdown end it earlier.
                    result = await signIn.SignInAsync(TimeSpan.FromMinutes(5), cancellation.Token).ConfigureAwait(false);
                }
                catch (Exception ex) {
                    WebView2InitLogger.Instance.LogMessage("[DesktopHost][Auth] Browser sign-in failed", ex);
                    // A start failure becomes an ordinary failed result, so the request below is
                    // still completed and the lock state is still cleared.
                    result = DesktopBrowserSignInResult.Failed("Sign-in could not start: " + ex.Message, userCancelled: false);
                }

                Report(result.Succeeded ? "Signed in" : "Sign-in ended: " + result.Error);
                if (requestId.HasValue) {
                    BrowserSignInRequest.Complete(requestId.Value, result.Succeeded, result.Error, result.UserCancelled);
                }
                // Cleared before Dispose, so no other thread can Cancel a source that is already
                // disposed.
                lock (SignInSync) {
                    _signIn = null;
                    _signInRequest = null;
                }
                cancellation.Dispose();
            });
        }

        /// <summary>
        /// Called off the UI thread; the bug-report window opens on the dispatcher. A report sent
        /// from it confirms the incident; one closed unsent, or one that could not open, gives the
        /// incident back to be offered again.
        /// </summary>
        private static void OnCrashDetected(DesktopCrashRecord record) {
            // Building the payload here, off the UI thread, keeps the bundle's file work off the
            // dispatcher; only the window is opened there.
            Report("Crash detected: " + record.IdentityHash + " (" + record.SourceKind + ")");
            DesktopBugReportPayload payload = BuildCrashReportPayload(record);
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                Action<DesktopBugReportPayload> updatePayload = ShowWindow("bug-report", "LORDETEC - Bug Report", payload,
                    () => OnCrashReportClosed(record), onSubmitted: () => OnCrashReportSubmitted(record));
                // No window means the report can't be shown here; reverting the prompt lets the
                // listener offer the incident again.
                if (updatePayload == null) {
                    _crashListener?.RevertCrashPrompt(record);
                }
                else {
                    // Recorded so that later enrichment of this record can reach the open window,
                    // until OnCrashReportClosed removes it.
                    CrashReportWindows[record] = updatePayload;
                }
            }));
        }

        /// <summary>Artifacts that join the incident while its report is open reach that report.</summary>
        private static void OnCrashRecordEnriched(DesktopCrashRecord record) {
            // The new payload is rebuilt from scratch, including a fresh support bundle.
            DesktopBugReportPayload payload = BuildCrashReportPayload(record);
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                // If the report window is already closed, or never opened, the enriched payload is
                // dropped.
                if (CrashReportWindows.TryGetValue(record, out Action<DesktopBugReportPayload> updatePayload)) {
                    updatePayload(payload);
                }
            }));
        }

        internal static void OnCrashReportSubmitted(DesktopCrashRecord record) {
            // Confirmation goes to the listener before the window closes; the close that follows
            // then reverts nothing.
            _crashListener?.ConfirmCrashReportSubmitted(record);
        }

        /// <summary>After a submission the incident is no longer in flight, and giving it back changes nothing.</summary>
        internal static void OnCrashReportClosed(DesktopCrashRecord record) {
            // Removed first, so no further enrichment is sent to a window that is closing.
            CrashReportWindows.Remove(record);
            _crashListener?.RevertCrashPrompt(record);
        }

        /// <summary>
        /// The incident's report: its support bundle, in a crash bundle folder marked by its
        /// crash-manifest.json (the record), holding the session's diagnostics, the CER session's
        /// files and the AutoCAD crash logs; then the WER dump where it can be uploaded, or a
        /// warning that it can't.
        /// </summary>
        internal static DesktopBugReportPayload BuildCrashReportPayload(DesktopCrashRecord record) {
            // Sent with the report and also written into the bundle; the time is ISO 8601
            // round-trip ("o") text.
            var crashContext = new Dictionary<string, object> {
                ["identity"] = record.IdentityHash,
                ["source"] = record.SourceKind.ToString(),
                ["occurredUtc"] = record.OccurredUtc.ToString("o"),
                ["sizeBytes"] = record.SizeBytes
            };
            JObject reportContext = DesktopTestReportContextFactory.BuildPayload(EnvironmentManager.Instance.Version);
            var payload = new DesktopBugReportPayload {
                Prefill = new DesktopBugReportPrefill { Title = "Civil 3D closed unexpectedly" },
                ReportContext = reportContext.ToObject<Dictionary<string, object>>(),
                CrashContext = crashContext,
                Attachments = new List<DesktopHostAttachmentPayload>(),
                AttachmentWarnings = new List<DesktopHostAttachmentMessagePayload>(),
                AttachmentErrors = new List<DesktopHostAttachmentMessagePayload>()
            };

            const string bundleName = "lordetec-support-bundle.zip";
            try {
                // Each call gets its own folder named by the current UTC time down to
                // milliseconds, for example crash-20240131-142502-123, so repeated builds for one
                // incident do not overwrite each other.
                string bundleDirectory = DesktopHostPaths.CombineUnder(
                    DesktopHostPaths.GetCrashBundlesDirectoryPath(), "crash-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
                Directory.CreateDirectory(bundleDirectory);
                string manifestPath = DesktopHostPaths.CombineUnder(bundleDirectory, "crash-manifest.json");
                // The manifest is the record itself serialized as JSON; it goes into the bundle
                // under its fixed archive name.
                File.WriteAllText(manifestPath, JsonConvert.SerializeObject(record, Formatting.Indented));
                var extraFiles = new List<SupportBundleFile> {
                    new SupportBundleFile { Path = manifestPath, ArchiveName = "crash-manifest.json", IgnoreDiagnosticBudget = true }
                };
                // Directory.Exists gives false for a null or missing path, so a record without a
                // CER session simply adds no cer/ files.
                if (Directory.Exists(record.CerSessionPath)) {
                    extraFiles.AddRange(Directory.GetFiles(record.CerSessionPath)
                        .Select(path => new SupportBundleFile { Path = path, ArchiveName = "cer/" + Path.GetFileName(path) }));
                }
                // Crash log paths are taken as they stand, each filed under autocad-logs/ by its
                // file name; a null list adds none.
                extraFiles.AddRange((record.AutoCadCrashLogPaths ?? Array.Empty<string>())
                    .Select(path => new SupportBundleFile { Path = path, ArchiveName = "autocad-logs/" + Path.GetFileName(path) }));
                string bundlePath = SupportBundleFactory.Create(DesktopHostPaths.CombineUnder(bundleDirectory, bundleName), reportContext,
                    record.ReadActivitySnapshot(), record.OccurredUtc, extraFiles, JObject.FromObject(crashContext));
                // The bundle is a required attachment, while the dump below is optional.
                payload.Attachments.Add(Attachment(bundlePath, "application/zip", required: true));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] The support bundle could not be built", ex);
                // A failed bundle is reported in the payload as an attachment error instead of
                // being thrown, so the report window can still open.
                payload.AttachmentErrors.Add(DesktopHostAttachmentMessagePayload.Unavailable(bundleName));
            }

            // An uploadable dump is attached; a dump that exists in the record but cannot be
            // uploaded is named in a warning instead, and a record without a dump adds neither.
            if (record.IsUploadable) {
                payload.Attachments.Add(Attachment(record.DumpPath, "application/octet-stream", required: false));
            }
            else if (!string.IsNullOrWhiteSpace(record.DumpPath)) {
                payload.AttachmentWarnings.Add(DesktopHostAttachmentMessagePayload.Unavailable(Path.GetFileName(record.DumpPath)));
            }
            return payload;
        }

        private static DesktopHostAttachmentPayload Attachment(string path, string mimeType, bool required) {
            // Size and write time are read from disk when the payload is built, so they describe
            // the file as it was at that moment.
            var file = new FileInfo(path);
            return new DesktopHostAttachmentPayload {
                FileName = file.Name,
                MimeType = mimeType,
                LocalPath = file.FullName,
                FileSizeBytes = file.Length,
                LastWriteUtc = file.LastWriteTimeUtc,
                Required = required
            };
        }

        /// <summary>
        /// Null when no window opened because WPF can't load here (Mono); else what hands the open
        /// window a newer bug-report payload. onSubmitted runs when a report is sent from the
        /// window, onClosed when the window closes, whether or not a report was sent.
        /// </summary>
        private static Action<DesktopBugReportPayload> ShowWindow(string route, string title, DesktopBugReportPayload payload, Action onClosed,
            int? civilYear = null, Action onSubmitted = null) {
            // The same WPF load failures tolerated at startup are caught here, so a missing
            // PresentationFramework costs only the window.
            try {
                Action<DesktopBugReportPayload> updatePayload = null;
                OpenWindow(route, title, payload, civilYear, onClosed, onSubmitted, ref updatePayload);
                // When OpenWindow has no implementation, the call to it is removed at compile time
                // and updatePayload stays null.
                if (updatePayload == null) {
                    Report("The window for " + route + " is not in this build");
                }
                return updatePayload;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException || ex is InvalidOperationException) {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost] The window for " + route + " could not open", ex);
                Report("The window for " + route + " can't open here: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Implemented in DesktopHostProgram.Window.cs. Without an implementation, calls to these
        /// methods are dropped at compile time.
        /// </summary>
        static partial void CreateApplication();

        static partial void OpenWindow(string route, string title, DesktopBugReportPayload payload, int? civilYear, Action onClosed, Action onSubmitted,
            ref Action<DesktopBugReportPayload> updatePayload);

        private static void Report(string message) {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] " + message, null);
            // Output goes to the console as well as the log, flushed each time, so anyone reading
            // the process's output sees each line as it happens.
            Console.Out.WriteLine("[DesktopHost] " + message);
            Console.Out.Flush();
        }
    }
}
