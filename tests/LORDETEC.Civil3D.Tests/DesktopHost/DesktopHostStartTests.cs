/*
 * Runs DesktopHostProgram.Main end to end inside the test process. StartOwner runs a first Main on
 * an STA thread as the owning instance, and later Main calls, made on the test thread or in a
 * child process, pass their flags to it; WaitFor then polls the captured console for the lines
 * each step prints. Console.Out is redirected into a thread-safe StringWriter for each test's
 * lifetime, and the companion's app-data root points at a temporary folder through an environment
 * variable. The collection attribute keeps these tests serial, since they share one console, one
 * app-data root and the instance's pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.DesktopHost;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PortalApi;
using Xunit;

namespace LORDETEC.Civil3D.Tests.DesktopHost {
    /// <summary>
    /// The companion's start as the program joins it: a first Main owns the instance, later Mains
    /// hand their flags to it over the command pipe and exit.
    /// </summary>
    [Collection(DesktopHostCollection.Name)]
    public class DesktopHostStartTests : IDisposable {
        /// <summary>
        /// Collects everything written to Console.Out during a test, including lines copied in from
        /// the plug-in host's child process; WaitFor polls it.
        /// </summary>
        private readonly SyncWriter _output = new SyncWriter();
        /// <summary>
        /// Saved so Dispose can restore it; without that, later test classes would keep writing
        /// into this test's writer.
        /// </summary>
        private readonly TextWriter _previousOut = Console.Out;

        public DesktopHostStartTests() {
            DesktopHostCollection.UseTemporaryAppData();
            Console.SetOut(_output);
        }

        public void Dispose() {
            Console.SetOut(_previousOut);
        }

        [Fact]
        public void LaterStartsHandTheirFlagsToTheRunningInstanceAndShutdownEndsIt() {
            // An ordinary start (the plug-in passes no --owner-pid) watches for crashes.
            Task<int> first = StartOwner("--quiet");

            // Main returns 0 once the flag is passed on, but the "Handling:" line comes from the
            // owner, so the test waits for that line separately.
            Assert.Equal(0, DesktopHostProgram.Main(new[] { "--open-test-report", "--quiet" }));
            WaitFor("Handling: --open-test-report");
            Assert.Equal(0, DesktopHostProgram.Main(new[] { "--shutdown" }));

            Assert.True(first.Wait(TimeSpan.FromSeconds(20)), "the first instance did not stop");
            Assert.Equal(0, first.Result);
            string output = _output.ToString();
            Assert.Contains("Watching for crashes", output);
            // --quiet stays with the start that gave it: the forwarded report flag reaches the
            // window step, where WPF is missing under Mono.
            Assert.Contains("Handed to the running instance: --open-test-report", output);
            // Assert.Matches takes a regular expression, and the alternation accepts either
            // message, whichever this build prints.
            Assert.Matches("The window for test-report (can't open here|is not in this build)", output);
            Assert.Contains("Stopped", output);
        }

        [Fact]
        public void DeepLinksAreRoutedToTheirFlagsAndMixedOrUnknownLinksToNothing() {
            Task<int> first = StartOwner("--quiet");

            // An upper-case scheme is accepted, and the civil-year query parameter becomes the
            // --civil-year option.
            DesktopHostProgram.Main(new[] { "LORDETEC://open/testing-files?civil-year=2025" });
            WaitFor("Handling: --open-testing-files --civil-year 2025");
            // A link with other arguments, or to an unknown route, expands to no flags at all, so
            // the --shutdown beside it is dropped too.
            Assert.Empty(DesktopDeepLink.ExpandArguments(new[] { "lordetec://login", "--shutdown" }));
            Assert.Empty(DesktopDeepLink.ExpandArguments(new[] { "lordetec://open/settings" }));
            DesktopHostProgram.Main(new[] { "--shutdown" });

            Assert.True(first.Wait(TimeSpan.FromSeconds(20)), "the first instance did not stop");
            // The testing-files route opens the account/testing-files window.
            Assert.Matches("The window for account/testing-files (can't open here|is not in this build)", _output.ToString());
        }

        [Fact]
        public void AStartInAnotherProcessWithNothingToHandOverLeavesTheRunningInstanceItsPipe() {
            Task<int> first = StartOwner("--quiet");

            // Under Mono the instance mutex does not reach another process: only the pipe can
            // stop this start from becoming a second instance that takes the pipe's name.
            using (Process later = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LORDETEC.Civil3D.DesktopHost.exe"), "--quiet") { UseShellExecute = false, RedirectStandardOutput = true })) {
                bool ended = later.WaitForExit(20000);
                // The child is killed before the assertion, so a stuck second instance does not
                // outlive the test.
                if (!ended) later.Kill();
                Assert.True(ended, "the later start stayed as a second instance");
            }
            // Proves the owner still serves its pipe after the child's attempt.
            DesktopHostProgram.Main(new[] { "--open-test-report", "--quiet" });
            WaitFor("Handling: --open-test-report");
            DesktopHostProgram.Main(new[] { "--shutdown" });
            Assert.True(first.Wait(TimeSpan.FromSeconds(20)), "the first instance did not stop");
        }

        [Fact]
        public void ShutdownWithNoRunningInstanceStartsAndEndsAtOnce() {
            // With no instance running, this start handles --shutdown-for-install itself and its
            // Main returns without any further call.
            Task<int> only = StartOwner("--shutdown-for-install");

            Assert.True(only.Wait(TimeSpan.FromSeconds(20)), "the start did not end");
            Assert.Equal(0, only.Result);
            Assert.Contains("Handling: --shutdown-for-install", _output.ToString());
        }

        [Fact]
        public void ACrashReportCarriesItsBundleAndDumpAndIsConfirmedOnlyWhenSubmitted() {
            // The incident's artifacts lie outside the folders the running listener watches.
            string artifacts = Path.Combine(DesktopHostCollection.UseTemporaryAppData(), "incident-" + Guid.NewGuid().ToString("N"));
            string cerSession = Directory.CreateDirectory(Path.Combine(artifacts, "cer-session")).FullName;
            File.WriteAllText(Path.Combine(cerSession, "session.xml"), "<session/>");
            string dump = Path.Combine(artifacts, "acad.exe.4812.dmp");
            // 2048 zero bytes, matching DumpSizeBytes and the size asserted for the dump
            // attachment.
            File.WriteAllBytes(dump, new byte[2048]);
            var record = new DesktopCrashRecord {
                SourceKind = DesktopCrashSourceKind.WerDump | DesktopCrashSourceKind.CerSession,
                DumpPath = dump, DumpSizeBytes = 2048, CerSessionPath = cerSession, OccurredUtc = DateTime.UtcNow,
                Fingerprint = dump + "|2048", IdentityHash = "INCIDENT", IsUploadable = true
            };

            DesktopBugReportPayload payload = DesktopHostProgram.BuildCrashReportPayload(record);
            // The first attachment is the zipped bundle, and the second is the dump itself.
            DesktopHostAttachmentPayload bundle = payload.Attachments[0];
            Assert.True(bundle.Required);
            // The bundle's folder is a crash bundle (the one the pruning keeps five of).
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(bundle.LocalPath), "crash-manifest.json")));
            using (ZipArchive zip = ZipFile.OpenRead(bundle.LocalPath)) {
                // The zip may hold more entries, but it must hold these five.
                Assert.Subset(zip.Entries.Select(entry => entry.FullName).ToHashSet(),
                    new[] { "report-context.json", "crash-context.json", "crash-manifest.json", "cer/session.xml", "evidence-manifest.json" }.ToHashSet());
            }
            Assert.Equal("acad.exe.4812.dmp", payload.Attachments[1].FileName);
            Assert.Equal(2048, payload.Attachments[1].FileSizeBytes);
            JObject page = payload.ToHostPayloadObject();
            // The page lists both attachments, the bundle and the dump.
            Assert.Equal(2, ((JArray)page["attachments"]["files"]).Count);
            Assert.Equal("INCIDENT", page["crashContext"]["identity"]);
            Assert.NotNull(page["reportContext"]["hardware_snapshot"]);
            // A dump too large to upload stays out, named as unavailable.
            record.IsUploadable = false;
            DesktopBugReportPayload tooLarge = DesktopHostProgram.BuildCrashReportPayload(record);
            Assert.Single(tooLarge.Attachments);
            Assert.Equal("acad.exe.4812.dmp", tooLarge.AttachmentWarnings.Single().Parameters["fileName"]);

            // The owner starts only after the payload checks, and the test waits until it watches
            // for crashes, because the confirm and close handlers write the listener's state file.
            Task<int> first = StartOwner("--quiet");
            WaitFor("Watching for crashes");
            string statePath = DesktopHostPaths.GetCrashListenerStatePath();
            // Closing without a submission leaves the fingerprint out of the state file; only
            // Submitted followed by Closed writes it there.
            DesktopHostProgram.OnCrashReportClosed(record);
            Assert.DoesNotContain(record.Fingerprint, File.ReadAllText(statePath));
            DesktopHostProgram.OnCrashReportSubmitted(record);
            DesktopHostProgram.OnCrashReportClosed(record);
            Assert.Contains(record.Fingerprint, File.ReadAllText(statePath));
            DesktopHostProgram.Main(new[] { "--shutdown" });
            Assert.True(first.Wait(TimeSpan.FromSeconds(20)), "the first instance did not stop");
        }

        [Fact]
        public void ACrashReportHandsThePageNoLocalPathOfTheLastRunsDrawing() {
            // The plug-in's last run worked on a saved drawing, whose name is its full path.
            PluginActivityTracker.RecordOperation("surface-export", "transaction-start", @"C:\Projects\Lot 12\site.dwg");
            PluginActivityTracker.RecordOperation("surface-export", "transaction-complete", @"C:\Projects\Lot 12\site.dwg");
            TestReportContextStore.SaveLastRunFromProjectJson(null, "1.0.0", "2025");
            var record = new DesktopCrashRecord {
                SourceKind = DesktopCrashSourceKind.CerSession, OccurredUtc = DateTime.UtcNow, IdentityHash = "INCIDENT"
            };

            JObject page = DesktopHostProgram.BuildCrashReportPayload(record).ToHostPayloadObject();

            Assert.Equal("surface-export", (string)page["reportContext"]["processing_context"]["operation"]);
            // Descendants walks the whole page, so no string value anywhere may start with the
            // project folder, even though the operation name above is kept.
            Assert.DoesNotContain(page.Descendants().OfType<JValue>(), value => (value.Value as string)?.StartsWith(@"C:\Projects") == true);
        }

        [Fact]
        public void InstallUpdateReachesTheCoordinatorsInstallAndAClickOnAFailureNoticeInstallsNothing() {
            // A unique releases folder per run, so no earlier release can be served.
            string releases = Path.Combine(Path.GetTempPath(), "lordetec-releases-" + Guid.NewGuid().ToString("N"));
            // Port 0 picks a free port, and a null log discards the server's lines.
            using (var server = new PortalApiServer(0, "surveyor@example.com", releases, null)) {
                server.Start();
                // Points the update check at this server; the finally block clears it, so later
                // tests do not reach a stopped server.
                Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", server.BaseUrl);
                try {
                    // A high version number, published through the server's base URL.
                    OutsideServerTests.PublishRelease(releases, server.BaseUrl, "99.0.0");
                    // StartOwner waits for "Handling: --quiet --check-for-updates" before
                    // returning.
                    Task<int> first = StartOwner("--quiet", "--check-for-updates");
                    // The installer's Authenticode signature can't be checked under Mono, so the
                    // background download fails, and its notice offers no install on a click.
                    WaitFor("LORDETEC - Update download failed");
                    // Clicking the failure balloon must not start an install.
                    DesktopHostProgram.OnTrayBalloonClicked();
                    Assert.DoesNotContain("Installing", _output.ToString());

                    // An explicit install goes on to the preparation step, which fails there.
                    DesktopHostProgram.InstallUpdate();
                    WaitFor("LORDETEC - Update failed: The update could not be prepared");
                    DesktopHostProgram.Main(new[] { "--shutdown" });
                    Assert.True(first.Wait(TimeSpan.FromSeconds(20)), "the first instance did not stop");
                }
                finally {
                    Environment.SetEnvironmentVariable("CFB_E2E_UPDATE_BASE_URL", null);
                }
            }
        }

        [Fact]
        public void ThePlugInsStartLaunchesTheBuiltCompanionAndTestingFilesHandsItsRoute() {
            // The host stand-in in a process of its own (there the plug-in finds the companion built in the development
            // tree): its start's EnsureStarted launches the companion, whose output goes to the host's; TESTINGFILES'
            // LaunchRoute starts it again with the route, which hands it to the running instance.
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Civil3DHost.exe");
            var start = new ProcessStartInfo("mono", "\"" + host + "\" \"" + Start.PluginHost.ExampleDrawing + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process plugIn = Process.Start(start)) {
                // Copies the child's stdout into _output, so WaitFor sees the companion's lines; a
                // null Data marks the end of the stream.
                plugIn.OutputDataReceived += (sender, line) => { if (line.Data != null) _output.WriteLine(line.Data); };
                plugIn.BeginOutputReadLine();
                try {
                    WaitFor("Handling: --ensure-started");
                    // Typed as a command to the host, which launches the route.
                    plugIn.StandardInput.WriteLine("TESTINGFILES");
                    WaitFor("Handling: --open-testing-files");
                    Assert.Matches("The window for account/testing-files (can't open here|is not in this build)", _output.ToString());
                }
                finally {
                    // Closing stdin lets the host end; the --shutdown is passed to the companion
                    // the host started.
                    plugIn.StandardInput.Close();
                    DesktopHostProgram.Main(new[] { "--shutdown" });
                }
                // "Stopped" comes from that companion through the host's copied output.
                WaitFor("Stopped");
                Assert.True(plugIn.WaitForExit(20000), "the host did not end");
            }
        }

        [Fact]
        public void EnableWerWritesFullCrashDumpsOfTheHostIntoTheCompanionsDumpFolder() {
            // --enable-wer (the elevated start the plug-in asks for): WER's LocalDumps for acad.exe in the machine's
            // registry (under Mono, its file-backed registry).
            string root = DesktopHostCollection.UseTemporaryAppData();
            const string acad = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\acad.exe";
            try {
                Assert.Equal(0, DesktopHostProgram.Main(new[] { "--enable-wer" }));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(acad)) {
                    // In WER's LocalDumps, DumpType 2 means full dumps and DumpCount caps how many
                    // dumps are kept.
                    Assert.Equal(2, key.GetValue("DumpType"));
                    Assert.Equal(Path.Combine(root, "CrashDumps"), key.GetValue("DumpFolder"));
                    Assert.Equal(2, key.GetValue("DumpCount"));
                }
            }
            finally {
                // Removes the key even when an assertion fails; with false, a missing key raises
                // no error.
                Registry.LocalMachine.DeleteSubKeyTree(acad, false);
            }
        }

        private Task<int> StartOwner(params string[] args) {
            // Carries Main's return value, or its exception, back to the test as a Task.
            var thread = new TaskCompletionSource<int>();
            var owner = new Thread(() => {
                try {
                    thread.SetResult(DesktopHostProgram.Main(args));
                }
                catch (Exception ex) {
                    thread.SetException(ex);
                }
            });
            // WPF windows need a single-threaded apartment, so the owner's window step runs on an
            // STA thread.
            owner.SetApartmentState(ApartmentState.STA);
            owner.Start();
            // Returns only once the owner prints its first line: StartOwner("--quiet") waits for
            // "Handling: --quiet".
            WaitFor("Handling: " + string.Join(" ", args));
            return thread.Task;
        }

        private void WaitFor(string text) {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms and fails after 20 s, putting the whole output in the failure
            // message.
            while (!_output.ToString().Contains(text)) {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "no \"" + text + "\" in:\n" + _output);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The owner thread, the child-output callback and the test thread write and read at the
        /// same time, and StringWriter has no locking of its own.
        /// </summary>
        private sealed class SyncWriter : StringWriter {
            public override void Write(char value) { lock (this) base.Write(value); }
            public override void Write(string value) { lock (this) base.Write(value); }
            public override void WriteLine(string value) { lock (this) base.WriteLine(value); }
            public override string ToString() { lock (this) return base.ToString(); }
        }
    }

    /// <summary>
    /// DisableParallelization also keeps this collection from running alongside other collections.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DesktopHostCollection {
        public const string Name = "DesktopHost";

        /// <summary>The companion's files (state, logs, dumps) go under a temporary root.</summary>
        internal static string UseTemporaryAppData() {
            // A fixed folder name, so files written by one test stay there for the next.
            string root = Path.Combine(Path.GetTempPath(), "lordetec-desktophost-tests");
            Directory.CreateDirectory(root);
            // The variable the companion reads to root its state, logs and dumps in this folder.
            Environment.SetEnvironmentVariable("CFB_E2E_LOCAL_APP_DATA_ROOT", root);
            return root;
        }
    }
}
