/*
 * Keeps per-document wizard state keyed by Document.Name, compared case-insensitively and guarded
 * by one static lock. Two parts persist to WizardState.json in the log directory: the set of
 * documents that completed the wizard and the pending 2D layer configuration. Both are loaded once
 * at type initialization and rewritten together on each change. The pending project name and the
 * wizard session id live only in this process's memory. Load errors fall back to empty state and
 * write errors are ignored, so an unreadable or missing file behaves like a first run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Static service that tracks wizard state per document.
    /// State is shared by process and stored via LoggerInitializer.GetBaseLogDirectory().
    /// </summary>
    public static class WizardStateService
    {
        private static string GetStateFilePath()
        {
            string baseDir = LoggerInitializer.GetBaseLogDirectory();
            // With no log directory, the bare file name resolves against the process's current
            // directory.
            if (string.IsNullOrEmpty(baseDir))
                return "WizardState.json";
            // Trimming first means exactly one separator is added, so "C:\logs\" and "C:\logs"
            // both give "C:\logs\WizardState.json".
            return baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar + "WizardState.json";
        }

        /// <summary>
        /// This field must stay above the fields that call LoadState and
        /// LoadPendingLayerSelections, because static initializers run in text order and both
        /// loaders read this path.
        /// </summary>
        private static readonly string _stateFilePath = GetStateFilePath();
        private static readonly object _lock = new();

        private static readonly HashSet<string> _completedDocumentKeys = LoadState();
        /// <summary>
        /// Held only in memory, so pending project names are lost when the process ends.
        /// </summary>
        private static readonly Dictionary<string, string> _pendingProjectNameByDocument = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, LayerConfiguration> _pendingWizard2DPayloadByDocument = LoadPendingLayerSelections();
        private static readonly Dictionary<string, string> _wizardSessionIdByDocument = new(StringComparer.OrdinalIgnoreCase);

        private sealed class WizardStateFile
        {
            [JsonProperty("completedDocuments")]
            public List<string>? CompletedDocuments { get; set; }

            /// <summary>
            /// Read so older files still deserialize; SaveState never sets it, so the next save
            /// writes null and the old results leave the file.
            /// </summary>
            [JsonProperty("fileCheckResults")]
            public Dictionary<string, object>? LegacyPreFileCheckResults { get; set; }

            [JsonProperty("layerSelections")]
            public Dictionary<string, LayerConfiguration>? LayerSelections { get; set; }
        }

        private static HashSet<string> LoadState()
        {
            try
            {
                if (!File.Exists(_stateFilePath))
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string json = File.ReadAllText(_stateFilePath);
                // Support both array (legacy) and object format
                if ((json?.TrimStart() ?? string.Empty).StartsWith("["))
                {
                    var list = JsonConvert.DeserializeObject<List<string>>(json);
                    return list != null ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                var fileObj = JsonConvert.DeserializeObject<WizardStateFile>(json);
                if (fileObj?.CompletedDocuments != null)
                    return new HashSet<string>(fileObj.CompletedDocuments, StringComparer.OrdinalIgnoreCase);
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static Dictionary<string, LayerConfiguration> LoadPendingLayerSelections()
        {
            var selections = new Dictionary<string, LayerConfiguration>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (!File.Exists(_stateFilePath))
                    return selections;

                string json = File.ReadAllText(_stateFilePath);
                // The older array format holds no layer selections.
                if ((json?.TrimStart() ?? string.Empty).StartsWith("[")) // Legacy array format
                    return selections;

                var fileObj = JsonConvert.DeserializeObject<WizardStateFile>(json);
                if (fileObj?.LayerSelections == null)
                    return selections;

                foreach (KeyValuePair<string, LayerConfiguration> selection in fileObj.LayerSelections)
                {
                    // Empty keys and null configurations are skipped, so no stored entry maps to
                    // null.
                    if (!string.IsNullOrEmpty(selection.Key) && selection.Value != null)
                        selections[selection.Key] = selection.Value;
                }
            }
            catch
            {
                // On an error, entries already copied are discarded and an empty map is returned.
                return new Dictionary<string, LayerConfiguration>(StringComparer.OrdinalIgnoreCase);
            }

            return selections;
        }

        private static void SaveState()
        {
            try
            {
                string dir = Path.GetDirectoryName(_stateFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Both persisted parts are written every time, so marking completion also rewrites
                // the layer selections, and the reverse.
                var fileObj = new WizardStateFile
                {
                    CompletedDocuments = new List<string>(_completedDocumentKeys),
                    LayerSelections = new Dictionary<string, LayerConfiguration>(_pendingWizard2DPayloadByDocument, StringComparer.OrdinalIgnoreCase)
                };
                string json = JsonConvert.SerializeObject(fileObj, Formatting.Indented);
                File.WriteAllText(_stateFilePath, json);
            }
            catch
            {
                // Ignore write failures (e.g. read-only, locked)
            }
        }

        /// <summary>
        /// Returns true if the wizard has been completed at least once for this document.
        /// </summary>
        public static bool HasCompletedWizardOnce(Document document)
        {
            // The key is the document's Name at call time, so after a save under a new name the
            // earlier completion flag no longer matches.
            if (document?.Name == null)
                return false;

            lock (_lock)
            {
                return _completedDocumentKeys.Contains(document.Name);
            }
        }

        /// <summary>
        /// Marks the wizard as completed for this document.
        /// </summary>
        public static void SetWizardCompleted(Document document)
        {
            if (document?.Name == null)
                return;

            lock (_lock)
            {
                // Adding an existing name changes nothing in the set, but the file is still
                // rewritten.
                _completedDocumentKeys.Add(document.Name);
                SaveState();
            }
        }

        /// <summary>
        /// Stores a pending project name for this document.
        /// </summary>
        public static void SetPendingProjectName(Document document, string projectName)
        {
            if (document?.Name == null)
                return;

            lock (_lock)
            {
                // A null project name is stored as empty, so GetAndClearPendingProjectName returns
                // "" rather than the null that means nothing was set.
                _pendingProjectNameByDocument[document.Name] = projectName ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns and clears the pending project name for this document, if present.
        /// </summary>
        public static string? GetAndClearPendingProjectName(Document document)
        {
            if (document?.Name == null)
                return null;

            lock (_lock)
            {
                // The value is one-shot: it is removed as it is read, so a second call returns
                // null.
                if (_pendingProjectNameByDocument.TryGetValue(document.Name, out string? projectName))
                {
                    _pendingProjectNameByDocument.Remove(document.Name);
                    return projectName;
                }

                return null;
            }
        }

        /// <summary>
        /// Stores the <see cref="LayerConfiguration"/> payload the wizard uses for the next 2D run.
        /// </summary>
        public static void SetPendingWizard2DPayload(Document document, LayerConfiguration layerConfig)
        {
            // A null configuration is ignored rather than clearing the entry, and no method here
            // removes a stored configuration.
            if (document?.Name == null || layerConfig == null)
                return;

            lock (_lock)
            {
                _pendingWizard2DPayloadByDocument[document.Name] = layerConfig;
                SaveState();
            }
        }

        /// <summary>
        /// Returns the pending 2D wizard <see cref="LayerConfiguration"/> for this document without clearing it.
        /// </summary>
        public static LayerConfiguration? GetPendingWizard2DPayload(Document document)
        {
            if (document?.Name == null)
                return null;

            lock (_lock)
            {
                // Reading does not clear the entry, so the same configuration is returned until it
                // is replaced.
                return _pendingWizard2DPayloadByDocument.TryGetValue(document.Name, out LayerConfiguration? layerConfig) ? layerConfig : null;
            }
        }

        /// <summary>
        /// Starts a new wizard session for this document and returns the session id.
        /// </summary>
        public static string? StartWizardSession(Document document)
        {
            if (document?.Name == null)
                return null;

            lock (_lock)
            {
                // Each call replaces any earlier session id for the document with a new
                // 32-hex-digit GUID.
                string sessionId = Guid.NewGuid().ToString("N");
                _wizardSessionIdByDocument[document.Name] = sessionId;
                return sessionId;
            }
        }

        /// <summary>
        /// Returns the current wizard session id for this document, or null if none.
        /// </summary>
        public static string? GetWizardSessionId(Document document)
        {
            if (document?.Name == null)
                return null;

            lock (_lock)
            {
                // Session ids are not persisted, so after a restart this returns null until
                // StartWizardSession runs again.
                return _wizardSessionIdByDocument.TryGetValue(document.Name, out string? sessionId) ? sessionId : null;
            }
        }

        /// <summary>
        /// Clears the wizard session for this document.
        /// </summary>
        public static void ClearWizardSession(Document document)
        {
            if (document?.Name == null)
                return;

            lock (_lock)
            {
                _wizardSessionIdByDocument.Remove(document.Name);
            }
        }
    }
}
