/*
 * Singleton logger that writes JSON-handling events to JsonOperations.log through BaseLogger.
 * Operations become two buffered lines, a title at Info and a Debug context line. Errors go
 * through LogException, which writes the full exception block and flushes at once. Both paths cap
 * the length of any JSON snippet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Specialized logger for JSON operations and data processing
    /// </summary>
    public class JsonDataLogger : BaseLogger
    {
        private static readonly JsonDataLogger _instance = new JsonDataLogger();
        public static JsonDataLogger Instance => _instance;

        private JsonDataLogger() : base("JsonOperations.log")
        {
        }

        /// <summary>
        /// Logs a JSON operation with its result
        /// </summary>
        public void LogJsonOperation(string operationType, string filePath, string details, string jsonSnippet = null)
        {
            var logData = new Dictionary<string, object>
            {
                { "File", filePath },
                { "Details", details }
            };

            // Snippets over 500 characters keep the first 500 plus "...", so a 1,200-character
            // snippet is logged as 503 characters; a null or empty snippet adds no entry.
            if (!string.IsNullOrEmpty(jsonSnippet))
            {
                // Truncate large JSON snippets
                string truncatedJson = jsonSnippet.Length > 500 ? 
                    jsonSnippet.Substring(0, 500) + "..." : jsonSnippet;
                logData["JSON Data"] = truncatedJson;
            }

            LogMessage($"JSON Operation: {operationType}", LogLevel.Info);
            LogMessage($"Context: {string.Join(", ", logData.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        /// <summary>
        /// Logs a JSON parsing error with the problematic data
        /// </summary>
        public void LogJsonError(string operationType, string filePath, Exception ex, string jsonSnippet = null)
        {
            var additionalContext = new Dictionary<string, object>
            {
                { "OperationType", operationType },
                { "File", filePath }
            };

            if (!string.IsNullOrEmpty(jsonSnippet))
            {
                // Truncate large JSON snippets
                string truncatedJson = jsonSnippet.Length > 500 ? 
                    jsonSnippet.Substring(0, 500) + "..." : jsonSnippet;
                additionalContext["JSON Data"] = truncatedJson;
            }

            // The exception, operation type, file and snippet appear in one flushed block; a null
            // ex still logs, with blank exception fields.
            LogException($"JSON Error: {operationType}", ex, additionalContext);
        }
    }
} 
