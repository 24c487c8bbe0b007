/*
 * Loads a drawing's saved lot-block grading snapshot from a per-drawing JSON file under local app
 * data and hands it to a WebView2 page as a script host object. It also turns incoming
 * "UpdateGradingFeatureLines" web messages into a CAD export that runs on the next application
 * idle event. The constructor captures the active document and resolves its file path. OnLoaded
 * starts ExposeGradingDataAsync, which reads the file on a pool thread, wraps and size-checks the
 * JSON, and registers it. The registered callback runs PersistProjectIdFromWebView, which copies
 * the snapshot under a project ID, rewrites the drawing's persistent ID and repoints
 * _jsonFilePath. _scheduledExport and CadExportCancellationService.IsArmed together stop a second
 * export from being accepted while one is queued or running.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Services.WebSockets.Tooling.Serializers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Services;
using Microsoft.Web.WebView2.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Shape of the payload handed to the page; Newtonsoft honours the DataContract/DataMember
    /// attributes, so the JSON keys are exactly the Name values shown.
    /// </summary>
    [DataContract]
    public class GradingDataWrapper
    {
        /// <summary>
        /// Grading data read from disk, or a new empty GradingBlockLots when no file exists or
        /// loading failed.
        /// </summary>
        [DataMember(Name = "lotBlockElements")]
        public GradingBlockLots lotBlockElements { get; set; }

        [DataMember(Name = "dwgFileName")]
        public string dwgFileName { get; set; }

        /// <summary>
        /// Set from Document.Name as is, while dwgFileName may hold the project name or the name
        /// without its extension.
        /// </summary>
        [DataMember(Name = "drawingFileName")]
        public string drawingFileName { get; set; }

        [DataMember(Name = "drawingSessionId")]
        public string drawingSessionId { get; set; }

        /// <summary>
        /// Comes from GetOrCreatePersistentFileId, the same ID that names the handoff file; after a
        /// project ID is persisted, later loads report that project ID here.
        /// </summary>
        [DataMember(Name = "persistentFileId")]
        public string persistentFileId { get; set; }

        /// <summary>
        /// The trimmed "ContentHash" metadata value from the file; a missing key gives an empty
        /// string rather than null.
        /// </summary>
        [DataMember(Name = "contentHash")]
        public string contentHash { get; set; }

        /// <summary>
        /// Both dates are stamped with local DateTime.Now when the page data is built, not read
        /// from the file.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public DateTime createdDate { get; set; }

        [DataMember(Name = "updatedDate")]
        public DateTime updatedDate { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }

        [DataMember(Name = "version")]
        public string version { get; set; }
    }

    /// <summary>
    /// Manages lot block grading operations and data
    /// </summary>
    public class LotBlockGradingViewModel : ViewModelBase, IAsyncWebViewLoad
    {
        #region Fields

        /// <summary>
        /// Replaced wholesale by ExposeGradingDataAsync once the background load completes.
        /// </summary>
        private GradingBlockLots _gradingBlockLots;
        private SiteModel _gradingSite;
        private BlockLots _blockLots;
        private string _projectName = string.Empty;
        /// <summary>
        /// Single-permit gate so two project-ID callbacks cannot interleave their copy and ID
        /// rewrite.
        /// </summary>
        private readonly SemaphoreSlim _projectIdPersistenceGate = new SemaphoreSlim(1, 1);

        private string _dataDirectory;
        /// <summary>
        /// Starts as the "&lt;persistentFileId&gt;_unclassified.json" handoff file;
        /// PersistProjectIdFromWebView switches it to the project file on success.
        /// </summary>
        private string _jsonFilePath;
        private string _contentHash;
        /// <summary>
        /// Captured at construction so later work targets this drawing even if another document
        /// becomes active.
        /// </summary>
        private readonly Document _originatingDocument;
        private WebView2 _webView;
        /// <summary>
        /// Non-null only between accepting an export message and the idle handler taking it;
        /// doubles as a busy flag.
        /// </summary>
        private UpdateGradingFeatureLines _scheduledExport;
        /// <summary>
        /// Starts completed so WaitForWebViewLoadAsync returns at once when OnLoaded never started
        /// a load.
        /// </summary>
        private Task _gradingDataLoadTask = Task.CompletedTask;

        #endregion

        #region Properties

        /// <summary>
        /// Main grading block lots data structure
        /// </summary>
        public GradingBlockLots GradingBlockLots
        {
            get => _gradingBlockLots;
            set
            {
                // The change notification fires on every assignment, even when the same instance
                // is set again.
                _gradingBlockLots = value;
                OnPropertyChanged(nameof(GradingBlockLots));
            }
        }

        /// <summary>
        /// Grading site model configuration
        /// </summary>
        public SiteModel GradingSite
        {
            get => _gradingSite;
            set
            {
                _gradingSite = value;
                OnPropertyChanged(nameof(GradingSite));
            }
        }

        /// <summary>
        /// Block lots from CAD data
        /// </summary>
        public BlockLots BlockLots
        {
            get => _blockLots;
            set
            {
                _blockLots = value;
                OnPropertyChanged(nameof(BlockLots));
            }
        }

        #endregion

        #region Constructor & Initialization

        /// <summary>
        /// A null project name becomes empty so later IsNullOrEmpty checks fall back to the drawing
        /// name; the constructor throws when no document is active.
        /// </summary>
        public LotBlockGradingViewModel(string projectName = "")
        {
            _projectName = projectName ?? string.Empty;
            _originatingDocument = DocumentManager.ActiveDocument
                ?? throw new InvalidOperationException("An active Civil 3D document is required.");
            InitializeDataPaths();
        }

        /// <summary>
        /// Initialize data file paths and directories
        /// </summary>
        private void InitializeDataPaths()
        {
            // Order matters: GetJsonFilePath combines with _dataDirectory, so the directory must
            // be resolved first.
            _dataDirectory = GetDataDirectory();
            _jsonFilePath = GetJsonFilePath(_originatingDocument);
        }

        /// <summary>
        /// Get the main data directory path
        /// </summary>
        private string GetDataDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Resolves to LocalApplicationData\LORDETEC\Civil3D\Data.
            var dataDir = Path.Combine(localAppData, "LORDETEC", "Civil3D", "Data");

            // CreateDirectory does nothing when the folder already exists, so repeated
            // construction is harmless.
            Directory.CreateDirectory(dataDir);
            return dataDir;
        }

        /// <summary>
        /// Generate unique file path for current document
        /// </summary>
        private string GetJsonFilePath(Document document)
        {
            // May create and store a new ID on the drawing; for an ID "abc" the path ends in
            // "abc_unclassified.json".
            var persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);
            return Path.Combine(_dataDirectory, $"{persistentFileId}_unclassified.json");
        }

        /// <summary>
        /// Load existing data from JSON file
        /// </summary>
        private ExistingDataSnapshot LoadExistingData(string jsonFilePath)
        {
            // Never throws: any failure is logged and turned into an empty GradingBlockLots with
            // no site or hashes, so the page always gets a wrapper.
            try
            {
                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "LoadExistingData",
                    jsonFilePath: jsonFilePath,
                    description: $"Attempting to load data from {jsonFilePath}");

                if (File.Exists(jsonFilePath))
                {
                    string handoffSnapshotHash;
                    // Besides the text, this yields handoffSnapshotHash, which is carried
                    // unchanged into the project-ID callback and on to PrepareProjectSnapshot.
                    string jsonString = LotBlockHandoffFileMigration.ReadSnapshotText(
                        jsonFilePath,
                        out handoffSnapshotHash);

                    JsonDataLogger.Instance.LogJsonOperation(
                        operation: "LoadExistingData",
                        jsonFilePath: jsonFilePath,
                        description: "Successfully read file",
                        details: $"File size: {jsonString.Length} bytes");

                    // Camel-case names let the file's lower-case keys bind to the GradingData
                    // members; null values in the file are skipped instead of assigned.
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    };

                    var gradingData = JsonConvert.DeserializeObject<GradingData>(jsonString, settings);
                    object contentHash = null;
                    // If gradingData or its Metadata is null, the null-conditional calls skip the
                    // lookup and contentHash stays null.
                    gradingData?.Metadata?.TryGetValue("ContentHash", out contentHash);
                    var normalizedContentHash = Convert.ToString(contentHash)?.Trim();

                    JsonDataLogger.Instance.LogJsonOperation(
                        operation: "LoadExistingData",
                        jsonFilePath: jsonFilePath,
                        description: "Deserialized GradingData",
                        details: $"Elements: {gradingData?.LotBlockElements?.GetElementCounts() ?? "null"}");

                    var loadedData = gradingData?.LotBlockElements;
                    SiteModel loadedSite = null;
                    if (loadedData != null)
                    {
                        // The site is rebuilt only from the first lot line's SiteResult, and only
                        // when that result reports Success; any other outcome leaves GradingSite
                        // null.
                        var existingSite = loadedData.LotLine.FirstOrDefault()?.Attributes.SiteResult;
                        loadedSite = existingSite?.ActionResultType == ActionResultType.Success
                            ? new SiteModel(existingSite.Value as string)
                            : null;
                    }

                    JsonDataLogger.Instance.LogJsonOperation(
                        operation: "LoadExistingData",
                        jsonFilePath: jsonFilePath,
                        description: $"GradingBlockLots load: {(loadedData != null ? "Success" : "Failed")}");

                    return new ExistingDataSnapshot
                    {
                        GradingBlockLots = loadedData,
                        GradingSite = loadedSite,
                        ContentHash = normalizedContentHash,
                        HandoffSnapshotHash = handoffSnapshotHash
                    };
                }

                // Initialize new data structure if no existing file
                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "LoadExistingData",
                    jsonFilePath: jsonFilePath,
                    description: "File does not exist - initializing empty GradingBlockLots");

                // A missing file is not an error: the page receives an empty structure and no
                // content hash.
                return new ExistingDataSnapshot { GradingBlockLots = new GradingBlockLots() };
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError(
                    operation: "LoadExistingData",
                    jsonFilePath: jsonFilePath,
                    ex: ex);
                return new ExistingDataSnapshot { GradingBlockLots = new GradingBlockLots() };
            }
        }

        /// <summary>
        /// Validates the ID, resolves a contained path, copies the snapshot off-thread, then
        /// updates the drawing's ID on the application thread. If that update fails, a copy this
        /// call prepared is removed and the error rethrown to the caller.
        /// </summary>
        private async Task PersistProjectIdFromWebView(
            Document originatingDocument,
            string handoffJsonPath,
            string handoffSnapshotHash,
            string projectId)
        {
            // A null or blank ID fails here, before the gate is taken or any file is touched.
            var normalizedProjectId = projectId?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedProjectId))
                throw new ArgumentException("A project ID is required.", nameof(projectId));

            // Resolved outside the gate, so an ID that escapes the data directory throws without
            // waiting or copying.
            var projectJsonPath = GetProjectJsonPath(normalizedProjectId);

            // ConfigureAwait(false) means later steps may run on a pool thread, which is why the
            // document update below is marshalled through ApplicationThreadExecutor.
            await _projectIdPersistenceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var copied = await Task.Run(() => LotBlockHandoffFileMigration.PrepareProjectSnapshot(
                        handoffJsonPath,
                        projectJsonPath,
                        handoffSnapshotHash))
                    .ConfigureAwait(false);

                try
                {
                    await ApplicationThreadExecutor.ExecuteAsync(() =>
                    {
                        Document ownerDocument = null;
                        // Matches by reference against the open documents, so a drawing that was
                        // closed, even if reopened, no longer matches and the call fails.
                        foreach (Document candidate in Application.DocumentManager)
                        {
                            if (ReferenceEquals(candidate, originatingDocument))
                            {
                                ownerDocument = candidate;
                                break;
                            }
                        }

                        if (ownerDocument == null)
                            throw new InvalidOperationException("The originating Civil 3D document is unavailable.");

                        PersistentFileIdService.SetPersistentFileIdStrict(ownerDocument, normalizedProjectId);
                        // Only after the ID is stored does the view model point at the project
                        // file; ExposeGradingDataAsync's captured handoffJsonPath is not affected.
                        _jsonFilePath = projectJsonPath;
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // The prepared file is removed only when PrepareProjectSnapshot returned true;
                    // otherwise whatever is at projectJsonPath is left alone.
                    if (copied)
                    {
                        await Task.Run(() => LotBlockHandoffFileMigration.TryDeletePreparedSnapshot(projectJsonPath))
                            .ConfigureAwait(false);
                    }

                    throw;
                }
            }
            finally
            {
                // Released in finally so a failed persistence never blocks later callbacks.
                _projectIdPersistenceGate.Release();
            }
        }

        /// <summary>
        /// Resolve the project data file path, keeping it inside the data directory
        /// </summary>
        private string GetProjectJsonPath(string projectId)
        {
            // Normalising to one trailing separator stops a sibling such as "DataX" from passing
            // the prefix test against "Data".
            var baseDirectory = Path.GetFullPath(_dataDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, $"{projectId}_unclassified.json"));
            // An ID like "..\x" resolves to the parent folder, fails this case-insensitive prefix
            // check and throws; "p1" resolves to Data\p1_unclassified.json and passes.
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The project ID does not resolve to a file in the data directory.", nameof(projectId));
            return fullPath;
        }

        /// <summary>
        /// Process web messages from frontend
        /// </summary>
        public override void ProcessWebMessageFromHost(string message)
        {
            // Anything that does not start with "{" after leading whitespace is dropped silently,
            // with no log and no reply.
            if (string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith("{"))
                return;

            JsonDataLogger.Instance.LogJsonOperation(
                operation: "OnWebMessageReceived",
                jsonFilePath: "WebMessage",
                description: "Received web message",
                details: $"Message characters: {message.Length}");

            var requestStartedAtUtc = DateTime.UtcNow;
            var lifecycleSw = Stopwatch.StartNew();
            // Decided by substring before parsing so that a malformed message naming the export
            // type still receives a failure acknowledgement and a rejected-export record.
            var isExportRequest = message.IndexOf(
                "UpdateGradingFeatureLines",
                StringComparison.Ordinal) >= 0;
            var exportAccepted = false;

            try
            {
                var wsData = JsonConvert.DeserializeObject<EventData>(message);
                // Other message types, or an export message without an object, end here with no
                // reply.
                if (wsData == null || wsData.Type != "UpdateGradingFeatureLines" || wsData.Object == null)
                    return;

                isExportRequest = true;
                // Rejects a new request while an export is armed or still waiting for idle,
                // answering the page with a failure.
                if (CadExportCancellationService.IsArmed || _scheduledExport != null)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[CAD Export] Ignored an export request: another export is still running.");
                    PostExportAcknowledgement(false, "Another CAD export is still running.");
                    return;
                }

                // Cleared first so a payload that fails to convert leaves BlockLots null rather
                // than holding the previous request's lots.
                BlockLots = null;

                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "WebMessage",
                    description: "Processing UpdateGradingFeatureLines event");

                // The object must already be a JToken; otherwise a JsonSerializationException is
                // raised, which the JsonException handler records as
                // payload_deserialization_failed.
                if (!(wsData.Object is JToken token) ||
                    !JsonServices<BlockLots>.TryGetBlockLots(token, out var blockLots))
                    throw new JsonSerializationException("Unable to convert the grading payload to BlockLots.");

                BlockLots = blockLots;

                var deserializationMs = lifecycleSw.ElapsedMilliseconds;
                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "WebMessage",
                    description: $"Deserialized BlockLots in {deserializationMs} ms");

                // No file persistence here - data is already exposed to WebView2 when initially loaded
                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "WebMessage",
                    description: "Executing UpdateGradingFeatureLines without modifying the file");

                // The running stopwatch, request start time, message length and parse time go to
                // the command so the export can report the whole request lifecycle.
                var exportCommand = new UpdateGradingFeatureLines(
                    BlockLots,
                    GradingSite,
                    lifecycleSw,
                    requestStartedAtUtc,
                    message.Length,
                    deserializationMs);
                // Marked accepted before scheduling so the handlers below do not also record a
                // rejection for an export that will run.
                exportAccepted = true;
                _scheduledExport = exportCommand;
                // The export is deferred to the next Idle event instead of running inside the
                // web-message callback; RunScheduledExport detaches itself.
                Application.Idle += RunScheduledExport;
            }
            catch (JsonException jsonEx)
            {
                var errorMessage = $"Error parsing JSON data: {jsonEx.Message}";
                // Only an export request that was never accepted gets a rejected-export record;
                // every export request gets a failure acknowledgement, while other messages are
                // only logged.
                if (isExportRequest && !exportAccepted)
                {
                    CompleteRejectedExport(
                        lifecycleSw,
                        requestStartedAtUtc,
                        message.Length,
                        "payload_deserialization_failed",
                        errorMessage,
                        "payload_deserialization");
                }
                if (isExportRequest) PostExportAcknowledgement(false, errorMessage);
                else JsonDataLogger.Instance.LogJsonError(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "Unable to parse web message",
                    ex: jsonEx);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                var errorMessage = $"Error processing grading feature lines: {ex.Message}";
                if (isExportRequest && !exportAccepted)
                {
                    CompleteRejectedExport(
                        lifecycleSw,
                        requestStartedAtUtc,
                        message.Length,
                        "export_request_failed",
                        errorMessage,
                        "request_processing");
                }
                if (isExportRequest) PostExportAcknowledgement(false, errorMessage);
                else JsonDataLogger.Instance.LogJsonError(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "Unable to process web message",
                    ex: ex);
            }
        }

        /// <summary>
        /// Detaches itself first so it runs once per scheduling, and takes then clears
        /// _scheduledExport so a later request is not blocked by this field once the export has
        /// started.
        /// </summary>
        private void RunScheduledExport(object sender, EventArgs e)
        {
            Application.Idle -= RunScheduledExport;
            var scheduledExport = _scheduledExport;
            _scheduledExport = null;
            if (scheduledExport == null) return;

            try
            {
                scheduledExport.Execute();

                // After Execute, IsExportScheduled tells whether the export was taken on;
                // otherwise the command's immediate error text, or a generic rejection, is sent.
                var acceptedExport = scheduledExport.IsExportScheduled;
                var exportMessage = acceptedExport
                    ? "Grading feature-line export accepted"
                    : scheduledExport.ImmediateResult?.ErrorMessage ?? "Grading feature-line export rejected";
                PostExportAcknowledgement(acceptedExport, exportMessage);

                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnWebMessageReceived",
                    jsonFilePath: "WebMessage",
                    description: "Sent export acknowledgement to frontend");
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                PostExportAcknowledgement(false, $"Error processing grading feature lines: {ex.Message}");
                JsonDataLogger.Instance.LogJsonError(
                    operation: "RunScheduledExport",
                    jsonFilePath: "Scheduled export failed",
                    ex: ex);
            }
        }

        /// <summary>
        /// Runs an export command with no lots and a pre-built failed ExportResult so rejected
        /// requests go through the same reporting path, using elapsed time as the parse duration.
        /// </summary>
        private void CompleteRejectedExport(
            Stopwatch exportStopwatch,
            DateTime requestStartedAtUtc,
            int messageCharacters,
            string errorCode,
            string errorMessage,
            string errorStage)
        {
            var exportCommand = new UpdateGradingFeatureLines(
                null,
                GradingSite,
                exportStopwatch,
                requestStartedAtUtc,
                messageCharacters,
                exportStopwatch.ElapsedMilliseconds,
                ExportResult.Failed(errorCode, errorMessage, errorStage));
            exportCommand.Execute();
        }

        /// <summary>
        /// Serialises to {"Success":…,"Message":…} with default PascalCase names; does nothing when
        /// the WebView or its core is not available.
        /// </summary>
        private void PostExportAcknowledgement(bool success, string message)
        {
            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;

                var response = new
                {
                    Success = success,
                    Message = message
                };
                _webView.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[CAD Export] Unable to post export acknowledgement to the WebView.", ex);
            }
        }

        /// <summary>
        /// Handle WebView2 initialization and script setup
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            try
            {
                // Stored before anything else so acknowledgements can be posted even if the rest
                // of loading fails.
                _webView = webView;
                base.OnLoaded(webView);

                // Without a core WebView nothing is exposed and the load task stays completed.
                if (webView.CoreWebView2 == null)
                    return;

                // Server is read for its getter's effect before ListenerUrl is published to the
                // page.
                _ = global::Core.WebSocketServerManager.Server;
                webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", global::Core.WebSocketServerManager.ListenerUrl);
                // Kept so WaitForWebViewLoadAsync can await it; the method catches its own
                // exceptions, so callers do not see the task fault.
                _gradingDataLoadTask = ExposeGradingDataAsync(webView);
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError(
                    operation: "OnLoaded",
                    jsonFilePath: "WebView2",
                    ex: ex);
            }
        }

        public Task WaitForWebViewLoadAsync()
        {
            // Guards against the field having been set to null, returning a completed task
            // instead.
            return _gradingDataLoadTask ?? Task.CompletedTask;
        }

        /// <summary>
        /// Reads the file on a pool thread, then resumes on the captured context to set properties
        /// and register host objects.
        /// </summary>
        private async Task ExposeGradingDataAsync(WebView2 webView)
        {
            try
            {
                var originatingDocument = _originatingDocument;
                // The document and path are captured before the await, so a project switch during
                // loading does not change what this load uses or what its callback persists.
                var handoffJsonPath = _jsonFilePath;
                var existingData = await Task.Run(() => LoadExistingData(handoffJsonPath));

                // Checked again after the await because the WebView may have lost its core while
                // the file was being read.
                if (webView.CoreWebView2 == null)
                    return;

                GradingBlockLots = existingData.GradingBlockLots;
                GradingSite = existingData.GradingSite;
                _contentHash = existingData.ContentHash;
                var handoffSnapshotHash = existingData.HandoffSnapshotHash;

                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnLoaded",
                    jsonFilePath: "GradingBlockLots",
                    description: "GradingBlockLots state before wrapper creation",
                    details: $"Elements: {GradingBlockLots?.GetElementCounts() ?? "null"}");

                var gradingDataWrapper = new GradingDataWrapper
                {
                    lotBlockElements = GradingBlockLots,
                    dwgFileName = !string.IsNullOrEmpty(_projectName)
                        ? _projectName
                        : Path.GetFileNameWithoutExtension(originatingDocument.Name),
                    drawingFileName = originatingDocument.Name,
                    drawingSessionId = DrawingSessionIdentityService.Get(originatingDocument),
                    persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(originatingDocument),
                    contentHash = _contentHash,
                    createdDate = DateTime.Now,
                    updatedDate = DateTime.Now,
                    type = "LotBlock",
                    version = "1.0"
                };

                // Expose data directly to WebView2 without saving to file
                var wrapperJsonSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                // The wrapper is serialised only if it fits within the given limit; otherwise the
                // page receives an error host object instead of grading data.
                if (!LotBlockHandoffPolicy.TrySerializeWithinLimit(
                        gradingDataWrapper,
                        wrapperJsonSettings,
                        314572800L,
                        out var finalJsonData,
                        out var payloadCharacters))
                {
                    var oversizedError = LotBlockHandoffPolicy.FormatOversizedMessage();
                    JsonDataLogger.Instance.LogJsonOperation(
                        operation: "OnLoaded",
                        jsonFilePath: "WebView2",
                        description: "Rejected oversized lot-block handoff",
                        details: oversizedError);
                    // The page sees "gradingDataError" and no "gradingData"; the same text is
                    // written to the command line.
                    webView.CoreWebView2.AddHostObjectToScript(
                        "gradingDataError",
                        new LotBlockHandoffErrorHost(oversizedError));
                    DocumentManager.DocumentEditor?.WriteMessage(
                        $"\n{oversizedError}\n");
                    return;
                }

                // The host object carries the JSON plus a callback bound to this load's document,
                // handoff path and snapshot hash for later project-ID persistence.
                webView.CoreWebView2.AddHostObjectToScript(
                    "gradingData",
                    new LotLinesTypeHost(finalJsonData, projectId =>
                        PersistProjectIdFromWebView(
                            originatingDocument,
                            handoffJsonPath,
                            handoffSnapshotHash,
                            projectId)));

                JsonDataLogger.Instance.LogJsonOperation(
                    operation: "OnLoaded",
                    jsonFilePath: "WebView2",
                    description: "Final grading data exposed to WebView2",
                    details: $"Payload size: {payloadCharacters} bytes");
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError(
                    operation: "OnLoaded",
                    jsonFilePath: "WebView2",
                    ex: ex);
            }
        }

        #endregion

        /// <summary>
        /// Carries the background load's results back to the captured context so properties are
        /// assigned only after the await.
        /// </summary>
        private sealed class ExistingDataSnapshot
        {
            public GradingBlockLots GradingBlockLots { get; set; }
            public SiteModel GradingSite { get; set; }
            public string ContentHash { get; set; }
            public string HandoffSnapshotHash { get; set; }
        }
    }

    /// <summary>
    /// Has no state or behaviour beyond ViewModelBase; it exposes only a parameterless constructor.
    /// </summary>
    public class PresetAssociationViewModel : ViewModelBase
    {
        public PresetAssociationViewModel() { }
    }
}
