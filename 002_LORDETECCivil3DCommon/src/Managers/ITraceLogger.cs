/*
 * Three trace methods, one per severity: info, warning and error.
 */
namespace LORDETEC.Civil3D.Common.Managers
{
    public interface ITraceLogger
    {
        void TraceInfo(string message);
        void TraceWarning(string message);
        void TraceError(string message);
    }
}
