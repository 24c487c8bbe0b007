using System.Diagnostics;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Gives the update flow its process launcher inside Civil 3D.
    /// </summary>
    public static class CadProcessLauncherFactory
    {
        public static IProcessLauncher Create() => new CadProcessLauncher(new CadHostApplication());
    }

    /// <summary>
    /// Schedules the installer through a hidden PowerShell that waits for the given process (or
    /// every process of the given names) to exit and then starts it; quitting goes through the
    /// application wrapper.
    /// </summary>
    internal sealed class CadProcessLauncher : IProcessLauncher
    {
        private readonly IAutoCADApplication _application;

        internal CadProcessLauncher(IAutoCADApplication application)
        {
            _application = application;
        }

        public int CurrentProcessId => Process.GetCurrentProcess().Id;

        public int SchedulePostExitLaunch(string installerPath, UpdateIdentity expectedUpdate, int waitForProcessId, string? scheduledLeaseId = null)
        {
            return StartScheduler($"Wait-Process -Id {waitForProcessId} -ErrorAction SilentlyContinue; Start-Process -FilePath {Quote(installerPath)}");
        }

        public int ScheduleLaunchAfterProcessesExit(string installerPath, UpdateIdentity expectedUpdate, string[] processNames, string? scheduledLeaseId = null)
        {
            var names = string.Join(",", (processNames ?? new string[0]).Select(Quote));
            return StartScheduler($"Wait-Process -Name {names} -ErrorAction SilentlyContinue; Start-Process -FilePath {Quote(installerPath)}");
        }

        public void QuitApplication()
        {
            _application.Quit();
        }

        private static int StartScheduler(string script)
        {
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script.Replace("\"", "\\\"") + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                return process?.Id ?? 0;
            }
        }

        private static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }

    /// <summary>
    /// The host application behind IAutoCADApplication.
    /// </summary>
    internal sealed class CadHostApplication : IAutoCADApplication
    {
        public void Quit()
        {
            Autodesk.AutoCAD.ApplicationServices.Application.Quit();
        }
    }
}
