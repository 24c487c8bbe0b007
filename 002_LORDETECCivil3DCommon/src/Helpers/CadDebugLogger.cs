using System;
using System.Diagnostics;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Records an exception from background plug-in work in the debug output and the plug-in log.
    /// </summary>
    public static class CadDebugLogger
    {
        public static void WriteException(string source, Exception ex)
        {
            if (ex == null)
                return;

            Debug.WriteLine($"[{source}] {ex.GetType().Name}: {ex.Message}");
            GradingFeatureLinesLogger.Instance.LogError(source, ex.Message, ex);
        }
    }
}
