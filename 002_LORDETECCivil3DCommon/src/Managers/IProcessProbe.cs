namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// It supports a managed, re-verifiable launch of the installer script.
    /// </summary>
    public interface IProcessProbe
    {
        /// <summary>
        /// Probes whether the file and arguments would start, without starting the process.
        /// </summary>
        bool CanStart(string fileName, string arguments);
    }

    /// <summary>
    /// Minimal owner that starts a process and returns a managed handle
    /// without exposing System.Diagnostics to callers.
    /// </summary>
    public interface IProcessStarter
    {
        /// <summary>Starts a process or returns null when launch fails without throwing.</summary>
        System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo startInfo);
    }

    /// <summary>
    /// Owns live process probing and termination without exposing Process.
    /// </summary>
    public interface IRunningProcessProbe
    {
        /// <summary>Returns whether the process is currently running.</summary>
        bool IsProcessRunning(int processId);

        /// <summary>Requests managed termination for a process. The owner must not throw.</summary>
        void TerminateProcess(int processId);
    }
}
