/*
 * Keeps a single shared logger for JSON reads and writes, writing to "JsonOperations.log". Each
 * entry records the operation, the file, details and an optional JSON snippet cut to 500
 * characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Specialized logger for JsonData operations, optimized for frequent additions
    /// </summary>
    public class JsonDataLogger : BaseLogger
    {
        private static readonly JsonDataLogger _instance = new JsonDataLogger();
        public static JsonDataLogger Instance => _instance;

        private JsonDataLogger() : base("JsonOperations.log")
        {
        }

        public void LogJsonOperation(string operationType, string filePath, string details, string jsonSnippet = null)
        {
            var context = new Dictionary<string, object>
            {
                { "File", filePath },
                { "Details", details }
            };

            if (!string.IsNullOrEmpty(jsonSnippet))
            {
                // Limit JSON snippet size
                var truncatedJson = jsonSnippet.Length > 500
                    ? jsonSnippet.Substring(0, 500) + "..."
                    : jsonSnippet;
                context["JSON Data"] = truncatedJson;
            }

            // The header uses the default Info level and the context uses Debug, so both are
            // dropped when debug logging is off.
            LogMessage($"JSON Operation: {operationType}");
            LogMessage($"Context: {string.Join(", ", context.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        public void LogJsonError(string operationType, string filePath, Exception ex, string jsonSnippet = null)
        {
            var context = new Dictionary<string, object>
            {
                { "OperationType", operationType },
                { "File", filePath }
            };

            if (!string.IsNullOrEmpty(jsonSnippet))
            {
                // Limit JSON snippet size
                var truncatedJson = jsonSnippet.Length > 500
                    ? jsonSnippet.Substring(0, 500) + "..."
                    : jsonSnippet;
                context["JSON Data"] = truncatedJson;
            }

            // Errors bypass the debug switch through LogException and are flushed to disk at once.
            LogException($"JSON Error: {operationType}", ex, context);
        }
    }

}
