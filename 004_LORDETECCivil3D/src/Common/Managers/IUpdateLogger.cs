/*
 * Update logging contract: plain messages, exceptions with context, and an explicit buffer flush.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public interface IUpdateLogger
{
    void LogMessage(string message);

    void LogException(string message, System.Exception ex);

    void FlushLogBuffer();
}
