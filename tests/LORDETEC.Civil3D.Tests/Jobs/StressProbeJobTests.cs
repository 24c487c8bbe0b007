using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LORDETEC.Civil3D.Tests.Start;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection(PluginHost.Collection)]
    public class StressProbeJobTests
    {
        [Fact]
        public void QuiescenceStressHoldsGatedWorkBackWhileItsTransactionIsOpen()
        {
            // CFB_E2E_CAD_QUIESCENCE_STRESS from the host: inert unless its variable is "1".
            List<string> events = PluginHost.Run("CFB_E2E_CAD_QUIESCENCE_STRESS\n", out _);
            Assert.Contains("command-ended", events);
            Assert.DoesNotContain(events, e => e.StartsWith("cad-quiescence-stress"));

            // Enabled, in a host of its own (the plug-in's unload leaves its shutdown flag set for the process, and the
            // probe does nothing during a shutdown): it queues work that needs a quiet drawing, then holds a transaction
            // open for 10.5 s. The work must not run in that time, and the gate gives it up as timed out. (What the
            // probe does next reads the UI dispatcher through System.Windows.Application, which Mono can't load.)
            string eventsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Civil3DHost.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : host, (mono ? "\"" + host + "\" " : "") + "\"" + PluginHost.ExampleDrawing + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["CFB_E2E_CAD_QUIESCENCE_STRESS"] = "1";
            start.EnvironmentVariables["CFB_E2E_PLUGIN_EVENTS_PATH"] = eventsPath;
            try
            {
                using (var process = Process.Start(start))
                {
                    process.StandardInput.WriteLine("CFB_E2E_CAD_QUIESCENCE_STRESS");
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(60000));
                    // The host's start launched the desktop companion, which (under Mono) holds the host's output open
                    // and would stay running after the test: it is stopped.
                    LORDETEC.Civil3D.DesktopHost.DesktopHostProgram.Main(new[] { "--shutdown" });
                    process.StandardOutput.ReadToEnd();
                }
                var details = File.ReadAllLines(eventsPath).Select(JObject.Parse).ToList();
                Assert.DoesNotContain(details, e => (string)e["event"] == "cad-quiescence-stress-deadline-executed");
                var deadline = details.Single(e => (string)e["event"] == "cad-quiescence-stress-deadline-completed");
                Assert.True((bool)deadline["completed"]);
                Assert.Equal("TimedOut", (string)deadline["outcome"]);
            }
            finally
            {
                File.Delete(eventsPath);
            }
        }
    }
}
