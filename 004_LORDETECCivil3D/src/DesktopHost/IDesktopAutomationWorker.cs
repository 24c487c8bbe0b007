/*
 * Automation worker that exposes an ID and is enrolled by passing a worker ID and token.
 */
namespace LORDETEC.Civil3D.DesktopHost;

internal interface IDesktopAutomationWorker
{
    string WorkerId { get; }
    void Enroll(string workerId, string token);
}
