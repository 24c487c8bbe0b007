/*
 * Logs grading and feature-line preparation steps to a single shared file. The static Debug
 * helpers check the debug switch before building any text. Each instance method merges a title, a
 * description and the caller's values into one context dictionary, and adds a handle entry for any
 * ObjectId under a known key. It then writes a header line and a single "Context:" line. Context
 * lines are at Debug level, so with debug logging off only Warning or Error headers and LogError
 * entries survive.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Loggers
{
    public class GradingFeatureLinesLogger : BaseLogger
    {
        /// <summary>
        /// The instance is built eagerly when the type is first used, which creates the log file
        /// and starts its flush timer.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _instance = new GradingFeatureLinesLogger();
        public static GradingFeatureLinesLogger Instance => _instance;

        private GradingFeatureLinesLogger()
            : base("GradingFeatureLinesFilesPreperation.log", clearInDebugMode: true)
        {
        }

        public static void Debug(string message)
        {
            // Checking here first avoids building the message text when it would be discarded
            // anyway.
            if (!Common.Managers.DocumentManager.EnableDebugLogging) return;
            _instance.LogMessage(message, LogLevel.Debug);
        }

        public static void Debug(string format, params object[] args)
        {
            if (!Common.Managers.DocumentManager.EnableDebugLogging) return;
            // With no arguments, the format is logged as it stands, so text containing braces such
            // as "{x}" is not passed to string.Format.
            _instance.LogMessage(args == null || args.Length == 0 ? format : string.Format(format, args), LogLevel.Debug);
        }

        public static void Debug(string context, string description, Exception exception)
        {
            if (!Common.Managers.DocumentManager.EnableDebugLogging) return;
            // The exception is appended through its string form, which carries its type, message
            // and stack trace.
            _instance.LogMessage($"{context}: {description}{(exception == null ? string.Empty : " - " + exception)}", LogLevel.Debug);
        }

        public void LogOperation(string operationTitle, string description, Dictionary<string, object> data = null)
        {
            var values = data;
            var context = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description }
            };

            // Copying keeps the caller's dictionary free of the added handle entries.
            if (values != null)
            {
                // Create a new dictionary to avoid modifying the original
                values = new Dictionary<string, object>(values);

                // Process ObjectId objects to include their handles
                foreach (var key in new[] { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" })
                {
                    // An ObjectId stored under "Id" adds "IdHandle" holding the numeric handle
                    // value. Keys not on this list, and values that are not ObjectIds, are left as
                    // they are.
                    if (values.TryGetValue(key, out var value) && value is ObjectId objectId)
                    {
                        // Add a new entry with the handle
                        values[key + "Handle"] = objectId.Handle.Value;
                    }
                }

                // Add all the values to the context
                foreach (var kvp in values)
                {
                    // Caller values are merged after the fixed entries, so a caller key
                    // "Operation" or "Description" replaces the title or description.
                    context[kvp.Key] = kvp.Value;
                }
            }

            // Both lines are at Debug level, so nothing from this method is kept when debug
            // logging is off.
            LogMessage($"Operation: {operationTitle}", LogLevel.Debug);
            LogMessage($"Context: {string.Join(", ", context.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        public void LogWarning(string warningTitle, string description = null, Dictionary<string, object> values = null)
        {
            var context = new Dictionary<string, object>
            {
                { "Warning", warningTitle },
                { "Description", description }
            };

            if (values != null)
            {
                // Create a new dictionary to avoid modifying the original
                values = new Dictionary<string, object>(values);

                // Process ObjectId objects to include their handles
                foreach (var key in new[] { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" })
                {
                    if (values.TryGetValue(key, out var value) && value is ObjectId objectId)
                    {
                        // Add a new entry with the handle
                        values[key + "Handle"] = objectId.Handle.Value;
                    }
                }

                // Add all the values to the context
                foreach (var kvp in values)
                {
                    context[kvp.Key] = kvp.Value;
                }
            }

            // The header is at Warning level and is kept when debug logging is off, but the
            // Context line after it is dropped.
            LogMessage($"Warning: {warningTitle}", LogLevel.Warning);
            LogMessage($"Context: {string.Join(", ", context.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        public void LogError(string errorTitle, string description, Exception ex = null, Dictionary<string, object> additionalValues = null)
        {
            // The entry goes through LogException, so it ignores the debug switch and is flushed
            // at once. A null exception still logs the context.
            var context = new Dictionary<string, object>
            {
                { "Error", errorTitle },
                { "Description", description }
            };

            // Add additional values if provided
            if (additionalValues != null)
            {
                // Process ObjectId objects to include their handles
                foreach (var key in new[] { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" })
                {
                    // No copy is made here, so the handle entries are written into the caller's
                    // own dictionary and remain there after the call.
                    if (additionalValues.TryGetValue(key, out var value) && value is ObjectId objectId)
                    {
                        // Add a new entry with the handle
                        additionalValues[key + "Handle"] = objectId.Handle.Value;
                    }
                }

                // Add all the values to the context
                foreach (var kvp in additionalValues)
                {
                    context[kvp.Key] = kvp.Value;
                }
            }

            // Use the base class's LogException method
            LogException($"Error: {errorTitle}", ex, context);
        }

        public void LogJsonOperation(string operationTitle, string description, string filePath, bool isSuccess, string reason = null, Dictionary<string, object> data = null)
        {
            var additionalInfo = data;
            var context = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description },
                { "File Path", filePath },
                { "Status", isSuccess ? "Success" : "Failed" }
            };

            // A failure reason is recorded only when the operation failed and the reason is
            // non-empty.
            if (!isSuccess && !string.IsNullOrEmpty(reason))
            {
                context["Failure Reason"] = reason;
            }

            if (additionalInfo != null)
            {
                // These values are merged as given, without the ObjectId-to-handle step the other
                // methods apply.
                foreach (var kvp in additionalInfo)
                {
                    context[kvp.Key] = kvp.Value;
                }
            }

            // A failed operation's header is logged at Error level and survives with debug logging
            // off. A successful one logs at Info and is dropped in that case.
            LogMessage($"JSON Operation: {operationTitle}", isSuccess ? LogLevel.Info : LogLevel.Error);
            LogMessage($"Context: {string.Join(", ", context.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }

        public void LogGeometryOperation(string operationTitle, string description, Dictionary<string, object> geometryDetails)
        {
            var context = new Dictionary<string, object>
            {
                { "Operation", operationTitle },
                { "Description", description }
            };

            if (geometryDetails != null)
            {
                // Create a new dictionary to avoid modifying the original
                var modifiedDetails = new Dictionary<string, object>(geometryDetails);

                // Process ObjectId objects to include their handles
                foreach (var key in new[] { "ObjectId", "Id", "EdgeId", "CurveId", "SurfaceId", "FeatureLineId" })
                {
                    if (modifiedDetails.TryGetValue(key, out var value) && value is ObjectId objectId)
                    {
                        // Add a new entry with the handle
                        modifiedDetails[key + "Handle"] = objectId.Handle.Value;
                    }
                }

                // Add all the values to the context
                foreach (var kvp in modifiedDetails)
                {
                    context[kvp.Key] = kvp.Value;
                }
            }

            // Like LogOperation, both lines are at Debug level and disappear entirely when debug
            // logging is off.
            LogMessage($"Geometry Operation: {operationTitle}", LogLevel.Debug);
            LogMessage($"Context: {string.Join(", ", context.Select(kvp => $"{kvp.Key}: {kvp.Value}"))}", LogLevel.Debug);
        }
    }

}
