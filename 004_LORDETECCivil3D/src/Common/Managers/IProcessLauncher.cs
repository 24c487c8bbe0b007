/*
 * Schedules an installer for an expected update to run after a given process ID or named processes
 * exit, returning an int, and can quit the application.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public interface IProcessLauncher
{
    int CurrentProcessId { get; }

    int SchedulePostExitLaunch(string installerPath, UpdateIdentity expectedUpdate, int waitForProcessId, string? scheduledLeaseId = null);

    int ScheduleLaunchAfterProcessesExit(string installerPath, UpdateIdentity expectedUpdate, string[] processNames, string? scheduledLeaseId = null);

    void QuitApplication();
}
