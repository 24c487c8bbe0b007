using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Linq;
using Newtonsoft.Json;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Dtos;
using System.IO;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.Aec.ApplicationServices;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Hosting.BridgeWebSocket;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Service for handling JSON serialization and deserialization of grading data.
    /// This service writes simplified edge and corridor data to JSON files, reads JSON files back,
    /// and parses in-memory JSON into block lots and edge dictionaries.
    /// </summary>
    internal class JsonServices<T> : ILongProcessingObject, IDisposable
    {
        /// <summary>
        /// Shared by every closed generic type of this class, and only used by the in-memory
        /// parsing helpers.
        /// </summary>
        private static JsonSerializerSettings _nullIgnorePropsSettings = BridgePayloadJson.CreateSettings();
        private bool _disposed = false;
        /// <summary>
        /// Picks whether Execute serializes or deserializes; it is fixed at construction.
        /// </summary>
        private readonly JsonServiceProcessType _processType;
        // Input fields
        private Dictionary<string, List<GeometryWrapperBase>> _objectsToParse;
        private GradingData _dataObject;
        private readonly string _path;
        private readonly string _fileName;
        private readonly Editor _editor;
        /// <summary>
        /// Set from the progress handler and read as the cancel predicate during conversion.
        /// </summary>
        private bool _cancel = false;
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// Evaluated on every read, so it reflects the current input dictionary.
        /// </summary>
        private bool _canRun => CanRun();
        public T DeserializedObject { get; private set; }

        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> DeserializedDict { get; set; }
        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> SerializedEdgeWrappers { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonServices{T}"/> class to serialize objects with the specified editor, output file info, objects to parse, data object, and process type.
        /// </summary>
        public JsonServices(Editor editor,
            string fileName,
            string path,
            Dictionary<string, List<GeometryWrapperBase>> edgeObjects,
            GradingData dataObject,
            JsonServiceProcessType processType)
        {
            _editor = editor;
            _processType = processType;
            _objectsToParse = edgeObjects;
            _dataObject = dataObject;
            _path = path;
            _fileName = fileName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonServices{T}"/> class to deserialize objects from the specified file path with the given process type.
        /// </summary>
        public JsonServices(Editor editor,
            string filePath,
            JsonServiceProcessType processType)
        {
            _editor = editor;
            _path = filePath;
            _processType = processType;
        }

        /// <summary>
        /// Reads a JSON file from the specified filepath and deserializes it into <typeparamref name="T"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        private void GetJsonParser()
        {
            // Deserialize mode always passes this check, so a missing file reaches ReadAllText and
            // is rethrown below.
            if (!_canRun)
            {
                return;
            }
            try
            {
                string jsonData = File.ReadAllText(_path);
                // If we're deserializing to a dictionary of x Geometry Wrappers, the JSON was written using the Serialization method below.
                if (typeof(T) == typeof(Dictionary<string, List<SimplifiedEdgeWrapperBase>>))
                {
                    var deserialized = JsonConvert.DeserializeObject<T>(jsonData);
                    DeserializedObject = deserialized;
                }
                else
                {
                    T deserialized = JsonConvert.DeserializeObject<T>(jsonData);
                    DeserializedObject = deserialized;
                }
                // Cancellation here only skips the success log; DeserializedObject is already set.
                if (_cancel)
                {
                    return;
                }
                
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Deserialize JSON",
                    "Successfully deserialized JSON data",
                    _path,
                    true);
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Deserialize JSON",
                    "Failed to deserialize JSON data",
                    _path,
                    false,
                    ex.Message);
                // The original exception is not kept as InnerException; only its message is
                // carried.
                throw new InvalidOperationException("Could not deserialize JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes of the resources used by the <see cref="JsonServices{T}"/> instance, clearing dictionaries and nullifying references to large objects.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against repeated Dispose calls clearing already-null members.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clear dictionaries which can contain many JsonPoint objects
                    if (_objectsToParse != null)
                    {
                        // Clear empties the caller's dictionary too, since the reference was taken
                        // as passed in.
                        _objectsToParse.Clear();
                        _objectsToParse = null;
                    }

                    if (SerializedEdgeWrappers != null)
                    {
                        SerializedEdgeWrappers.Clear();
                        SerializedEdgeWrappers = null;
                    }

                    if (DeserializedDict != null)
                    {
                        DeserializedDict.Clear();
                        DeserializedDict = null;
                    }

                    // Nullify other dictionaries or large objects
                    DeserializedObject = default(T);
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Disposes of the resources used by the <see cref="JsonServices{T}"/> instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Simplifies the edge geometry, attaches it and the corridors to the grading data,
        /// and writes the result to a JSON file.
        /// </summary>
        private void SimplifyAndParseJson()
        {
            // Serialize mode needs a non-empty input dictionary; otherwise nothing is written and
            // no log entry is made.
            if (!_canRun) { return; }
            try
            {
                // Get our geometry data first
                using var tr = TransactionContext.StartReadOnlyTransaction(DocumentManager.ActiveDocument, nameof(SimplifyAndParseJson));
                // The cancel lambda lets conversion stop early; a false result also covers
                // cancellation and leaves the file unwritten.
                var result = SimplifyJsonProcessor.ConvertEdges(
                    _objectsToParse,
                    out var convertedWrappers,
                    out var convertedCorridors,
                    () => _cancel, true);
                if (!result)
                {
                    return;
                }
                

                // Store the simplified edges in the derived data
                SerializedEdgeWrappers = convertedWrappers;
                // The cast throws if the data object is not GradingFeatureLineData; the catch
                // below logs it and writes nothing.
                var gradData = (GradingFeatureLineData)_dataObject;
                gradData.LotBlockElements = SerializedEdgeWrappers; // set the simplified edges
                gradData.Corridors = convertedCorridors;
                
                // Serialize the data object to JSON
                SerializeAndWriteJsonToUserFolder(_fileName, gradData, _path);
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Serialize JSON",
                    "Successfully serialized and wrote data to JSON",
                    Path.Combine(_path, _fileName),
                    true,
                    data: new Dictionary<string, object> { { "ElementCount", convertedWrappers.Sum(kvp => kvp.Value.Count) } });

            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Serialize JSON",
                    "Failed to serialize data to JSON",
                    Path.Combine(_path, _fileName),
                    false,
                    ex.Message);
                // Errors are logged, not rethrown, so callers cannot tell a failed serialize from
                // a successful one.
                GradingFeatureLinesLogger.Debug("Could not write to JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Serializes an object to JSON and writes it to the specified file in the user's folder.
        /// </summary>
        public void SerializeAndWriteJsonToUserFolder(string fileName, object data, string folderPath)
        {
            // The file name is combined as given, so an existing file at that path is overwritten.
            string fullPath = Path.Combine(folderPath, fileName);

            try
            {
                // ✅ Step 1: Ensure folder exists
                Directory.CreateDirectory(folderPath);

                // ✅ Step 2: Test for write permissions
                if (!HasWritePermission(folderPath))
                {
                    // This only retries the same test file and logs a warning; the write still
                    // goes ahead and may fail into the catch.
                    ProbeFolderWriteAccess(folderPath);
                }

                // ✅ Step 3: Serialize and write
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Include,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.None
                };

                string json = JsonConvert.SerializeObject(data, settings);
                // File.WriteAllText writes UTF-8 without a BOM.
                File.WriteAllText(fullPath, json);

                JsonDataLogger.Instance.LogMessage("JSON file successfully written to: " + fullPath, LogLevel.Info);
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Successfully wrote JSON file to disk",
                    fullPath,
                    true,
                    data: new Dictionary<string, object> { { "FileSize", json.Length } });
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Failed to write JSON file to disk",
                    fullPath,
                    false,
                    ex.Message);
                GradingFeatureLinesLogger.Debug("Error writing JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the specified JSON string to a file in the user's folder.
        /// </summary>
        public static void WriteJsonToUserFolder(string fileName, string json, string folderPath)
        {
            string fullPath = Path.Combine(folderPath, fileName);

            try
            {
                // ✅ Step 1: Ensure folder exists (the file's own, as panel file names carry the panel path)
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                // ✅ Step 2: Test for write permissions
                if (!HasWritePermission(folderPath))
                {
                    ProbeFolderWriteAccess(folderPath);
                }

                // The string is written as is, with no check that it is valid JSON.
                File.WriteAllText(fullPath, json);

                JsonDataLogger.Instance.LogMessage("JSON file successfully written to: " + fullPath, LogLevel.Info);
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Successfully wrote JSON file to disk (static method)",
                    fullPath,
                    true,
                    data: new Dictionary<string, object> { { "FileSize", json.Length } });
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Failed to write JSON file to disk (static method)",
                    fullPath,
                    false,
                    ex.Message);
                GradingFeatureLinesLogger.Debug("Error writing JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Retrieves values for a specific key from a JSON section without writing to settings dictionary.
        /// </summary>
        public static List<string> GetJsonSectionValues(string sectionName, string keyName)
        {
            // The settings file location comes from the plug-in; when it is unset the result is an
            // empty list.
            var jsonPath = ApplicationPlugin.JsonFilePath;
            if (string.IsNullOrEmpty(jsonPath))
                return new List<string>();

            string jsonData = ReadJsonFromUserFolder(Path.GetFileName(jsonPath), Path.GetDirectoryName(jsonPath));
            if (string.IsNullOrWhiteSpace(jsonData))
                return new List<string>();

            try
            {
                var jsonObject = JsonConvert.DeserializeObject<JObject>(jsonData);
                // Missing or non-object sections give an empty list rather than null.
                if (jsonObject?[sectionName] is not JObject sectionObject)
                    return new List<string>();

                // The key match ignores case, while the section lookup above is case-sensitive.
                if (!sectionObject.TryGetValue(keyName, StringComparison.OrdinalIgnoreCase, out var keyToken))
                    return new List<string>();

                // Handle both single string and array of strings
                if (keyToken.Type == JTokenType.Array)
                {
                    var list = new List<string>();
                    foreach (var item in (keyToken as JArray))
                    {
                        // Non-string array items are kept as their JSON text; empty strings are
                        // skipped.
                        var val = item.ToString();
                        if (!string.IsNullOrEmpty(val))
                            list.Add(val);
                    }
                    return list;
                }
                else
                {
                    // A scalar becomes a one-item list; objects come back as their JSON text.
                    var singleValue = keyToken.ToString();
                    return string.IsNullOrEmpty(singleValue) ? new List<string>() : new List<string> { singleValue };
                }
            }
            catch (JsonReaderException ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON Value",
                    $"Failed to read key '{keyName}' from section '{sectionName}'",
                    jsonPath,
                    false,
                    ex.Message);
                GradingFeatureLinesLogger.Debug($"\n[JsonServices] Error reading '{keyName}' from '{sectionName}': {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads and returns the contents of a JSON file from the specified folder in the user's profile.
        /// </summary>
        public static string ReadJsonFromUserFolder(string fileName, string folderPath)
        {
            string fullPath = Path.Combine(folderPath, fileName);

            try
            {
                // ✅ Ensure the folder exists
                if (!Directory.Exists(folderPath))
                {
                    JsonDataLogger.Instance.LogMessage("Folder does not exist: " + folderPath, LogLevel.Warning);
                    return null;
                }

                // ✅ Ensure the file exists
                if (!File.Exists(fullPath))
                {
                    JsonDataLogger.Instance.LogMessage("File not found: " + fullPath, LogLevel.Warning);
                    return null;
                }


                // ✅ Test for read permissions before reading
                if (!HasReadPermission(folderPath))
                {
                    ProbeFolderWriteAccess(folderPath);
                }

                // ✅ Read the JSON file
                string json = File.ReadAllText(fullPath);
                JsonDataLogger.Instance.LogMessage("JSON file successfully read from: " + fullPath, LogLevel.Info);
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON File",
                    "Successfully read JSON file from disk",
                    fullPath,
                    true,
                    data: new Dictionary<string, object> { { "FileSize", json.Length } });

                return json;
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON File",
                    "Failed to read JSON file from disk",
                    fullPath,
                    false,
                    ex.Message);
                GradingFeatureLinesLogger.Debug("Error reading JSON file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks if the application has read permission for the specified folder.
        /// </summary>
        private static bool HasReadPermission(string path)
        {
            try
            {
                // Reading attributes proves only that the path can be queried, not that the file
                // is readable.
                File.GetAttributes(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        #region Permission Utility Methods

        /// <summary>
        /// Checks if the application has write permission in the specified folder.
        /// </summary>
        private static bool HasWritePermission(string folderPath)
        {
            try
            {
                // A random name avoids colliding with real files in the folder.
                string testFile = Path.Combine(folderPath, Path.GetRandomFileName());
                // DeleteOnClose removes the probe file as soon as the handle is closed.
                using (File.Create(testFile, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder and probes it for write access again, logging a warning when that
        /// fails. It grants nothing.
        /// </summary>
        private static void ProbeFolderWriteAccess(string folderPath)
        {
            try
            {
                Directory.CreateDirectory(folderPath);

                string testFile = Path.Combine(folderPath, Path.GetRandomFileName());
                using (File.Create(testFile, 1, FileOptions.DeleteOnClose)) { }
            }
            catch (UnauthorizedAccessException)
            {
                JsonDataLogger.Instance.LogMessage("Unable to access directory. Please run the application as administrator.", LogLevel.Warning);
            }
            catch (IOException ex)
            {
                JsonDataLogger.Instance.LogMessage("IO error while checking permissions: " + ex.Message, LogLevel.Warning);
            }
        }
        #endregion

        /// <summary>
        /// Generates a unique file path by appending an incremental number
        /// if the file or folder already exists.
        /// </summary>
        /// <param name="fullPath">Original path (file or folder).</param>
        /// <returns>Unique path.</returns>
        private static string GetUniqueFilePath(string fullPath)
        {
            string directory = Path.GetDirectoryName(fullPath);
            string baseName = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);

            int counter = 1;

            // Both files and folders count as taken, so a folder named like the file is also
            // skipped.
            while (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                // Example: "data.json" becomes "data_1.json", then "data_2.json", keeping the
                // original extension.
                string newName = $"{baseName}_{counter++}";
                fullPath = Path.Combine(directory, newName + extension);
            }

            return fullPath;
        }

        /// <summary>
        /// Unknown process types do nothing.
        /// </summary>
        public void Execute()
        {
            switch (_processType)
            {
                case JsonServiceProcessType.Serialize:
                    SimplifyAndParseJson();
                    break;
                case JsonServiceProcessType.Deserialize:
                    GetJsonParser();
                    break;
            }
        }

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);
            // Any handler may request cancellation; the flag is never reset once set.
            if (eventArgs.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        public void DoWork()
        {
            Execute();
        }

        /// <summary>
        /// Gates both work paths; the default branch makes unknown process types do no work.
        /// </summary>
        public bool CanRun()
        {
            switch (_processType)
            {
                case JsonServiceProcessType.Serialize:
                    // Make sure there's data to write to a file
                    return _objectsToParse != null && _objectsToParse.Any();

                case JsonServiceProcessType.Deserialize:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Executes the selected action (serialize or deserialize) if the conditions are met.
        /// </summary>
        public void ExecuteAction()
        {
            DoWork();
        }

        /// <summary>
        /// Attempts to deserialize a JSON string into a BlockLots object.
        /// </summary>
        /// <param name="json">The JSON string representing BlockLots data.</param>
        /// <param name="blockLots">The deserialized BlockLots object if successful; otherwise, null.</param>
        /// <returns>True if deserialization succeeds; otherwise, false.</returns>
        /// <exception cref="JsonSerializationException">
        /// Thrown internally (caught) if the JSON cannot be deserialized to the expected object.
        /// </exception>
        public static bool TryGetBlockLots(string json, out BlockLots blockLots)
        {
            try
            {
                // A JSON "null" literal returns false without logging; malformed input is
                // swallowed into false.
                blockLots = JsonConvert.DeserializeObject<BlockLots>(json, _nullIgnorePropsSettings);
                if (blockLots != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse BlockLots",
                        "Successfully parsed JSON to BlockLots object",
                        "In-memory operation",
                        true);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                blockLots = null;
                return false;
            }
        }

        /// <summary>
        /// Attempts to convert a JToken into a BlockLots object.
        /// </summary>
        /// <param name="token">The JToken containing block lots data.</param>
        /// <param name="blockLots">The converted BlockLots object if successful; otherwise, null.</param>
        /// <returns>True if conversion succeeds; otherwise, false.</returns>
        /// <exception cref="JsonSerializationException">
        /// Thrown internally (caught) if the token cannot be converted to the BlockLots object.
        /// </exception>
        public static bool TryGetBlockLots(JToken token, out BlockLots blockLots)
        {
            // Uses a fresh serializer built from the shared settings on each call.
            if (JsonTokenConverter.TryConvert<BlockLots>(token, JsonSerializer.Create(_nullIgnorePropsSettings), out blockLots))
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Parse BlockLots",
                    "Successfully converted JToken to BlockLots object",
                    "In-memory operation",
                    true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempts to deserialize a JSON string into a list of BlockLots objects.
        /// </summary>
        /// <param name="json">The JSON string representing a collection of BlockLots data.</param>
        /// <param name="blocks">The deserialized list of BlockLots if successful; otherwise, null.</param>
        /// <returns>True if deserialization succeeds; otherwise, false.</returns>
        /// <exception cref="JsonSerializationException">
        /// Thrown internally (caught) if the JSON cannot be deserialized into a list of BlockLots objects.
        /// </exception>
        public static bool TryGetBlockLotsList(string json, out List<BlockLots> blocks)
        {
            try
            {
                // An empty array still counts as success, with an empty list.
                blocks = JsonConvert.DeserializeObject<List<BlockLots>>(json, _nullIgnorePropsSettings);
                if (blocks != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse BlockLots List",
                        "Successfully parsed JSON to List<BlockLots> object",
                        "In-memory operation",
                        true);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                blocks = null;
                return false;
            }
        }

        /// <summary>
        /// Attempts to deserialize a JSON string into a dictionary of key names and edge object lists.
        /// </summary>
        /// <param name="json">The JSON string that contains the serialized edge dictionary.</param>
        /// <param name="edgeDict">Outputs the deserialized dictionary if successful; otherwise, null.</param>
        /// <returns>True if deserialization succeeds, otherwise false.</returns>
        public static bool TryGetEdgeDictionary(string json, out Dictionary<string, List<SimplifiedEdgeWrapperBase>> edgeDict)
        {
            try
            {
                // Uses the shared settings, unlike the file-based deserialize path, so the results
                // may differ for the same text.
                edgeDict = JsonConvert.DeserializeObject<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(json, _nullIgnorePropsSettings);
                if (edgeDict != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse Edge Dictionary",
                        "Successfully parsed JSON to edge dictionary",
                        "In-memory operation",
                        true,
                        data: new Dictionary<string, object> { { "KeyCount", edgeDict.Count } });
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                edgeDict = null;
                return false;
            }
        }
    }
}
