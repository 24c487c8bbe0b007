namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Schedules installer launches and quits the host application through one seam.
    /// </summary>
    public interface IProcessLauncher
    {
        /// <summary>Gets the current process identifier without exposing Environment to callers.</summary>
        int CurrentProcessId { get; }

        /// <summary>
        /// Schedules an updater that waits for this plugin process to exit and then launches the installer.
        /// </summary>
        /// <param name="installerPath">The installer to launch after plugin shutdown.</param>
        /// <param name="waitForProcessId">The plugin process identifier to wait for.</param>
        int SchedulePostExitLaunch(string installerPath, UpdateIdentity expectedUpdate, int waitForProcessId, string? scheduledLeaseId = null);

        /// <summary>
        /// Schedules a post-close installer launch only after AutoCAD and its session helpers have all exited.
        /// This avoids AutoCAD relaunching before the installer can update files.
        /// </summary>
        /// <param name="installerPath">The installer to launch after all processes exit.</param>
        /// <param name="processNames">The process names that must be closed first.</param>
        int ScheduleLaunchAfterProcessesExit(string installerPath, UpdateIdentity expectedUpdate, string[] processNames, string? scheduledLeaseId = null);

        /// <summary>
        /// Performs <c>Application.Quit</c> through the host wrapper.
        /// </summary>
        void QuitApplication();
    }
}
