/*
 * Singleton logger for WebView2 initialization that turns off the debug-logging gate, so messages
 * of every level are kept.
 */
using System;
using System.Runtime.CompilerServices;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class WebView2InitLogger : BaseLogger
    {
        private static readonly WebView2InitLogger _instance = new WebView2InitLogger();
        public static WebView2InitLogger Instance => _instance;

        protected override bool RequiresEnableDebugLogging => false;

        private WebView2InitLogger() : base("WebView2InitLog.log")
        {
        }

        /// <summary>
        /// A non-null exception produces a flushed error block; otherwise the message is buffered
        /// at Info.
        /// </summary>
        public void LogMessage(string message, Exception ex = null)
        {
            if (ex != null)
            {
                LogException(message, ex);
            }
            else
            {
                base.LogMessage(message, LogLevel.Info);
            }
        }
    }
}
