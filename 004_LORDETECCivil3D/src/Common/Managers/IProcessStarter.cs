/*
 * Wraps process start; the returned Process may be null.
 */
using System.Diagnostics;

namespace LORDETEC.Civil3D.Common.Managers;

public interface IProcessStarter
{
    Process? Start(ProcessStartInfo startInfo);
}
