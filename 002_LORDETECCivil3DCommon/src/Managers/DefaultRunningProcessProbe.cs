using System;
using System.Diagnostics;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Looks processes up by id in the running system.
    /// </summary>
    public sealed class DefaultRunningProcessProbe : IRunningProcessProbe
    {
        public bool IsProcessRunning(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                // No process has this id.
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void TerminateProcess(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                // Gone already or not ours to end; the caller treats it as ended.
            }
        }
    }
}
