/*
 * Writes update diagnostics to a log file named after the launch time, through one shared
 * instance, and when that instance is first created starts a background pass that deletes update
 * logs older than thirty days from the base log directory, ignoring any file or directory errors.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class UpdateLogger : BaseLogger
    {
        private static readonly UpdateLogger _instance = new UpdateLogger();
        public static UpdateLogger Instance => _instance;

        // Update diagnostics are written regardless of the debug-logging setting.
        protected override bool RequiresEnableDebugLogging => false;

        /// <summary>
        /// The name carries the local launch time to the second, so each launch writes its own
        /// update_*.log, which is the pattern the cleanup matches.
        /// </summary>
        private UpdateLogger() : base($"update_{DateTime.Now:yyyyMMdd_HHmmss}.log", true)
        {
            // Cleanup old logs on startup in background
            Task.Run(() => CleanupOldLogs());
        }

        public void LogMessage(string message)
        {
            LogMessage(message, LogLevel.Info);
        }

        public void LogException(string message, Exception ex)
        {
            LogException(message, ex, null);
        }

        public void CleanupOldLogs()
        {
            try
            {
                string baseDir = LoggerInitializer.GetBaseLogDirectory();
                
                if (Directory.Exists(baseDir))
                {
                    var files = Directory.GetFiles(baseDir, "update_*.log");
                    foreach (var file in files)
                    {
                        var info = new FileInfo(file);
                        // Age comes from creation time on the local clock: a file created 31 days
                        // ago is deleted, and one created 29 days ago is kept.
                        if (info.CreationTime < DateTime.Now.AddDays(-30))
                        {
                            try
                            {
                                File.Delete(file);
                                LogMessage($"Deleted old log file: {file}");
                            }
                            catch (Exception) { /* Ignore if file is locked by another instance */ }
                        }
                    }
                }
            }
            catch (Exception) { /* Ignore errors in cleanup */ }
        }
    }
}
