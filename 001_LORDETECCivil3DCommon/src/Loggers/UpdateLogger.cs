using System;
using System.IO;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Loggers; // BaseLogger is in the shared namespace

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class UpdateLogger : BaseLogger
    {
        private static readonly UpdateLogger _instance = new UpdateLogger();

        public static UpdateLogger Instance => _instance;

        // UpdateLogger always logs regardless of debug mode setting
        protected override bool RequiresEnableDebugLogging => false;

        private UpdateLogger() : base($"update_{DateTime.Now:yyyyMMdd_HHmmss}.log", isUpdateLogger: true)
        {
            // Run cleanup task in background
            Task.Run(() => CleanupOldLogs());
        }

        /// <summary>
        /// Logs general messages to a file
        /// </summary>
        /// <param name="message">Message to log</param>
        public void LogMessage(string message)
        {
            base.LogMessage(message, LogLevel.Info);
        }

        /// <summary>
        /// Logs exception details to file with additional context
        /// </summary>
        /// <param name="message">Contextual message</param>
        /// <param name="ex">Exception to log</param>
        public void LogException(string message, Exception ex)
        {
            // Ensure all exceptions are logged regardless of debug mode setting
            LogException(message, ex, null);
        }

        public void CleanupOldLogs()
        {
            try
            {
                string logsDir = LoggerInitializer.GetBaseLogDirectory();
                
                if (Directory.Exists(logsDir))
                {
                    var logFiles = Directory.GetFiles(logsDir, "update_*.log");
                    foreach (var file in logFiles)
                    {
                        var fileInfo = new FileInfo(file);
                        // Age is judged by creation time, not last write. A file copied into the
                        // folder gets a new creation time and restarts its 30 days.
                        if (fileInfo.CreationTime < DateTime.Now.AddDays(-30))
                        {
                            try 
                            { 
                                File.Delete(file);
                                // Logged only after a successful delete; failed deletes leave no
                                // trace.
                                LogMessage($"Deleted old log file: {file}");
                            } 
                            catch (Exception) 
                            { 
                                // Ignore errors deleting old log files
                            }
                        }
                    }
                }
            }
            catch (Exception) 
            { 
                // Ignore cleanup failures
                // Don't log cleanup failures as they're not critical enough 
                // to impact the main update process
            }
        }
    }
}
