/*
 * Logs WebView2 start-up to its own file with the debug switch ignored, so Info lines are always
 * kept. Messages with an exception go through the immediately flushed exception path.
 */
using System;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class WebView2InitLogger : BaseLogger
    {
        private static readonly WebView2InitLogger _instance = new WebView2InitLogger();
        public static WebView2InitLogger Instance => _instance;

        protected override bool RequiresEnableDebugLogging => false;

        private WebView2InitLogger() : base("WebView2InitLog.log") { }

        /// <summary>
        /// A null exception means a plain Info line. Otherwise the full exception details are
        /// logged and flushed at once.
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
