using System.Diagnostics;
using System.IO;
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
    /// application wrapper. While it waits it holds the update folder's lock file, so the update
    /// manager sees its lease owned; at launch it starts the installer only if that lease is still
    /// the one on disk and the installer still has the expected SHA-256.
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
            return StartScheduler($"Wait-Process -Id {waitForProcessId} -ErrorAction SilentlyContinue", installerPath, expectedUpdate, scheduledLeaseId);
        }

        public int ScheduleLaunchAfterProcessesExit(string installerPath, UpdateIdentity expectedUpdate, string[] processNames, string? scheduledLeaseId = null)
        {
            var names = string.Join(",", (processNames ?? new string[0]).Select(Quote));
            return StartScheduler($"Wait-Process -Name {names} -ErrorAction SilentlyContinue", installerPath, expectedUpdate, scheduledLeaseId);
        }

        public void QuitApplication()
        {
            _application.Quit();
        }

        private static int StartScheduler(string wait, string installerPath, UpdateIdentity expectedUpdate, string? scheduledLeaseId)
        {
            string folder = Path.GetDirectoryName(installerPath) ?? string.Empty;
            string leaseHolds = scheduledLeaseId == null
                ? "$true"
                : $"((Get-Content -Raw -LiteralPath {Quote(Path.Combine(folder, UpdateManagerCore.ScheduledUpdateLeaseFileName))} -ErrorAction SilentlyContinue | ConvertFrom-Json).LeaseId -eq {Quote(scheduledLeaseId)})";
            string script =
                $"$lock = [IO.File]::Open({Quote(Path.Combine(folder, UpdateManagerCore.ScheduledUpdateLockFileName))}, 'OpenOrCreate', 'ReadWrite', 'None'); " +
                wait + "; " +
                $"if ({leaseHolds} -and (Get-FileHash -LiteralPath {Quote(installerPath)} -Algorithm SHA256).Hash -eq {Quote(expectedUpdate?.Sha256)}) " +
                $"{{ Start-Process -FilePath {Quote(installerPath)} }}; $lock.Close()";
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
