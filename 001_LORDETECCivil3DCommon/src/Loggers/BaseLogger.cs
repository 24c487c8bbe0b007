/*
 * Buffers timestamped log lines in memory and appends them to a per-logger file, guarding the
 * buffer with a shared lock. Construction gets the file path from LoggerInitializer and starts a
 * timer that flushes every 10 seconds. Text is also flushed when the buffer passes its size limit,
 * each exception entry flushes at once, and Dispose stops the timer before a final flush. Every
 * line carries a correlation suffix read from PluginActivityTracker, and derived loggers can opt
 * out of the debug-logging gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Constants;
using LORDETEC.Civil3D.Common.Constants.Paths;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Utils;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public abstract class BaseLogger : IDisposable
    {
        protected readonly string _logFilePath;
        protected readonly object _lockObject = new object();
        /// <summary>
        /// Pending text that both the timer thread and callers touch, so every read or write of it
        /// happens inside _lockObject.
        /// </summary>
        protected readonly StringBuilder _logBuffer = new StringBuilder();
        protected Timer _flushTimer;
        /// <summary>
        /// Stays false if construction fails; the logging, flushing and cleanup methods return
        /// early while it is false.
        /// </summary>
        protected bool _isInitialized;
        protected const int DEFAULT_FLUSH_INTERVAL_SECONDS = 10;
        /// <summary>
        /// Compared against StringBuilder.Length, so the limit is 1,048,576 characters rather than
        /// bytes.
        /// </summary>
        protected const int DEFAULT_BUFFER_SIZE = 1048576; // 1MB

        /// <summary>
        /// When true, levels below Warning are dropped unless DocumentManager.EnableDebugLogging is
        /// on; a subclass overrides this to false to keep every level.
        /// </summary>
        protected virtual bool RequiresEnableDebugLogging => true;

        private bool ShouldSkipLogging(LogLevel level)
        {
            return RequiresEnableDebugLogging && !DocumentManager.EnableDebugLogging && level < LogLevel.Warning;
        }

        protected BaseLogger(string logFileName, bool clearInDebugMode = true)
        {
            try
            {
                _logFilePath = LoggerInitializer.InitializeLogFile(logFileName, clearInDebugMode);
                
                // Initialize the flush timer
                _flushTimer = new Timer(
                    FlushLogBuffer, 
                    null, 
                    TimeSpan.FromSeconds(DEFAULT_FLUSH_INTERVAL_SECONDS),
                    TimeSpan.FromSeconds(DEFAULT_FLUSH_INTERVAL_SECONDS)
                );
                
                // Set before the first LogMessage call, which would otherwise return without
                // writing.
                _isInitialized = true;
                
                // Log initialization
                LogMessage("Logger initialized successfully", LogLevel.Info);
            }
            catch (Exception)
            {
                // A failure in path setup or timer creation leaves the flag false and rethrows, so
                // the constructor does not complete.
                _isInitialized = false;
                throw;
            }
        }

        public virtual void LogMessage(string message, LogLevel level = LogLevel.Info)
        {
            if (!_isInitialized) return;
            if (ShouldSkipLogging(level)) return;
            
            try
            {
                var sb = new StringBuilder();
                // The line is formatted outside the lock, so only the append and the size check
                // are serialized.
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{BuildCorrelationSuffix()}");
                
                lock (_lockObject)
                {
                    _logBuffer.Append(sb);
                    
                    // Flush if buffer is getting too large
                    if (_logBuffer.Length > DEFAULT_BUFFER_SIZE)
                    {
                        // Monitor locks are reentrant, so FlushLogBuffer can take _lockObject
                        // again here; the file append then runs while this lock is still held.
                        FlushLogBuffer();
                    }
                }
            }
            catch (Exception)
            {
                // Silently swallow logging exceptions to prevent cascade failures
            }
        }

        /// <summary>
        /// Writes a multi-line block: the type, message and stack trace, one level of inner
        /// exception, indented key-value context, and an 80-dash separator. It flushes at once and,
        /// unlike LogMessage, ignores the debug-logging gate.
        /// </summary>
        protected void LogException(string message, Exception ex, Dictionary<string, object> additionalContext = null)
        {
            if (!_isInitialized) return;
            
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ERROR] {message}{BuildCorrelationSuffix()}");
                // A null exception still produces the block, with empty type, message and trace
                // fields.
                sb.AppendLine($"Exception Type: {ex?.GetType().Name}");
                sb.AppendLine($"Message: {ex?.Message}");
                sb.AppendLine($"Stack Trace: {ex?.StackTrace}");
                
                if (ex?.InnerException != null)
                {
                    sb.AppendLine($"Inner Exception: {ex?.InnerException.GetType().Name}");
                    sb.AppendLine($"Inner Message: {ex?.InnerException.Message}");
                    sb.AppendLine($"Inner Stack Trace: {ex?.InnerException.StackTrace}");
                }

                if (additionalContext != null)
                {
                    sb.AppendLine("Additional Context:");
                    foreach (var kvp in additionalContext)
                    {
                        sb.AppendLine($"  {kvp.Key}: {kvp.Value}");
                    }
                }

                sb.AppendLine(new string('-', 80));
                
                lock (_lockObject)
                {
                    _logBuffer.Append(sb);
                    FlushLogBuffer();
                }
            }
            catch (Exception)
            {
                // Silently swallow logging exceptions
            }
        }

        /// <summary>
        /// Matches TimerCallback, so the timer can call it directly; the buffer is swapped out
        /// under the lock and, on the timer path, written to disk outside it.
        /// </summary>
        public void FlushLogBuffer(object state = null)
        {
            if (!_isInitialized) return;
            
            try
            {
                string logContent;
                lock (_lockObject)
                {
                    // Returning inside the lock still releases it, and an empty buffer causes no
                    // file access.
                    if (_logBuffer.Length == 0) return;
                    logContent = _logBuffer.ToString();
                    _logBuffer.Clear();
                }
                
                File.AppendAllText(_logFilePath, logContent);
            }
            catch (Exception)
            {
                // Silently swallow flush errors
            }
        }

        /// <summary>
        /// Deletes .log files in the log directory that start with this log's base name and were
        /// created more than daysToKeep days ago; for JsonOperations.log the pattern is
        /// JsonOperations*.log.
        /// </summary>
        protected void CleanupOldLogs(int daysToKeep = 30)
        {
            if (!_isInitialized) return;
            
            try
            {
                string logDirectory = LoggerInitializer.GetBaseLogDirectory();
                if (Directory.Exists(logDirectory))
                {
                    string filePattern = Path.GetFileNameWithoutExtension(_logFilePath) + "*.log";
                    foreach (var file in Directory.GetFiles(logDirectory, filePattern))
                    {
                        var fileInfo = new FileInfo(file);
                        // With daysToKeep at 30 the cutoff is now minus 30 days, and creation
                        // time, not last write time, decides.
                        if (fileInfo.CreationTime < DateTime.Now.AddDays(-daysToKeep))
                        {
                            try
                            {
                                File.Delete(file);
                                LogMessage($"Deleted old log file: {file}", LogLevel.Info);
                            }
                            catch (Exception)
                            {
                                // Silently swallow file deletion errors
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently swallow cleanup exceptions
            }
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick can race the final flush; the logger stays
            // initialized, so later calls still buffer text, which is then flushed only by the
            // size limit or an exception entry.
            _flushTimer?.Dispose();
            _flushTimer = null;
            FlushLogBuffer();
        }

        /// <summary>
        /// Appends the non-blank tracker fields as key=value pairs. For example, drawing "Site" and
        /// stage "Load" with the other fields blank give " | drawing=Site stage=Load". Any tracker
        /// failure yields an empty suffix instead of stopping the entry.
        /// </summary>
        private static string BuildCorrelationSuffix()
        {
            try
            {
                var snapshot = PluginActivityTracker.ReadCurrentSnapshot();
                var segments = new List<string>();

                foreach (var pair in new[]
                {
                    new KeyValuePair<string, string>("process_session_id", snapshot.ProcessSessionId),
                    new KeyValuePair<string, string>("drawing", snapshot.DrawingName),
                    new KeyValuePair<string, string>("operation", snapshot.Operation),
                    new KeyValuePair<string, string>("stage", snapshot.Stage)
                })
                {
                    if (!string.IsNullOrWhiteSpace(pair.Value))
                    {
                        segments.Add($"{pair.Key}={pair.Value}");
                    }
                }

                return segments.Count == 0 ? string.Empty : " | " + string.Join(" ", segments);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
