namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// The <c>LogLevel</c> enum defines the different levels of logging severity, 
    /// from the most detailed to the most severe.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Detailed information for debugging purposes.
        /// </summary>
        Debug,

        /// <summary>
        /// General information about the application's operation, used for monitoring.
        /// </summary>
        Info,

        /// <summary>
        /// Indicates a potential problem or an unexpected situation that may need attention.
        /// </summary>
        Warning,

        /// <summary>
        /// Indicates a serious problem that has prevented a specific part of the application from functioning correctly.
        /// </summary>
        Error,

        /// <summary>
        /// Indicates a critical, unrecoverable error that has caused the application to stop.
        /// </summary>
        Fatal
    }
}
