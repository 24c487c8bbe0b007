/*
 * Process-wide singleton that appends timestamped entries to DesktopHost.log in the DesktopHost
 * logs directory. When an exception is given, an entry also includes its type, message and stack
 * trace, plus one level of inner exception. Writes are serialised by a lock, and any I/O failure
 * is swallowed, so LogMessage never throws to its caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LORDETEC.Civil3D.Common.Loggers;

/// <summary>
/// Diagnostic logger for DesktopHost.
/// Despite the name, this is not tied to WebView2 initialization.
/// Messages are appended to DesktopHost.log in the logs directory.
/// </summary>
public sealed class WebView2InitLogger
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so the constructor and its path lookup run once, on
    /// first use.
    /// </summary>
    private static readonly Lazy<WebView2InitLogger> LazyInstance = new(() => new WebView2InitLogger());
    private readonly string _logFilePath;
    private readonly object _syncRoot = new();

    private WebView2InitLogger()
    {
        // The path is resolved once at construction, so later changes to the logs directory are
        // not picked up.
        _logFilePath = Path.Combine(
            LORDETEC.Civil3D.Common.Configuration.DesktopHostPaths.GetLogsDirectoryPath(),
            "DesktopHost.log");
    }

    public static WebView2InitLogger Instance => LazyInstance.Value;

    public void LogMessage(string message, Exception? ex = null)
    {
        var builder = new StringBuilder();
        // Timestamps are UTC with millisecond precision.
        builder.Append('[')
            .Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append("] ")
            .Append(message ?? string.Empty);
        if (ex != null)
        {
            builder.AppendLine().Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                builder.AppendLine().Append(ex.StackTrace);
            }

            // Only the first inner exception is written; deeper nesting is dropped.
            if (ex.InnerException != null)
            {
                builder.AppendLine()
                    .Append("Inner: ")
                    .Append(ex.InnerException.GetType().FullName)
                    .Append(": ")
                    .Append(ex.InnerException.Message);
                if (!string.IsNullOrWhiteSpace(ex.InnerException.StackTrace))
                {
                    builder.AppendLine().Append(ex.InnerException.StackTrace);
                }
            }
        }

        string line = builder.ToString() + Environment.NewLine;
        try
        {
            // The lock serialises writes within this process only.
            lock (_syncRoot)
            {
                // AppendAllText creates the file if needed, but a missing directory throws, and
                // that exception is swallowed below.
                File.AppendAllText(_logFilePath, line);
            }
        }
        catch (Exception)
        {
        }
    }
}
