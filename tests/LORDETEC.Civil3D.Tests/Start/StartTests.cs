using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using Inspection = LiveInspectionClient.Program;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Start {
    // The plug-in's start through the host stand-in, and the ribbon's buttons against the commands the host registers.
    [Collection(PluginHost.Collection)]
    public class StartTests {
        [Fact]
        public void InitializeWiresTheDocumentEventsAndTerminateUnwiresThem() {
            // The input starts GETSELECTEDLAYER and then cancels it. afterSession runs after the
            // session has ended (so after Terminate) but before the pending events are flushed, so
            // anything the late drawing triggered would still land in the trace.
            List<string> events = PluginHost.Run("GETSELECTEDLAYER\n*Cancel*\n", out string output, afterSession: () => {
                // Once Terminate has run, a new drawing is no longer wired by the plug-in's DocumentCreated handler.
                var late = CoreApplication.DocumentManager.Open(PluginHost.ExampleDrawing);
                CoreApplication.DocumentManager.Close(late);
            });

            Assert.Contains("Loaded LORDETEC.Civil3D.Common", output);
            // Exactly one initialization event: the drawing opened after Terminate must not add a
            // second one.
            Assert.Equal(1, events.Count(e => e == "document-events-initialized"));
            int willStart = events.IndexOf("command-will-start");
            Assert.True(willStart >= 0, string.Join(", ", events));
            // Events between the start and the outcome that don't begin with "command-" are
            // skipped, so the first command outcome after the start must be the cancellation.
            Assert.Equal("command-cancelled", events.Skip(willStart + 1).First(e => e.StartsWith("command-")));
        }

        [Fact]
        public void InitializeBuildsTheToolsTabWithButtonsBoundToRegisteredCommandsAndTerminateTakesItAway() {
            if (ComponentManager.Ribbon == null) ComponentManager.CreateRibbon();
            var document = CoreApplication.DocumentManager.Open(PluginHost.ExampleDrawing);
            IExtensionApplication plugin = new ApplicationPlugin();
            try {
                plugin.Initialize();
                // Single fails on zero tabs and also on two, so a repeated Initialize that adds a
                // duplicate tab would show up here.
                RibbonTab tab = ComponentManager.Ribbon.Tabs.Single(t => t.Title == "LORDETEC Tools");
                var registered = PluginHost.RegisteredCommandNames();
                // Where WPF loads, every panel holds buttons, each running a command the host registered. Under Mono the
                // start's command list (LordetecCommands) names a command class with a WPF member and can't be built:
                // the start reports it and the tab stands with no panels.
                if (!CommandListBuilds()) Assert.Empty(tab.Panels);
                else {
                    Assert.NotEmpty(tab.Panels);
                    Assert.All(tab.Panels, panel => Assert.NotEmpty(Buttons(panel.Source.Items)));
                }
                // When the command list can't be built there are no panels, and this loop checks
                // nothing.
                foreach (RibbonButton button in tab.Panels.SelectMany(p => Buttons(p.Source.Items))) {
                    // Both sides are trimmed, since RegisteredCommandNames trims each global name.
                    Assert.Contains(((string)button.CommandParameter).Trim(), registered);
                    new CommandHandler().Execute(button);
                    // After ReleaseSent, the line the handler sent is read back from host input,
                    // so each button must send its own command name and nothing else.
                    Civil3DApi.Hosting.HostInput.ReleaseSent();
                    Assert.Equal(((string)button.CommandParameter).Trim(), Civil3DApi.Hosting.HostInput.ReadLine());
                }
            }
            finally {
                // Terminate runs in finally so the tab is taken away even when an assertion above
                // fails; the check after the block depends on that.
                plugin.Terminate();
                CoreApplication.DocumentManager.Close(document);
            }
            Assert.DoesNotContain(ComponentManager.Ribbon.Tabs, t => t.Title == "LORDETEC Tools");
        }

        [Fact]
        public void TerminateTakesTheToolsTabAwayWhenAnotherAddInsTabHasNoId() {
            if (ComponentManager.Ribbon == null) ComponentManager.CreateRibbon();
            // This tab has a Title and no Id, which is the case Terminate must cope with while it
            // looks for its own tab.
            var other = new RibbonTab { Title = "Other Add-in" };
            ComponentManager.Ribbon.Tabs.Add(other);
            var document = CoreApplication.DocumentManager.Open(PluginHost.ExampleDrawing);
            IExtensionApplication plugin = new ApplicationPlugin();
            try {
                plugin.Initialize();
                Assert.Contains(ComponentManager.Ribbon.Tabs, t => t.Title == "LORDETEC Tools");
                plugin.Terminate();
                Assert.DoesNotContain(ComponentManager.Ribbon.Tabs, t => t.Title == "LORDETEC Tools");
            }
            finally {
                CoreApplication.DocumentManager.Close(document);
                // ToList copies the matches first, because removing from Tabs while enumerating it
                // would fail.
                foreach (var tab in ComponentManager.Ribbon.Tabs.Where(t => t == other || t.Title == "LORDETEC Tools").ToList()) ComponentManager.Ribbon.Tabs.Remove(tab);
            }
        }

        [Fact]
        public void InitializeStartsTheLiveInspectionBridgeWhichAnswersAWorkerFromTheOpenDrawing() {
            // A fresh GUID gives each run its own pipe name, so it can't meet a pipe left over
            // from another run.
            string pipe = "lordetec-inspect-" + Guid.NewGuid().ToString("N");
            // The worker's files: the handoff is there and the heartbeat is fresh.
            var variables = new Dictionary<string, string> {
                ["CFB_LIVE_INSPECTION_PIPE_NAME"] = pipe, ["CFB_LIVE_INSPECTION_TOKEN"] = "worker-token",
                ["CFB_LIVE_INSPECTION_HANDOFF_PATH"] = Path.GetTempFileName(), ["CFB_LIVE_INSPECTION_HEARTBEAT_PATH"] = Path.GetTempFileName()
            };
            foreach (var variable in variables) Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            JObject open = null, layers = null, entity = null, wrongToken = null, malformed = null;
            // The worker runs on the thread pool while the host session blocks this thread. It
            // writes the captured locals, which are read only after Wait.
            Task worker = Task.Run(() => {
                open = Inspection.Call(pipe, Inspection.Request("worker-token", "session.open", new JObject { ["expected_path"] = Path.GetFullPath(PluginHost.ExampleDrawing) }, null));
                // The document identity returned by session.open is passed with every later
                // request.
                var identity = (JObject)open["result"]["document"];
                layers = Inspection.Call(pipe, Inspection.Request("worker-token", "cad.layers.list", null, identity));
                entity = Inspection.Call(pipe, Inspection.Request("worker-token", "cad.entity.get", new JObject { ["handle"] = "100" }, identity));
                wrongToken = Inspection.Call(pipe, Inspection.Request("another-token", "cad.layers.list", null, identity));
                // A raw frame: a 4-byte length of 7, then the 7 bytes of "{ nope ", which is not
                // valid JSON. The length matches, so only the content is at fault.
                malformed = Inspection.Exchange(pipe, BitConverter.GetBytes(7).Concat(Encoding.UTF8.GetBytes("{ nope ")).ToArray());
            });
            try {
                // The host waits at its command line, idle, until the worker is done.
                PluginHost.Run(PluginHost.ExampleDrawing, new InputUntil(worker), out _, out _);
            }
            finally {
                // The variables are cleared so that later sessions in the process don't start the
                // bridge.
                foreach (var variable in variables) Environment.SetEnvironmentVariable(variable.Key, null);
                File.Delete(variables["CFB_LIVE_INSPECTION_HANDOFF_PATH"]);
                File.Delete(variables["CFB_LIVE_INSPECTION_HEARTBEAT_PATH"]);
            }

            // Wait rethrows any failure from the worker before the replies are inspected.
            worker.Wait();
            Assert.True((bool)open["success"], open.ToString());
            Assert.Contains("C-LL", layers["result"]["items"].Select(layer => (string)layer["name"]));
            Assert.Equal("Polyline", (string)entity["result"]["type"]);
            Assert.Equal("C-LL", (string)entity["result"]["layer"]);
            Assert.Equal("unauthorized", (string)wrongToken["error"]["code"]);
            Assert.Equal("invalid_request", (string)malformed["error"]["code"]);
        }

        [Fact]
        public void InitializeRegistersThePlugInForLoadingAndUnregisterRemovesIt() {
            string applications = HostApplicationServices.Current.UserRegistryProductRootKey + @"\Applications";
            string plugIn = applications + @"\" + typeof(BaseCommand).Assembly.GetName().Name;
            // Any entry from an earlier run is removed first; passing false means a missing entry
            // doesn't throw.
            using (RegistryKey keys = Registry.CurrentUser.OpenSubKey(applications, true)) keys.DeleteSubKeyTree(typeof(BaseCommand).Assembly.GetName().Name, false);

            // An empty input runs a session that only starts and stops the plug-in.
            PluginHost.Run("", out _);
            using (RegistryKey registered = Registry.CurrentUser.OpenSubKey(plugIn)) {
                Assert.NotNull(registered);
                Assert.Equal(typeof(BaseCommand).Assembly.Location, registered.GetValue("LOADER"));
                // MANAGED is stored as a DWORD, so it comes back as an int.
                Assert.Equal(1, registered.GetValue("MANAGED"));
            }
            // The UNREGISTER command, run in a second session, must delete the whole key.
            PluginHost.Run("UNREGISTER\n", out _);
            Assert.Null(Registry.CurrentUser.OpenSubKey(plugIn));
        }

        private sealed class InputUntil : TextReader {
            private readonly Task _done;
            public InputUntil(Task done) { _done = done; }
            /// <summary>
            /// Blocks until the task finishes, whether it succeeds or fails, then returns null,
            /// which the host takes as the end of input, so the session ends.
            /// </summary>
            public override string ReadLine() { Task.WhenAny(_done).Wait(); return null; }
        }

        private static bool CommandListBuilds() {
            // Constructing the command list forces its type to load; under Mono a member typed
            // from WPF makes that throw TypeLoadException.
            try { new LordetecCommands(); return true; }
            catch (TypeLoadException) { return false; }
        }

        /// <summary>
        /// Row panels nest items, so the search recurses and yields the buttons in a flat order.
        /// </summary>
        private static IEnumerable<RibbonButton> Buttons(IEnumerable<RibbonItem> items) {
            foreach (RibbonItem item in items) {
                if (item is RibbonButton button) yield return button;
                if (item is RibbonRowPanel row) foreach (RibbonButton inner in Buttons(row.Items)) yield return inner;
            }
        }
    }

    // The host stand-in is one per process (its application, documents and console), so sessions run one at a time.
    [CollectionDefinition(PluginHost.Collection, DisableParallelization = true)]
    public class PluginHostCollection { }

    // Runs the plug-in in the host stand-in on the example drawing and reads the plug-in's own event trace.
    internal static class PluginHost {
        internal const string Collection = "Plug-in host";
        /// <summary>
        /// Found once when the type initializes; if no stubs file exists above the test directory,
        /// the first use of PluginHost fails.
        /// </summary>
        internal static readonly string ExampleDrawing = FindExampleDrawing();

        // The global names the host registers: every [CommandMethod] of the plug-in whose class loads.
        internal static HashSet<string> RegisteredCommandNames() {
            Type[] types;
            // When some types fail to load, the ones that did load are kept, matching what the
            // host can register.
            try { types = typeof(BaseCommand).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            // Case-insensitive, so a name differing only in case counts as registered.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in types) {
                MethodInfo[] methods;
                // DeclaredOnly keeps inherited command methods from being read again through each
                // derived class. A type whose methods can't be reflected is skipped.
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch (System.Exception) { continue; }
                foreach (MethodInfo method in methods) {
                    try { foreach (CommandMethodAttribute a in method.GetCustomAttributes(typeof(CommandMethodAttribute), false)) names.Add(a.GlobalName.Trim()); }
                    catch (System.Exception) { }
                }
            }
            return names;
        }

        internal static List<string> Run(string input, out string output, Action afterSession = null) {
            return Run(ExampleDrawing, input, out output, out _, afterSession);
        }

        internal static List<string> Run(string drawing, string input, out string output, out List<JObject> details, Action afterSession = null) {
            return Run(drawing, new StringReader(input), out output, out details, afterSession);
        }

        internal static List<string> Run(string drawing, TextReader input, out string output, out List<JObject> details, Action afterSession = null) {
            string eventsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
            var writer = new StringWriter();
            TextWriter previous = Console.Out;
            // The trace path is set before the plug-in is reset and started, so its first events
            // already go to this file.
            Environment.SetEnvironmentVariable("CFB_E2E_PLUGIN_EVENTS_PATH", eventsPath);
            Console.SetOut(writer);
            StartPlugInAfresh();
            try {
                Civil3DHost.Session.Run(typeof(BaseCommand).Assembly, drawing, input);
                afterSession?.Invoke();
                // Flushing comes after afterSession, so the trace includes events raised there.
                Civil3dE2EEventSink.FlushPending();
            }
            finally {
                Console.SetOut(previous);
                Environment.SetEnvironmentVariable("CFB_E2E_PLUGIN_EVENTS_PATH", null);
            }

            output = writer.ToString();
            // A session that traced nothing leaves no file and yields an empty list.
            details = File.Exists(eventsPath) ? File.ReadAllLines(eventsPath).Select(JObject.Parse).ToList() : new List<JObject>();
            File.Delete(eventsPath);
            // Only each line's "event" field is returned; the full objects come back through
            // details.
            return details.Select(e => (string)e["event"]).ToList();
        }

        // An earlier session's Terminate leaves the plug-in's shutdown flag set for the process (handles then resolve
        // to nothing); the host loads a plug-in once, so each session here starts from a fresh process's state.
        private static void StartPlugInAfresh() {
            foreach (string name in new[] { "_applicationShutdownInProgress", "_documentCloseStartedUtcTicks" }) {
                FieldInfo field = typeof(LORDETEC.Civil3D.Common.Managers.DocumentManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                // Convert.ChangeType turns 0 into the field's own type, for example false for a
                // bool flag or 0L for ticks.
                field.SetValue(null, Convert.ChangeType(0, field.FieldType));
            }
        }

        private static string FindExampleDrawing() {
            // Walks up from the test output directory until some ancestor contains
            // stubs/example-drawing.json.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent) {
                string path = Path.Combine(dir.FullName, "stubs", "example-drawing.json");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("stubs/example-drawing.json");
        }
    }
}
