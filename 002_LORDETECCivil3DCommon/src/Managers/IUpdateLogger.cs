namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Update flow logger; buffered messages only reach persistent storage when FlushLogBuffer is
    /// called.
    /// </summary>
    public interface IUpdateLogger
    {
        /// <summary>
        /// Logs a generic information/debug message.
        /// </summary>
        void LogMessage(string message);

        /// <summary>
        /// Logs an error including exception details.
        /// </summary>
        void LogException(string message, System.Exception ex);

        /// <summary>
        /// Flushes buffered log messages to persistent storage.
        /// </summary>
        void FlushLogBuffer();
    }
}
