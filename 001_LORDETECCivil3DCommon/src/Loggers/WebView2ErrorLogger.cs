/*
 * Appends each logged exception's message, stack trace and HResult, stamped with local time, to a
 * WebView2Errors.log path obtained from LoggerInitializer.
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
            // Use LoggerInitializer to get the correct log file path
            _logFilePath = LoggerInitializer.InitializeLogFile("WebView2Errors.log", true);
        }

        public void Log(Exception ex)
        {
            // The file is opened in append mode for each entry and closed afterwards; a dashed
            // line separates entries.
            using (var writer = new StreamWriter(_logFilePath, true))
            {
                writer.WriteLine($"[{DateTime.Now}] Exception: {ex.Message}");
                writer.WriteLine("Stack Trace: " + ex.StackTrace);
                writer.WriteLine($"HResult: {ex.HResult}");
                writer.WriteLine("----------------------------------------------------");
            }
        }
    }
}
