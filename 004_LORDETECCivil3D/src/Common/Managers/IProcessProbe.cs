/*
 * Checks whether a file name and argument string can be started as a process.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public interface IProcessProbe
{
    bool CanStart(string fileName, string arguments);
}
