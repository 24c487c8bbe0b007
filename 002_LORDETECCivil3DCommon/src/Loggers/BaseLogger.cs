/*
 * Buffers log lines in memory and appends them to one file per logger. Construction gets the file
 * path from LoggerInitializer, starts a timer that flushes every 10 seconds, and only then marks
 * the logger initialized. Every logging method returns early until that flag is set. Ordinary
 * entries are written when the timer fires or the buffer passes 1 MB, while exception entries are
 * flushed at once. Every entry carries a correlation suffix, and errors inside logging are
 * swallowed so a caller never sees a logging failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Base logger class providing core logging functionality with buffering and thread safety
    /// </summary>
    public abstract class BaseLogger : IDisposable
    {
        protected readonly string _logFilePath;
        protected readonly object _lockObject = new object();
        protected readonly StringBuilder _logBuffer;
        protected Timer _flushTimer;
        /// <summary>
        /// The flag is false until the constructor succeeds; every public entry point checks it
        /// before touching the buffer or the file.
        /// </summary>
        protected bool _isInitialized;
        
        /// <summary>
        /// A subclass returns false here to keep Debug and Info lines even when debug logging is
        /// switched off.
        /// </summary>
        protected virtual bool RequiresEnableDebugLogging => true;

        private bool ShouldSkipLogging(LogLevel level)
        {
            // This skips only levels below Warning and only while the debug switch is off. With
            // the switch off, Info is dropped but Warning and Error are kept.
            return RequiresEnableDebugLogging
                && !Common.Managers.DocumentManager.EnableDebugLogging
                && level < LogLevel.Warning;
        }

        /// <summary>
        /// Active command correlation: the process session id
        /// plus drawing/operation/stage, so log lines can be stitched back to
        /// the request. Empty when no command is active.
        /// </summary>
        private static string BuildCorrelationSuffix()
        {
            try
            {
                // Any failure while reading the snapshot lands in the catch and yields an empty
                // suffix, so correlation never stops a line from being logged.
                var s = Configuration.PluginActivityTracker.ReadCurrentSnapshot();
                var parts = new List<string>(5);
                foreach (var kv in new[]
                {
                    new KeyValuePair<string, string>("process_session_id", s.ProcessSessionId),
                    new KeyValuePair<string, string>("drawing", s.DrawingName),
                    new KeyValuePair<string, string>("operation", s.Operation),
                    new KeyValuePair<string, string>("stage", s.Stage),
                })
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                        parts.Add(kv.Key + "=" + kv.Value);
                }
                // Blank values are left out. For example, a drawing "A.dwg" with every other value
                // blank gives " | drawing=A.dwg", and all blanks give an empty string.
                return parts.Count == 0 ? string.Empty : " | " + string.Join(" ", parts);
            }
            catch
            {
                return string.Empty;
            }
        }

        protected const int DEFAULT_FLUSH_INTERVAL_SECONDS = 10;
        protected const int DEFAULT_BUFFER_SIZE = 1024 * 1024; // 1MB
        
        protected BaseLogger(string logFileName, bool clearInDebugMode = true)
        {
            try
            {
                // The initializer appends a header to the file and returns the full path, which is
                // fixed for the life of the logger.
                _logFilePath = LoggerInitializer.InitializeLogFile(logFileName, clearInDebugMode);
                _logBuffer = new StringBuilder();

                // Initialize flush timer
                _flushTimer = new Timer(
                    FlushLogBuffer,
                    null,
                    TimeSpan.FromSeconds(DEFAULT_FLUSH_INTERVAL_SECONDS),
                    TimeSpan.FromSeconds(DEFAULT_FLUSH_INTERVAL_SECONDS));

                // The flag must be set before the next line, or LogMessage's guard would drop the
                // initialization message. Because LogMessage is virtual, a subclass override of
                // RequiresEnableDebugLogging already applies to this call.
                _isInitialized = true;
                LogMessage("Logger initialized successfully", LogLevel.Info);
            }
            catch (Exception)
            {
                _isInitialized = false;
                // Rethrowing makes construction fail. For the static singleton subclasses, this
                // surfaces as a type-initialization failure.
                throw;
            }
        }

        /// <summary>
        /// Logs a message with the specified log level
        /// </summary>
        public virtual void LogMessage(string message, LogLevel level = LogLevel.Info)
        {
            if (!_isInitialized) return;
            if (ShouldSkipLogging(level)) return;

            try
            {
                var logEntry = new StringBuilder();
                // The timestamp is local time with milliseconds. The correlation suffix is built
                // before taking the lock, so snapshot reads do not hold up other threads.
                logEntry.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{BuildCorrelationSuffix()}");

                lock (_lockObject)
                {
                    _logBuffer.Append(logEntry);

                    // FlushLogBuffer takes the same lock again. The lock is re-entrant, so the
                    // same thread goes on, but in this path the file write happens while the lock
                    // is held.
                    if (_logBuffer.Length > DEFAULT_BUFFER_SIZE)
                    {
                        FlushLogBuffer();
                    }
                }
            }
            catch (Exception)
            {
                // Last-resort: silently ignore to prevent cascading failures
            }
        }

        /// <summary>
        /// Logs an exception with context
        /// </summary>
        protected void LogException(string message, Exception ex, Dictionary<string, object> additionalContext = null)
        {
            if (!_isInitialized) return;

            try
            {
                var logEntry = new StringBuilder();
                // Unlike LogMessage, this path ignores the debug-logging switch. A null exception
                // produces empty type, message and stack lines rather than failing.
                logEntry.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ERROR] {message}{BuildCorrelationSuffix()}");
                logEntry.AppendLine($"Exception Type: {ex?.GetType().Name}");
                logEntry.AppendLine($"Message: {ex?.Message}");
                logEntry.AppendLine($"Stack Trace: {ex?.StackTrace}");

                if (ex?.InnerException != null)
                {
                    logEntry.AppendLine($"Inner Exception: {ex?.InnerException.GetType().Name}");
                    logEntry.AppendLine($"Inner Message: {ex?.InnerException.Message}");
                    logEntry.AppendLine($"Inner Stack Trace: {ex?.InnerException.StackTrace}");
                }

                if (additionalContext != null)
                {
                    logEntry.AppendLine("Additional Context:");
                    foreach (var ctx in additionalContext)
                    {
                        logEntry.AppendLine($"  {ctx.Key}: {ctx.Value}");
                    }
                }

                logEntry.AppendLine(new string('-', 80));

                lock (_lockObject)
                {
                    _logBuffer.Append(logEntry);
                    // The entry is flushed at once so the error, and anything buffered before it,
                    // reach disk without waiting for the timer.
                    FlushLogBuffer();
                }
            }
            catch (Exception)
            {
                // Last-resort: silently ignore to prevent cascading failures
            }
        }

        /// <summary>
        /// Flushes the log buffer to file
        /// </summary>
        public void FlushLogBuffer(object state = null)
        {
            if (!_isInitialized) return;

            try
            {
                string contentToWrite;
                lock (_lockObject)
                {
                    // An empty buffer returns before any file access, so timer ticks with nothing
                    // logged cost no I/O.
                    if (_logBuffer.Length == 0) return;

                    contentToWrite = _logBuffer.ToString();
                    _logBuffer.Clear();
                }

                // The buffer is copied and cleared under the lock and written outside it, so timer
                // flushes do not block threads that are logging. If this write fails, the copied
                // content is lost.
                File.AppendAllText(_logFilePath, contentToWrite);
            }
            catch (Exception)
            {
                // Last-resort: silently ignore to prevent cascading failures
            }
        }

        /// <summary>
        /// Cleans up old log files
        /// </summary>
        protected void CleanupOldLogs(int daysToKeep = 30)
        {
            if (!_isInitialized) return;

            try
            {
                var logDir = LoggerInitializer.GetBaseLogDirectory();

                if (Directory.Exists(logDir))
                {
                    // For "JsonOperations.log" the pattern is "JsonOperations*.log", so it also
                    // matches the current file. Age is judged by creation time.
                    var pattern = Path.GetFileNameWithoutExtension(_logFilePath) + "*.log";
                    var oldFiles = Directory.GetFiles(logDir, pattern);

                    foreach (var file in oldFiles)
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.CreationTime < DateTime.Now.AddDays(-daysToKeep))
                        {
                            try
                            {
                                File.Delete(file);
                                // This goes through LogMessage at Info level, so it is dropped
                                // when debug logging is off.
                                LogMessage($"Deleted old log file: {file}", LogLevel.Info);
                            }
                            catch (Exception)
                            {
                                // Intentionally swallowed — best-effort cleanup
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Last-resort: silently ignore to prevent cascading failures
            }
        }

        /// <summary>
        /// Disposes managed resources
        /// </summary>
        public void Dispose()
        {
            // The timer is stopped first so no callback can run during or after the final flush.
            // The initialized flag stays true, so later entries are still buffered but are written
            // only by a further explicit flush.
            if (_flushTimer != null)
            {
                _flushTimer.Dispose();
                _flushTimer = null;
            }
            FlushLogBuffer();
        }
    }
}
