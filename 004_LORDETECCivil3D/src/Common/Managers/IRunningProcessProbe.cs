/*
 * Checks whether a process ID is running, and can terminate it.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public interface IRunningProcessProbe
{
    bool IsProcessRunning(int processId);

    void TerminateProcess(int processId);
}
