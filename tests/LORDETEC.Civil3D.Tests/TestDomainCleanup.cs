// xunit unloads the test domain when the run ends; Mono waits for the domain's thread-pool work
// to stop first. The plug-in's process-wide telemetry worker runs until its client is disposed,
// which a host never does because its process ends instead, so the domain disposes it here.
using System;
using System.Runtime.CompilerServices;
using LORDETEC.Civil3D.Common.Telemetry;

namespace LORDETEC.Civil3D.Tests
{
    internal static class TestDomainCleanup
    {
        [ModuleInitializer]
        internal static void Register()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, args) => PluginTelemetry.Client.Dispose();
        }
    }
}
