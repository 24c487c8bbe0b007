/*
 * Logging contract with info, warning and error trace levels.
 */
namespace LORDETEC.Civil3D.Common.Managers;

public interface ITraceLogger
{
    void TraceInfo(string message);

    void TraceWarning(string message);

    void TraceError(string message);
}
