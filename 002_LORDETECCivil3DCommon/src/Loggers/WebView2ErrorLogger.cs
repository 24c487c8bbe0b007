/*
 * Appends each exception's message, stack trace and HResult, followed by a separator line, to
 * WebView2Errors.log in the shared logging directory.
 */
using System;
using System.IO;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class WebView2ErrorLogger
    {
        private readonly string _logFilePath;

        public WebView2ErrorLogger(string logFilePath)
        {
            // The path argument is not used; the file lives in the shared logging directory.
            _logFilePath = LoggerInitializer.InitializeLogFile("WebView2Errors.log", true);
        }

        public void Log(Exception ex)
        {
            // Opening in append mode adds to the end and creates the file if absent; the using
            // block flushes and closes it after each entry.
            using (StreamWriter writer = new StreamWriter(_logFilePath, true))
            {
                writer.WriteLine($"[{DateTime.Now}] Exception: {ex.Message}");
                writer.WriteLine($"Stack Trace: {ex.StackTrace}");
                writer.WriteLine($"HResult: {ex.HResult}");
                writer.WriteLine("----------------------------------------------------");
            }
        }
    }
}
