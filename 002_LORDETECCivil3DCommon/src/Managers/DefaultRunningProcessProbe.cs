using System;
using System.Diagnostics;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// IRunningProcessProbe over System.Diagnostics.Process; it never throws.
    /// </summary>
    public sealed class DefaultRunningProcessProbe : IRunningProcessProbe
    {
        public bool IsProcessRunning(int processId)
        {
            if (processId <= 0)
                return false;

            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (Exception)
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
            }
        }
    }
}
