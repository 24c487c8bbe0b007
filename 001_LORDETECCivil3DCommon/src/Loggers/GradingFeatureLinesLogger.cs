/*
 * Singleton logger that writes grading feature-line diagnostics to
 * GradingFeatureLinesFilesPreperation.log through BaseLogger. The static Debug helpers test
 * DocumentManager.EnableDebugLogging before doing any formatting. Each instance method builds
 * key-value pairs: a title and description, then the caller's values, with ObjectId entries under
 * six known keys supplemented by their numeric handles. Most methods then emit two buffered lines,
 * a title and a one-line context dump, while LogError routes everything through LogException,
 * which writes a full block and flushes at once.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Specialized logger for grading feature lines operations
    /// </summary>
    public class GradingFeatureLinesLogger : Loggers.BaseLogger
    {
        /// <summary>
        /// Created during type initialization, so if the base constructor throws, the first access
        /// to this type fails.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _instance = new GradingFeatureLinesLogger();
        public static GradingFeatureLinesLogger Instance => _instance;
        private GradingFeatureLinesLogger() : base("GradingFeatureLinesFilesPreperation.log")
        {
        }

        #region Static logging helpers

        public static void Debug(string message)
        {
            if (!DocumentManager.EnableDebugLogging) return;
            _instance.LogMessage(message, LogLevel.Debug);
        }

        /// <summary>
        /// With null or no args, the format string is logged verbatim and its braces are not
        /// parsed. Otherwise string.Format runs before the guarded LogMessage call, so a malformed
        /// format raises FormatException to the caller.
        /// </summary>
        public static void Debug(string format, params object[] args)
        {
            if (!DocumentManager.EnableDebugLogging) return;
            _instance.LogMessage(args == null || args.Length == 0 ? format : string.Format(format, args), LogLevel.Debug);
        }

        /// <summary>
        /// Produces "context: description", followed by " - " and the exception's ToString when an
        /// exception is given.
        /// </summary>
        public static void Debug(string context, string description, Exception exception)
        {
            if (!DocumentManager.EnableDebugLogging) return;
            _instance.LogMessage($"{context}: {description}" + (exception == null ? string.Empty : $" - {exception}"), LogLevel.Debug);
        }

        #endregion

        /// <summary>
        /// Logs a grading operation with its details
        /// </summary>
        public void LogOperation(string operationTitle, string description, Dictionary<string, object> values = null)
        {
            // Title and description go in first, so caller keys with the same names overwrite
            // them.
            var logData = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description }
            };

            if (values != null)
            {
                // Works on a copy, so the handle keys added below do not appear in the caller's
                // dictionary.
                values = new Dictionary<string, object>(values);

                // Add handle-based IDs for readability
                string[] idFieldNames = { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" };
                // For each listed key that holds an ObjectId, a sibling key ending in Handle gets
                // the handle's numeric value. For example, "EdgeId" with handle 2A hex gains
                // "EdgeIdHandle": 42. Values of other types are left alone.
                foreach (var idField in idFieldNames)
                {
                    if (values.TryGetValue(idField, out var idValue) &&
                        idValue is ObjectId objId)
                    {
                        values[idField + "Handle"] = objId.Handle.Value;
                    }
                }

                // Add provided values
                foreach (var kvp in values)
                {
                    logData[kvp.Key] = kvp.Value;
                }
            }

            // Both lines use Debug level and go through the base debug-logging gate.
            LogMessage($"Operation: {operationTitle}", LogLevel.Debug);
            LogMessage($"Context: {string.Join(", ", logData.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        /// <summary>
        /// Logs a warning with details
        /// </summary>
        public void LogWarning(string warningTitle, string description, Dictionary<string, object> values = null)
        {
            var logData = new Dictionary<string, object>
            {
                { "Warning", warningTitle },
                { "Description", description }
            };

            if (values != null)
            {
                values = new Dictionary<string, object>(values);

                // Add handle-based IDs for readability
                string[] idFieldNames = { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" };
                foreach (var idField in idFieldNames)
                {
                    if (values.TryGetValue(idField, out var idValue) &&
                        idValue is ObjectId objId)
                    {
                        values[idField + "Handle"] = objId.Handle.Value;
                    }
                }

                // Add provided values
                foreach (var kvp in values)
                {
                    logData[kvp.Key] = kvp.Value;
                }
            }

            // The Warning-level title passes the base gate whatever the debug flag says; the Debug
            // context line gets no such exemption.
            LogMessage($"Warning: {warningTitle}", LogLevel.Warning);
            LogMessage($"Context: {string.Join(", ", logData.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        /// <summary>
        /// Logs an error with exception and context
        /// </summary>
        public void LogError(string errorTitle, string description, Exception ex, Dictionary<string, object> additionalValues = null)
        {
            var logData = new Dictionary<string, object>
            {
                { "Error", errorTitle },
                { "Description", description }
            };

            // Unlike the other methods, this one does not copy, so the Handle keys are added into
            // the caller's additionalValues dictionary.
            if (additionalValues != null)
            {
                // Add handle-based IDs for readability
                string[] idFieldNames = { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" };
                foreach (var idField in idFieldNames)
                {
                    if (additionalValues.TryGetValue(idField, out var idValue) &&
                        idValue is ObjectId objId)
                    {
                        additionalValues[idField + "Handle"] = objId.Handle.Value;
                    }
                }

                // Add provided values
                foreach (var kvp in additionalValues)
                {
                    logData[kvp.Key] = kvp.Value;
                }
            }

            // LogException adds its own header, writes each pair as an indented context line, and
            // flushes immediately.
            LogException("Error: " + errorTitle, ex, logData);
        }

        /// <summary>
        /// Logs a JSON operation with result
        /// </summary>
        public void LogJsonOperation(string operationTitle, string description, string filePath, bool isSuccess, string reason = null, Dictionary<string, object> additionalInfo = null)
        {
            // Status is the text Success or Failed; a Failure Reason entry is added only on
            // failure with a non-empty reason.
            var logData = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description },
                { "File Path", filePath },
                { "Status", isSuccess ? "Success" : "Failed" }
            };

            if (!isSuccess && !string.IsNullOrEmpty(reason))
            {
                logData["Failure Reason"] = reason;
            }

            // additionalInfo is merged as given, without ObjectId handle enrichment.
            if (additionalInfo != null)
            {
                foreach (var kvp in additionalInfo)
                {
                    logData[kvp.Key] = kvp.Value;
                }
            }

            // The title's level follows the outcome: Info on success, Error on failure.
            LogMessage($"JSON Operation: {operationTitle}", isSuccess ? LogLevel.Info : LogLevel.Error);
            LogMessage($"Context: {string.Join(", ", logData.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        /// <summary>
        /// Logs geometry operation with details
        /// </summary>
        public void LogGeometryOperation(string operationTitle, string description, Dictionary<string, object> geometryDetails)
        {
            var logData = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description }
            };

            if (geometryDetails != null)
            {
                // Copied so that enrichment leaves geometryDetails unchanged; a null dictionary
                // logs only the title and description.
                var enrichedDetails = new Dictionary<string, object>(geometryDetails);

                // Add handle-based IDs for readability
                string[] idFieldNames = { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" };
                foreach (var idField in idFieldNames)
                {
                    if (enrichedDetails.TryGetValue(idField, out var idValue) &&
                        idValue is ObjectId objId)
                    {
                        enrichedDetails[idField + "Handle"] = objId.Handle.Value;
                    }
                }

                foreach (var kvp in enrichedDetails)
                {
                    logData[kvp.Key] = kvp.Value;
                }
            }

            LogMessage($"Geometry Operation: {operationTitle}", LogLevel.Debug);
            LogMessage($"Context: {string.Join(", ", logData.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }
    }
}
