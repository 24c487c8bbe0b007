/*
 * Keeps one JSON file per drawing for grading feature line data and its metadata, under the user's
 * local application data folder. The file is named from the document's persistent file id plus
 * "_unclassified.json". ReadFromJson loads the file, first as GradingFeatureLineData and, if that
 * throws, as a bare dictionary of edge lists that it wraps into the current shape. ExportToJson
 * and WritePreFileCheckMetadata both read the existing file first, so the created date and earlier
 * metadata carry into the file they write. The Set* methods only change what the next export
 * writes. Replay stage contexts are also queued in a static, lock-guarded dictionary keyed by file
 * path, which every instance merges into each export for that path.
 */
#nullable disable
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Diagnostics;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// One instance wraps one AutoCAD Document, and its file path is recomputed on every access
    /// rather than fixed at construction.
    /// </summary>
    public class GradingFeatureLineFilesOperations
    {
        // Simple cache to avoid repeated load logs - static to persist across document switches
        private static string _lastLoadedPath = null;
        /// <summary>
        /// Together with _lastLoadedPath, these record the last file, project and document for
        /// which a load message was printed, so repeated reads of the same file stay quiet.
        /// </summary>
        private static string _lastLoadedProjectId = null;
        private static string _lastLoadedDocPath = null;

        private readonly Document _document;
        private readonly GradingFeatureLinesLogger _logger;
        /// <summary>
        /// Set once by InitializeDataDirectory, which also creates the folder, so later methods can
        /// assume it exists.
        /// </summary>
        private readonly string _dataDirectory;
        private string _projectName;
        /// <summary>
        /// Written to metadata only when it holds at least one handle; an empty list leaves any
        /// earlier stored value alone.
        /// </summary>
        private List<string> _selectedSurfaceHandleIds = new List<string>();
        /// <summary>
        /// Keys are layer names compared without regard to case; the whole map is replaced by
        /// SetPropertyLineSurfaceHandleId.
        /// </summary>
        private Dictionary<string, string> _propertyLineSurfaceHandleIdByLayer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The three tolerance fields stay null until SetToleranceValues; a null value makes
        /// ExportToJson fall back to the current DocumentManager value.
        /// </summary>
        private double? _maxIssueLengthToFlag;
        private double? _minIssueLengthToFlag;
        private double? _maxOverlapTolerance;
        /// <summary>
        /// Stage name and context set on this instance; at export they override any queued or
        /// stored context for the same stage name.
        /// </summary>
        private string _testRunReplayStage;
        private JObject _testRunReplayStageContext;
        private static readonly object TestRunReplayContextLock = new object();
        /// <summary>
        /// Shared by all instances: file path maps to a JObject of stage name to stage context, and
        /// entries are added but never removed here.
        /// </summary>
        private static readonly Dictionary<string, JObject> PendingTestRunReplayContexts =
            new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Evaluated on every access with no caching in this class, so the id and everything built
        /// from it follow whatever the service returns at that moment.
        /// </summary>
        private string PersistentFileId => PersistentFileIdService.GetOrCreatePersistentFileId(_document);
        /// <summary>
        /// Example: an id of "abc" gives
        /// "&lt;LocalAppData&gt;\LORDETEC\Civil3D\Data\abc_unclassified.json".
        /// </summary>
        private string JsonFilePath => Path.Combine(_dataDirectory, $"{PersistentFileId}_unclassified.json");

        /// <summary>
        /// Building an instance touches the file system, because InitializeDataDirectory creates
        /// the data folder if it is missing.
        /// </summary>
        public GradingFeatureLineFilesOperations(Document document)
        {
            _document = document;
            _logger = GradingFeatureLinesLogger.Instance;
            _dataDirectory = InitializeDataDirectory();
            _projectName = string.Empty;
            _selectedSurfaceHandleIds = new List<string>();
        }

        /// <summary>
        /// Pushes stored tolerances back into DocumentManager. It returns true if at least one of
        /// the three keys was applied; keys that are missing or fail to convert leave the
        /// DocumentManager value as it was.
        /// </summary>
        public bool RestoreToleranceValuesFromMetadata()
        {
            var data = ReadFromJson();
            if (data?.Metadata == null)
                return false;

            var restored = false;
            // |= is used instead of || so that all three keys are tried even after one succeeds.
            restored |= TryRestoreTolerance(data.Metadata, "MaxIssueLengthToFlag", v => DocumentManager.MaxIssueLengthToFlag = v);
            restored |= TryRestoreTolerance(data.Metadata, "MinIssueLengthToFlag", v => DocumentManager.MinIssueLengthToFlag = v);
            restored |= TryRestoreTolerance(data.Metadata, "MaxOverlapTolerance", v => DocumentManager.MaxOverlapTolerance = v);

            if (restored)
            {
                _logger?.LogOperation(
                    "GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata",
                    "Restored tolerance values from JSON metadata",
                    new Dictionary<string, object>
                    {
                        { "MinIssueLengthToFlag", DocumentManager.MinIssueLengthToFlag },
                        { "MaxIssueLengthToFlag", DocumentManager.MaxIssueLengthToFlag },
                        { "MaxOverlapTolerance", DocumentManager.MaxOverlapTolerance },
                    });
            }
            return restored;
        }

        private bool TryRestoreTolerance(Dictionary<string, object> metadata, string key, Action<double> apply)
        {
            // A key whose value is null counts as missing and is not logged.
            if (!metadata.TryGetValue(key, out var raw) || raw == null)
                return false;
            try
            {
                apply(Convert.ToDouble(raw));
                return true;
            }
            catch (ArgumentNullException ex)
            {
                _logger?.LogError(
                    "GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata",
                    $"Null tolerance value for metadata key '{key}'",
                    ex);
                return false;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                _logger?.LogError(
                    "GradingFeatureLineFilesOperations.RestoreToleranceValuesFromMetadata",
                    $"Failed to convert tolerance value for metadata key '{key}'",
                    ex);
                return false;
            }
        }

        public void SetProjectName(string projectName)
        {
            // Null becomes empty, so later IsNullOrEmpty checks fall back to the drawing's file
            // name.
            _projectName = projectName ?? string.Empty;
        }

        public void SetSelectedSurfaceInfo(List<string> surfaceHandleIds)
        {
            // A copy is stored, so changes the caller later makes to its own list do not reach the
            // next export; null becomes an empty list.
            _selectedSurfaceHandleIds = surfaceHandleIds?.ToList() ?? new List<string>();
        }

        public void SetToleranceValues(double? maxIssueLengthToFlag, double? minIssueLengthToFlag, double? maxOverlapTolerance)
        {
            // Passing null for any argument restores the fall-back to DocumentManager for that
            // tolerance at export time.
            _maxIssueLengthToFlag = maxIssueLengthToFlag;
            _minIssueLengthToFlag = minIssueLengthToFlag;
            _maxOverlapTolerance = maxOverlapTolerance;
        }

        public void SetPropertyLineSurfaceHandleId(Dictionary<string, string> surfaceNameOrHandleByLayer)
        {
            // The map given here is converted by PropertyLineSurfaceResolver, and the result
            // replaces the previous map entirely.
            _propertyLineSurfaceHandleIdByLayer = PropertyLineSurfaceResolver.ToHandleIdMap(surfaceNameOrHandleByLayer);
        }

        /// <summary>
        /// The stage is always kept on the instance, but it is queued in the shared dictionary only
        /// when the stage, context and path are all usable.
        /// </summary>
        public void SetTestRunReplayContext(string stage, JObject stageContext)
        {
            _testRunReplayStage = stage;
            _testRunReplayStageContext = stageContext;

            if (string.IsNullOrWhiteSpace(stage) || stageContext == null || string.IsNullOrWhiteSpace(JsonFilePath))
                return;

            lock (TestRunReplayContextLock)
            {
                // The first stage recorded for a path creates that path's container; a later call
                // with the same stage name replaces the queued entry.
                if (!PendingTestRunReplayContexts.TryGetValue(JsonFilePath, out var pending))
                {
                    pending = new JObject();
                    PendingTestRunReplayContexts[JsonFilePath] = pending;
                }

                // A deep clone is queued, so later edits to the caller's JObject do not change
                // what gets merged at export.
                pending[stage] = stageContext.DeepClone();
            }
        }

        /// <summary>
        /// Returns null when no project id is resolved, when the file is absent, or when neither
        /// format can be read; errors are reported, not thrown.
        /// </summary>
        public GradingFeatureLineData ReadFromJson()
        {
            try
            {
                var projectId = PersistentFileIdService.CurrentProjectId;
                // Checked before any file access, so until a project id exists the method behaves
                // as if no data had been stored.
                if (projectId == null)
                    return null;

                if (!File.Exists(JsonFilePath))
                {
                    GradingFeatureLinesLogger.Debug($"\nNo previous data found at: {JsonFilePath}\n");
                    return null;
                }

                var jsonContent = File.ReadAllText(JsonFilePath);

                // Create settings that handle both old and new formats
                var settings = new JsonSerializerSettings
                {
                    Converters = { new ProcessResultConverter() },
                    NullValueHandling = NullValueHandling.Ignore
                };

                // First try to deserialize as the new format (GradingFeatureLineData)
                try
                {
                    // Any exception in this block, including one from the logging that follows,
                    // sends control to the old-format attempt below.
                    var data = JsonConvert.DeserializeObject<GradingFeatureLineData>(jsonContent, settings);
                    // Only log once per unique file/project/document combination
                    if (_lastLoadedPath != JsonFilePath || _lastLoadedProjectId != PersistentFileIdService.CurrentProjectId || _lastLoadedDocPath != _document.Name)
                    {
                        GradingFeatureLinesLogger.Debug($"\nLoaded previous data from: {JsonFilePath}");
                        _lastLoadedPath = JsonFilePath;
                        _lastLoadedProjectId = PersistentFileIdService.CurrentProjectId;
                        _lastLoadedDocPath = _document.Name;
                    }

                    // Log to GradingFeatureLinesLogger
                    _logger.LogJsonOperation("Read JSON", "Successfully loaded previous data from JSON", JsonFilePath, true, data: new Dictionary<string, object>
                    {
                        { "CreatedDate", data.CreatedDate },
                        { "ElementCount", data.LotBlockElements?.Sum(kvp => kvp.Value.Count) ?? 0 }
                    });

                    return data;
                }
                catch
                {
                    // If new format fails, try old format (Dictionary<string, List<SimplifiedEdgeWrapperBase>>)
                    var oldFormatData = JsonConvert.DeserializeObject<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(jsonContent, settings);
                    // DeserializeObject yields null for content such as "null", and that case
                    // rethrows the first exception so the outer catch returns null.
                    if (oldFormatData != null)
                    {
                        // Convert old format to new format
                        var data = new GradingFeatureLineData
                        {
                            DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(_document.Name),
                            PersistentFileId = PersistentFileId,
                            CreatedDate = DateTime.Now,
                            LotBlockElements = oldFormatData
                        };
                        data.UpdateModifiedDate();

                        // Only log once per unique file/project combination
                        if (_lastLoadedPath != JsonFilePath || _lastLoadedProjectId != PersistentFileIdService.CurrentProjectId)
                        {
                            GradingFeatureLinesLogger.Debug($"\nConverted old format data from: {JsonFilePath}");
                            _lastLoadedPath = JsonFilePath;
                            _lastLoadedProjectId = PersistentFileIdService.CurrentProjectId;
                        }

                        // Log to GradingFeatureLinesLogger
                        _logger.LogJsonOperation("Read JSON", "Successfully converted old format data", JsonFilePath, true, data: new Dictionary<string, object>
                        {
                            { "CreatedDate", data.CreatedDate },
                            { "ElementCount", data.LotBlockElements?.Sum(kvp => kvp.Value.Count) ?? 0 },
                            { "ConversionType", "OldFormatToNewFormat" }
                        });

                        return data;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Writing to the editor can fail when it is not ready, so that call is wrapped;
                // the logger call after it still runs.
                try
                {
                    _document?.Editor?.WriteMessage($"\nError reading JSON file: {ex.Message}\n");
                    GradingFeatureLinesLogger.Debug($"\nError reading JSON file: {ex.Message}");
                }
                catch
                {
                    // ignore editor not ready
                }
                
                // Log to GradingFeatureLinesLogger
                _logger.LogJsonOperation("Read JSON", "Failed to read or deserialize JSON file", JsonFilePath, false, reason: ex.Message);
                
                return null;
            }
        }

        /// <summary>
        /// Rewrites the file in this order: read the existing data, rebuild the metadata, stamp the
        /// replay contexts, write through JsonServices, then save the last test run context. Every
        /// exception is logged and swallowed, so the caller gets no sign of failure.
        /// </summary>
        public void ExportToJson(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                ChecksCancellation.ProtectFile(JsonFilePath);

                // Check if file exists to log additional info
                var fileExists = File.Exists(JsonFilePath);

                // Read existing data to preserve CreatedDate and update it
                var existingData = ReadFromJson();
                // Keeps the original created date across exports; only a first export, or an
                // unreadable file, uses the current time.
                var createdDate = existingData?.CreatedDate ?? DateTime.Now;

                // Create GradingFeatureLineData structure
                var data = new GradingFeatureLineData
                {
                    DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName : Path.GetFileNameWithoutExtension(_document.Name),
                    PersistentFileId = PersistentFileId,
                    CreatedDate = createdDate
                };

                // Preserve all unknown existing metadata keys (strip deprecated ones)
                if (existingData?.Metadata != null)
                {
                    // Deprecated keys are dropped, and so is PropertyLineSurfaceHandleId, which is
                    // rebuilt below from the current map or the old value.
                    var deprecated = new HashSet<string>(MetadataKeys.DeprecatedMetadataKeys, StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in existingData.Metadata)
                    {
                        if (!deprecated.Contains(kvp.Key) && !string.Equals(kvp.Key, "PropertyLineSurfaceHandleId", StringComparison.OrdinalIgnoreCase))
                        {
                            data.SetMetadataKey(kvp.Key, kvp.Value);
                        }
                    }
                }

                // Add selected surface info to metadata if available.
                if (_selectedSurfaceHandleIds.Any())
                {
                    data.SetMetadataKey("SelectedSurfaceHandleIds", _selectedSurfaceHandleIds);
                }

                // Add tolerance values to metadata with default values
                data.SetMetadataKey("MaxIssueLengthToFlag", _maxIssueLengthToFlag ?? DocumentManager.MaxIssueLengthToFlag);
                data.SetMetadataKey("MinIssueLengthToFlag", _minIssueLengthToFlag ?? DocumentManager.MinIssueLengthToFlag);
                data.SetMetadataKey("MaxOverlapTolerance", _maxOverlapTolerance ?? DocumentManager.MaxOverlapTolerance);

                // Add project name to metadata if available
                var finalProjectName = !string.IsNullOrEmpty(_projectName) ? _projectName : data.DwgFileName;
                data.SetMetadataKey("ProjectName", finalProjectName);
                data.SetMetadataKey("DrawingFileName", Path.GetFileName(_document.Name));
                data.SetMetadataKey("DrawingSessionId", DrawingSessionIdentityService.Get(_document));

                // Precedence is the non-empty current map, then the value from the existing file,
                // otherwise no key at all.
                if (_propertyLineSurfaceHandleIdByLayer != null && _propertyLineSurfaceHandleIdByLayer.Count > 0)
                {
                    data.SetMetadataKey("PropertyLineSurfaceHandleId", _propertyLineSurfaceHandleIdByLayer);
                }
                else if (existingData?.Metadata != null && existingData.Metadata.TryGetValue("PropertyLineSurfaceHandleId", out var existingPropertyLineHandleById) && existingPropertyLineHandleById != null)
                {
                    data.SetMetadataKey("PropertyLineSurfaceHandleId", existingPropertyLineHandleById);
                }
                
                // Generate and add ContentHash from blockLotObjectsDict
                var contentHash = GeometryContentHashService.ComputeFromGeometryWrappers(blockLotObjectsDict);
                data.SetMetadataKey("ContentHash", contentHash);
                
                // Determine submit mode and add to metadata
                var isUpdate = !string.IsNullOrEmpty(PersistentFileId);
                data.SetMetadataKey("SubmitMode", isUpdate ? "update" : "create");
                // Must run after ContentHash and SubmitMode are known, because each exported stage
                // context is stamped with both.
                SetTestRunReplayContextMetadata(data, existingData, contentHash, isUpdate);
                
                data.UpdateModifiedDate();

                // Debug logging for metadata
                if (DocumentManager.EnableDebugLogging)
                {
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Using ProjectId = '{PersistentFileId}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Using ProjectName = '{_projectName}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Selected Surface Handle IDs = '{string.Join(", ", _selectedSurfaceHandleIds)}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: JSON file path = '{JsonFilePath}'");
                    GradingFeatureLinesLogger.Debug($"\nExportToJson: Metadata = {JsonConvert.SerializeObject(data.Metadata, Formatting.None)}");
                }

                // Log the data structure being exported
                _logger.LogOperation("Prepare JSON Export", "Preparing grading feature line data for export", new Dictionary<string, object>
                {
                    { "DwgFileName", data.DwgFileName },
                    { "PersistentFileId", data.PersistentFileId },
                    { "CreatedDate", data.CreatedDate },
                    { "ModifiedDate", data.UpdatedDate },
                    { "CategoryCount", blockLotObjectsDict.Count },
                    { "IsNewFile", !fileExists },
                    { "Metadata", data.Metadata }
                });

                // Use JsonServices to export with GradingFeatureLineData
                var jsonService = new JsonServices<GradingFeatureLineData>(
                    _document.Editor,
                    Path.GetFileName(JsonFilePath),
                    _dataDirectory,
                    blockLotObjectsDict,
                    data,
                    JsonServiceProcessType.Serialize);

                jsonService.ExecuteAction();

                _document?.Editor?.WriteMessage($"\nData exported to: {JsonFilePath}\n");
                // Runs after the write so the saved context reflects the metadata just written;
                // its own failures of the listed kinds are logged inside it.
                SaveLastTestRunContext(data);
                GradingFeatureLinesLogger.Debug($"\nData exported to: {JsonFilePath}\n");

                // Log to GradingFeatureLinesLogger
                _logger.LogJsonOperation("Export JSON", fileExists ? "Successfully exported grading feature line data" : "Successfully created new JSON file for grading feature line data", JsonFilePath, true, data: new Dictionary<string, object>
                {
                    { "DwgFileName", data.DwgFileName },
                    { "PersistentFileId", data.PersistentFileId },
                    { "ElementCount", blockLotObjectsDict.Sum(kvp => kvp.Value.Count) },
                    { "IsNewFile", !fileExists },
                    { "FileSize", new FileInfo(JsonFilePath).Length },
                    { "Metadata", data.Metadata }
                });
            }
            catch (Exception ex)
            {
                // Same guard as in ReadFromJson: a failure of the editor output must not stop the
                // error from being logged.
                try
                {
                    _document?.Editor?.WriteMessage($"\nError exporting JSON file: {ex.Message}\n");
                    GradingFeatureLinesLogger.Debug($"\nError exporting JSON file: {ex.Message}");
                }
                catch
                {
                    // ignore editor not ready
                }

                // Log error to GradingFeatureLinesLogger
                _logger.LogError("ExportToJson", "Failed to export data to JSON", ex, new Dictionary<string, object>
                {
                    { "FilePath", JsonFilePath },
                    { "DwgName", Path.GetFileNameWithoutExtension(_document.Name) },
                    { "PersistentFileId", PersistentFileId },
                    { "CategoryCount", blockLotObjectsDict?.Count ?? 0 }
                });
            }
        }

        /// <summary>
        /// Reads the cached <see cref="PreFileCheckResultSummary"/> from the active
        /// document's JSON metadata, or <c>null</c> if the key is absent.
        /// Placing this on <see cref="GradingFeatureLineFilesOperations"/> keeps
        /// the JSON-schema concern inside the Common Core layer.
        /// </summary>
        public PreFileCheckResultSummary ReadPreFileCheckMetadata()
        {
            // The read goes through ReadFromJson, so a missing project id or missing file gives
            // null here as well.
            var data = ReadFromJson();
            if (data?.Metadata == null
                || !data.Metadata.TryGetValue("PreFileCheck", out var raw)
                || raw == null)
            {
                return null;
            }

            try
            {
                // Round-trips through JSON text, so the value converts whether it was loaded as a
                // JObject or is still the summary object set in memory.
                return JsonConvert.DeserializeObject<PreFileCheckResultSummary>(
                    JsonConvert.SerializeObject(raw));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Persists a <see cref="PreFileCheckResultSummary"/> into the JSON
        /// metadata for the active document, preserving all other existing keys
        /// and the stored geometry.  Returns <c>false</c> on any error.
        /// </summary>
        public bool WritePreFileCheckMetadata(PreFileCheckResultSummary summary)
        {
            // Unlike ExportToJson, this keeps every existing metadata key, including deprecated
            // ones, and recomputes neither tolerances nor the content hash; only PreFileCheck and
            // the modified date change.
            try
            {
                Directory.CreateDirectory(_dataDirectory);

                var existingData = ReadFromJson();

                // Guard: if a JSON file exists on disk but ReadFromJson() returned null
                // (PersistentFileIdService.CurrentProjectId not yet resolved — happens
                // transiently right after a document switch), abort.  If we fell
                // through we'd write a stub GradingFeatureLineData with empty
                // LotBlockElements/Corridors, overwriting the existing data.
                if (existingData == null && File.Exists(JsonFilePath))
                {
                    GradingFeatureLinesLogger.Debug(
                        $"\nWritePreFileCheckMetadata: aborting — {JsonFilePath} exists but ReadFromJson() " +
                        "returned null (PersistentFileIdService.CurrentProjectId not resolved yet); " +
                        "writing now would overwrite existing LotBlockElements/Corridors with an empty stub.\n");
                    return false;
                }

                // A missing file gives a fresh record dated now that holds only the summary.
                var createdDate   = existingData?.CreatedDate ?? DateTime.Now;

                var data = new GradingFeatureLineData
                {
                    DwgFileName    = !string.IsNullOrEmpty(_projectName)
                                     ? _projectName
                                     : Path.GetFileNameWithoutExtension(_document.Name),
                    PersistentFileId = PersistentFileId,
                    CreatedDate    = createdDate,
                };

                // Preserve stored geometry unchanged
                if (existingData?.LotBlockElements != null)
                    data.LotBlockElements = existingData.LotBlockElements;
                // Corridors and the stored replay context are carried over by reference, like
                // LotBlockElements above, so the rewritten file keeps them.
                if (existingData?.Corridors != null)
                    data.Corridors = existingData.Corridors;
                if (existingData?.TestRunReplayContext != null)
                    data.TestRunReplayContext = existingData.TestRunReplayContext;

                // Preserve all existing metadata keys
                if (existingData?.Metadata != null)
                {
                    // Copies every key, including any earlier PreFileCheck, which the next step
                    // replaces.
                    foreach (var kvp in existingData.Metadata)
                        data.SetMetadataKey(kvp.Key, kvp.Value);
                }

                // Overwrite with latest summary
                data.SetMetadataKey("PreFileCheck", summary);
                data.UpdateModifiedDate();

                // The service is given an empty geometry dictionary; the real content travels in
                // data, which is passed straight to SerializeAndWriteJsonToUserFolder instead of
                // going through ExecuteAction.
                var jsonService = new JsonServices<GradingFeatureLineData>(
                    _document.Editor,
                    Path.GetFileName(JsonFilePath),
                    _dataDirectory,
                    new Dictionary<string, List<GeometryWrapperBase>>(),
                    data,
                    JsonServiceProcessType.Serialize);

                // Write the data to the user data folder.
                jsonService.SerializeAndWriteJsonToUserFolder(
                    Path.GetFileName(JsonFilePath), data, _dataDirectory);

                return true;
            }
            catch (System.Exception ex)
            {
                // Any failure, including I/O or serialization, is reduced to a debug message and a
                // false return.
                GradingFeatureLinesLogger.Debug(
                    $"\nFailed to write pre-file-check metadata: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds a small JObject describing the drawing and project and hands it to
        /// TestReportContextStore with the file path and version strings. Only the listed exception
        /// types are caught; any other exception reaches ExportToJson's catch after the file has
        /// already been written.
        /// </summary>
        private void SaveLastTestRunContext(GradingFeatureLineData data)
        {
            try
            {
                // The project name is taken from metadata when present, otherwise from
                // DwgFileName, so it matches what the export stored.
                var ctx = new JObject
                {
                    ["document_name"] = _document?.Name ?? string.Empty,
                    ["drawing_file_name"] = string.IsNullOrWhiteSpace(_document?.Name)
                        ? string.Empty
                        : Path.GetFileName(_document.Name),
                    ["ProjectId"] = data?.PersistentFileId ?? string.Empty,
                    ["ProjectName"] = data?.Metadata != null && data.Metadata.TryGetValue("ProjectName", out var pn)
                        ? JToken.FromObject(pn)
                        : JValue.CreateString(data?.DwgFileName ?? string.Empty),
                };

                if (data?.TestRunReplayContext != null)
                {
                    // The replay context goes under both a PascalCase and a snake_case key, each
                    // as its own clone, so ctx shares no nodes with data.
                    ctx["TestRunReplayContext"] = data.TestRunReplayContext.DeepClone();
                    ctx["test_run_replay_context"] = data.TestRunReplayContext.DeepClone();
                }

                TestReportContextStore.SaveLastRunFromProjectJson(
                    JsonFilePath,
                    EnvironmentManager.Instance.Version,
                    Civil3DVersionInfo.BuildDisplayName(),
                    ctx);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or JsonException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                _logger.LogError("SaveLastTestRunContext", "Failed to save last test run context", ex);
            }
        }

        /// <summary>
        /// Builds the final replay context in layers: the context already stored, then queued
        /// stages, then this instance's stage, with later layers replacing stages of the same name.
        /// Example: stored {"A":{}}, queued {"B":{}} and instance stage "B" give A as stored and B
        /// built from the instance context. Stored stages are not re-stamped with the new hash.
        /// </summary>
        private void SetTestRunReplayContextMetadata(GradingFeatureLineData data, GradingFeatureLineData existingData, string contentHash, bool isUpdate)
        {
            if (data == null)
                return;

            var replayContext = ReadExistingReplayContext(existingData);
            MergePendingReplayContext(replayContext, contentHash, isUpdate);

            if (!string.IsNullOrWhiteSpace(_testRunReplayStage) && _testRunReplayStageContext != null)
            {
                replayContext[_testRunReplayStage] = BuildExportStageContext(_testRunReplayStageContext, contentHash, isUpdate);
            }

            // With no stages at all, nothing is added, so the metadata gets no empty
            // TestRunReplayContext entry.
            if (!replayContext.HasValues)
                return;

            data.SetMetadataKey("TestRunReplayContext", replayContext);
            // Kept in both the metadata dictionary and the typed property, because
            // ReadExistingReplayContext accepts either on the next read.
            data.TestRunReplayContext = replayContext;
        }

        /// <summary>
        /// Copies queued stages for this file into replayContext while holding the shared lock; the
        /// queue is left intact, so each later export for the same path merges them again.
        /// </summary>
        private void MergePendingReplayContext(JObject replayContext, string contentHash, bool isUpdate)
        {
            if (string.IsNullOrWhiteSpace(JsonFilePath))
                return;

            lock (TestRunReplayContextLock)
            {
                if (!PendingTestRunReplayContexts.TryGetValue(JsonFilePath, out var pending))
                    return;

                foreach (var property in pending.Properties())
                {
                    // Object values are stamped with hash and mode; any other token is copied
                    // unchanged.
                    replayContext[property.Name] = property.Value is JObject stageContext
                        ? BuildExportStageContext(stageContext, contentHash, isUpdate)
                        : property.Value.DeepClone();
                }
            }
        }

        /// <summary>
        /// Works on a clone, so the queued or instance context never gains ContentHash or
        /// SubmitMode itself; a null hash is written as an empty string.
        /// </summary>
        private static JObject BuildExportStageContext(JObject stageContext, string contentHash, bool isUpdate)
        {
            var context = (JObject)stageContext.DeepClone();
            context["ContentHash"] = contentHash ?? string.Empty;
            context["SubmitMode"] = isUpdate ? "update" : "create";
            return context;
        }

        /// <summary>
        /// The metadata entry wins over the typed property; each path returns a new JObject, so
        /// later edits do not touch existingData.
        /// </summary>
        private static JObject ReadExistingReplayContext(GradingFeatureLineData existingData)
        {
            if (TryParseReplayContext(existingData?.Metadata, out var metadataContext))
                return metadataContext;

            if (existingData?.TestRunReplayContext != null)
                return (JObject)existingData.TestRunReplayContext.DeepClone();

            return new JObject();
        }

        /// <summary>
        /// Accepts a JObject, a JSON string, or any other object that serializes to a JSON object.
        /// Blank text, parse errors and non-object results return false; for example "[1,2]" fails
        /// to parse as an object and yields false.
        /// </summary>
        private static bool TryParseReplayContext(Dictionary<string, object> metadata, out JObject replayContext)
        {
            replayContext = null;
            if (metadata == null || !metadata.TryGetValue("TestRunReplayContext", out var raw) || raw == null)
                return false;

            try
            {
                if (raw is JObject jObject)
                {
                    replayContext = (JObject)jObject.DeepClone();
                    return true;
                }

                if (raw is string text)
                {
                    if (string.IsNullOrWhiteSpace(text))
                        return false;

                    replayContext = JObject.Parse(text);
                    return true;
                }

                replayContext = JObject.FromObject(raw);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-user folder LocalApplicationData\LORDETEC\Civil3D\Data; creating it is a no-op when
        /// it exists, and any failure propagates out of the constructor.
        /// </summary>
        private string InitializeDataDirectory()
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC",
                "Civil3D",
                "Data");

            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
