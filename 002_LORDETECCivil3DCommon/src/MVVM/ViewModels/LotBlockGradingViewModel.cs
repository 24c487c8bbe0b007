/*
 * Binds a lot-block grading WebView to the Civil 3D document that was active at construction, and
 * keeps a JSON snapshot for that document under the local application-data folder. When the
 * WebView loads, the snapshot is read on a background thread, wrapped with drawing metadata,
 * checked against a size limit and exposed to script as a host object. That object's callback
 * persists a project ID: it copies the snapshot to a project-named file, stamps the ID on the
 * document and repoints _jsonFilePath. Web messages of type UpdateGradingFeatureLines become
 * BlockLots and an export command, which is queued to run on the next Application.Idle. Every
 * request that looks like an export gets a success or failure acknowledgement posted back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json.Serialization;
using Core;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// WaitForWebViewLoadAsync satisfies IAsyncWebViewLoad by returning the data-exposure task that
    /// OnLoaded starts.
    /// </summary>
    public class LotBlockGradingViewModel : ViewModelBase, IAsyncWebViewLoad
    {
        /// <summary>
        /// The constructor turns null into empty, and an empty value makes the wrapper's
        /// dwgFileName fall back to the document name without its extension.
        /// </summary>
        private string _projectName = string.Empty;
        // Make JSON data properties public
        private GradingBlockLots _gradingBlockLots;
        /// <summary>
        /// Set by ExposeGradingDataAsync after a ConfigureAwait(false) await, so the change
        /// notification can be raised off the original synchronization context.
        /// </summary>
        public GradingBlockLots GradingBlockLots
        {
            get { return _gradingBlockLots; }
            set
            {
                _gradingBlockLots = value;
                OnPropertyChanged(nameof(GradingBlockLots));
            }
        }

        private SiteModel _gradingSite;
        /// <summary>
        /// Null unless the first lot line of the loaded snapshot holds a Valid site result; it is
        /// passed as-is to every export command, including rejected ones.
        /// </summary>
        public SiteModel GradingSite
        {
            get { return _gradingSite; }
            set
            {
                _gradingSite = value;
                OnPropertyChanged(nameof(GradingSite));
            }
        }

        private BlockLots _blockLots;
        /// <summary>
        /// Cleared at the start of each accepted export request and set only after the payload
        /// converts, so a failed conversion leaves it null.
        /// </summary>
        public BlockLots BlockLots
        {
            get { return _blockLots; }
            set
            {
                _blockLots = value;
                OnPropertyChanged(nameof(BlockLots));
            }
        }

        private string _dataDirectory;
        /// <summary>
        /// Starts as the persistent-file-ID path and is switched to the project-ID path once
        /// PersistProjectIdFromWebView succeeds.
        /// </summary>
        private string _jsonFilePath;
        /// <summary>
        /// The ContentHash read from the snapshot metadata, forwarded unchanged in the wrapper's
        /// contentHash.
        /// </summary>
        private string _contentHash;
        private readonly Document _originatingDocument;
        /// <summary>
        /// An initial and maximum count of 1 lets only one project-ID persistence run at a time.
        /// </summary>
        private readonly SemaphoreSlim _projectIdPersistenceGate = new(1, 1);
        private WebView2 _webView;
        /// <summary>
        /// Holds at most one export that is waiting for Idle; while it is non-null, new export
        /// requests are refused.
        /// </summary>
        private UpdateGradingFeatureLines _scheduledExport;
        /// <summary>
        /// Stays a completed task until OnLoaded replaces it, so waiting before load returns at
        /// once.
        /// </summary>
        private Task _gradingDataLoadTask = Task.CompletedTask;

        public LotBlockGradingViewModel(string projectName = "")
        {
            _projectName = projectName ?? string.Empty;
            // Bind this command to a document captured at command submission. A later
            // active-document change must not redirect an in-flight handoff, rename, save,
            // or WebView2 response.
            _originatingDocument = DocumentManager.ActiveDocument
                ?? throw new InvalidOperationException("An active Civil 3D document is required.");
            // Has to run after _originatingDocument is assigned, because the file path is derived
            // from that document's persistent ID.
            InitializeDataPaths();
        }

        private void InitializeDataPaths()
        {
            _dataDirectory = GetDataDirectory();
            // _dataDirectory must already be set: GetJsonFilePath combines it, and Path.Combine
            // throws on a null segment.
            _jsonFilePath = GetJsonFilePath(_originatingDocument);
        }

        private string GetDataDirectory()
        {
            // The result is LocalApplicationData\LORDETEC\Civil3D\Data; CreateDirectory does
            // nothing when the folder already exists.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var toolDataDir = Path.Combine(localAppData, "LORDETEC", "Civil3D", "Data");
            Directory.CreateDirectory(toolDataDir);
            return toolDataDir;
        }

        private string GetJsonFilePath(Document document)
        {
            // May give the document a new ID; an ID of "abc" gives Data\abc_unclassified.json.
            string persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);
            return Path.Combine(_dataDirectory, $"{persistentFileId}_unclassified.json");
        }

        /// <summary>
        /// Returns everything the background load produced in one object, so the view model's
        /// fields are assigned together once the await finishes.
        /// </summary>
        private sealed class ExistingDataSnapshot
        {
            public GradingBlockLots GradingBlockLots { get; set; }
            public SiteModel GradingSite { get; set; }
            public string ContentHash { get; set; }
            public string HandoffSnapshotHash { get; set; }
        }

        /// <summary>
        /// Never throws: a missing file and any read, parse or site failure all return empty
        /// GradingBlockLots, and in those cases the hashes are null.
        /// </summary>
        private ExistingDataSnapshot LoadExistingData(string jsonFilePath)
        {
            try
            {
                JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath,
                    $"Attempting to load data from {jsonFilePath}");

                if (File.Exists(jsonFilePath))
                {
                    // The out hash identifies the exact snapshot that was read; it is later passed
                    // to PrepareProjectSnapshot when the file is copied under a project ID.
                    var jsonContent = LotBlockHandoffFileMigration.ReadSnapshotText(
                        jsonFilePath,
                        out var handoffSnapshotHash);

                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath,
                        "Successfully read file", $"File size: {jsonContent.Length} bytes");

                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    };

                    var gradingData = JsonConvert.DeserializeObject<GradingData>(jsonContent, settings);
                    // If GradingData or its Metadata is null the lookup is skipped;
                    // Convert.ToString then turns the null object into an empty string, so the
                    // hash is empty rather than null.
                    object storedHash = null;
                    gradingData?.Metadata?.TryGetValue("ContentHash", out storedHash);
                    var persistedContentHash = Convert.ToString(storedHash)?.Trim();

                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath,
                        "Deserialized GradingData", $"Elements: {gradingData?.LotBlockElements?.GetElementCounts() ?? "null"}");

                    var gradingBlockLots = gradingData?.LotBlockElements;

                    SiteModel site = null;
                    if (gradingBlockLots != null)
                    {
                        // Only the first lot line decides the site. An empty LotLine makes
                        // FirstOrDefault null, the comparison false and the site null, and a Value
                        // that is not a string reaches SiteModel as null.
                        site = gradingBlockLots.LotLine.FirstOrDefault()?.Attributes.SiteResult.ActionResultType == (int)ActionResultType.Valid
                            ? new SiteModel(gradingBlockLots.LotLine.FirstOrDefault()?.Attributes.SiteResult.Value as string)
                            : null;
                    }
                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath,
                        $"GradingBlockLots load: {(gradingBlockLots != null ? "Success" : "Failed")}");

                    return new ExistingDataSnapshot
                    {
                        GradingBlockLots = gradingBlockLots,
                        GradingSite = site,
                        ContentHash = persistedContentHash,
                        HandoffSnapshotHash = handoffSnapshotHash
                    };
                }
                else
                {
                    JsonDataLogger.Instance.LogJsonOperation("LoadExistingData", jsonFilePath,
                        "File does not exist - initializing empty GradingBlockLots");
                    // A missing file counts as a first run: empty lots, no site and no hashes.
                    return new ExistingDataSnapshot
                    {
                        GradingBlockLots = new GradingBlockLots()
                    };
                }
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("LoadExistingData", jsonFilePath, ex);
                // Any failure discards the partly read results, hashes included.
                return new ExistingDataSnapshot
                {
                    GradingBlockLots = new GradingBlockLots()
                };
            }
        }

        /// <summary>
        /// Called from script through the LotLinesTypeHost callback. It validates the ID, copies
        /// the handoff snapshot to the project file, then stamps the ID on the originating document
        /// on the application thread. If stamping fails, a copy made by this call is deleted and
        /// the error is rethrown.
        /// </summary>
        private async Task PersistProjectIdFromWebView(
            Document originatingDocument,
            string handoffJsonPath,
            string handoffSnapshotHash,
            string projectId)
        {
            var normalizedProjectId = projectId?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedProjectId))
            {
                throw new ArgumentException("A project ID is required.", nameof(projectId));
            }

            // Containment check: an ID such as "../x" or "a/b" resolves outside the Data folder
            // itself and is rejected. Trailing separators are trimmed because GetDirectoryName
            // returns a path without them.
            var projectJsonPath = Path.Combine(
                _dataDirectory,
                $"{normalizedProjectId}_unclassified.json");
            var dataDirectoryFullPath = Path.GetFullPath(_dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var projectJsonDirectory = Path.GetDirectoryName(Path.GetFullPath(projectJsonPath));
            if (!string.Equals(projectJsonDirectory, dataDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The project ID is not a valid file name.", nameof(projectId));
            }

            // Serialize all shared migration, file-system, document-property, and host-binding
            // work for this window so overlapping user submissions cannot interleave their
            // state changes.
            await _projectIdPersistenceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Because of the ConfigureAwait(false) above, this runs off the caller's context,
                // so document work is marshalled through ApplicationThreadExecutor below.
                var copied = await Task.Run(() => LotBlockHandoffFileMigration.PrepareProjectSnapshot(
                    handoffJsonPath,
                    projectJsonPath,
                    handoffSnapshotHash)).ConfigureAwait(false);

                try
                {
                    await ApplicationThreadExecutor.ExecuteAsync(() =>
                    {
                        Document targetDocument = null;
                        // Matched by reference rather than by name, so a closed originating
                        // document is not replaced by another drawing with the same name.
                        foreach (Document openDocument in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                        {
                            if (ReferenceEquals(openDocument, originatingDocument))
                            {
                                targetDocument = openDocument;
                                break;
                            }
                        }

                        if (targetDocument == null)
                        {
                            throw new InvalidOperationException(
                                "The originating Civil 3D document is unavailable.");
                        }

                        PersistentFileIdService.SetPersistentFileIdStrict(
                            targetDocument,
                            normalizedProjectId);
                        // Assigned only after the ID is stored on the document, so a failed call
                        // leaves the old path in place.
                        _jsonFilePath = projectJsonPath;
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // Only a file that this call wrote is removed; a project file that was already
                    // there is kept.
                    if (copied)
                    {
                        await Task.Run(() => LotBlockHandoffFileMigration
                            .TryDeletePreparedSnapshot(projectJsonPath)).ConfigureAwait(false);
                    }

                    throw;
                }
            }
            finally
            {
                // Released in finally so that a failed submission does not block later ones.
                _projectIdPersistenceGate.Release();
            }
        }

        /// <summary>
        /// Ignores anything that is not a JSON object and any type other than
        /// UpdateGradingFeatureLines. An accepted export is only queued here and acknowledged after
        /// it runs on Idle, while refused or failed requests are acknowledged at once.
        /// </summary>
        public override void ProcessWebMessageFromHost(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || !message.TrimStart().StartsWith("{"))
            {
                return;
            }

            JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage",
                "Received web message", $"Message characters: {message.Length}");

            var requestStartedAtUtc = DateTime.UtcNow;
            var exportStopwatch = Stopwatch.StartNew();
            // A raw substring check, so a message that does not deserialize still gets a failure
            // acknowledgement and a rejection record; for example, truncated JSON naming this type
            // ends in payload_deserialization_failed.
            var looksLikeExportRequest = message.IndexOf("UpdateGradingFeatureLines", StringComparison.Ordinal) >= 0;
            var exportScheduled = false;
            try
            {
                var data = JsonConvert.DeserializeObject<EventData>(message);

                if (data != null && data.Type == "UpdateGradingFeatureLines" && data.Object != null)
                {
                    looksLikeExportRequest = true;
                    // Only one export is allowed at a time: one is either still running under the
                    // cancellation service or still waiting for Idle.
                    if (CadExportCancellationService.IsArmed || _scheduledExport != null)
                    {
                        WebView2InitLogger.Instance.LogMessage(
                            "[CAD Export] Ignored an export request: another export is still running.");
                        PostExportAcknowledgement(false, "Another CAD export is still running.");
                        return;
                    }

                    // Reset BlockLots
                    BlockLots = null;

                    JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage",
                        "Processing UpdateGradingFeatureLines event");

                    // A conversion failure throws JsonSerializationException, so it reaches the
                    // JsonException branch and is recorded as a deserialization failure.
                    if (data.Object is not JToken payload
                        || !JsonServices<BlockLots>.TryGetBlockLots(payload, out var updatedBlockLots))
                    {
                        throw new JsonSerializationException(
                            "Unable to convert the grading payload to BlockLots.");
                    }

                    BlockLots = updatedBlockLots;
                    // Measured from the start of the request, so it also includes parsing the
                    // outer message.
                    var payloadDeserializationMs = exportStopwatch.ElapsedMilliseconds;
                    JsonDataLogger.Instance.LogJsonOperation(
                        "OnWebMessageReceived",
                        "WebMessage",
                        $"Deserialized BlockLots in {payloadDeserializationMs} ms");

                    JsonDataLogger.Instance.LogJsonOperation("OnWebMessageReceived", "WebMessage",
                        "Executing UpdateGradingFeatureLines without modifying the file");

                    var command = new UpdateGradingFeatureLines(
                        BlockLots,
                        GradingSite,
                        exportStopwatch,
                        requestStartedAtUtc,
                        message.Length,
                        payloadDeserializationMs);
                    // Once this is true, the catch blocks no longer create a rejection record;
                    // they only post a failure acknowledgement.
                    exportScheduled = true;
                    _scheduledExport = command;
                    // The handler unsubscribes itself on its first run, so each request runs the
                    // command once, on the application thread.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += RunScheduledExport;
                }
            }
            catch (JsonException ex)
            {
                var error = $"Error parsing JSON data: {ex.Message}";
                if (looksLikeExportRequest && !exportScheduled)
                {
                    CompleteRejectedExport(
                        exportStopwatch,
                        requestStartedAtUtc,
                        message.Length,
                        "payload_deserialization_failed",
                        error,
                        "payload_deserialization");
                }
                if (looksLikeExportRequest)
                {
                    PostExportAcknowledgement(false, error);
                }
                else
                {
                    JsonDataLogger.Instance.LogJsonError("OnWebMessageReceived", "Unable to parse web message", ex);
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                var error = $"Error processing grading feature lines: {ex.Message}";
                if (looksLikeExportRequest && !exportScheduled)
                {
                    CompleteRejectedExport(
                        exportStopwatch,
                        requestStartedAtUtc,
                        message.Length,
                        "export_request_failed",
                        error,
                        "request_processing");
                }
                if (looksLikeExportRequest)
                {
                    PostExportAcknowledgement(false, error);
                }
                else
                {
                    JsonDataLogger.Instance.LogJsonError("OnWebMessageReceived", "Unable to process web message", ex);
                }
            }
        }

        /// <summary>
        /// Takes and clears the pending command before running it, so new export requests are
        /// accepted again. The acknowledgement is true only when the command reports
        /// IsExportScheduled; otherwise it carries the command's immediate error message or a
        /// default text.
        /// </summary>
        private void RunScheduledExport(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= RunScheduledExport;
            var command = _scheduledExport;
            _scheduledExport = null;

            if (command is null)
            {
                return;
            }

            try
            {
                command.Execute();
                var acknowledgement = command.IsExportScheduled;
                var resultMessage = command.IsExportScheduled
                    ? "Grading feature-line export accepted"
                    : command.ImmediateResult?.ErrorMessage ?? "Grading feature-line export rejected";
                PostExportAcknowledgement(acknowledgement, resultMessage);
                JsonDataLogger.Instance.LogJsonOperation(
                    "OnWebMessageReceived",
                    "WebMessage",
                    "Sent export acknowledgement to frontend");
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                PostExportAcknowledgement(false, $"Error processing grading feature lines: {ex.Message}");
                JsonDataLogger.Instance.LogJsonError("RunScheduledExport", "Scheduled export failed", ex);
            }
        }

        /// <summary>
        /// Runs the export command synchronously with no lot data and a preset failed result,
        /// passing the request's stopwatch, start time and message size.
        /// </summary>
        private void CompleteRejectedExport(
            Stopwatch exportStopwatch,
            DateTime requestStartedAtUtc,
            int messageCharacters,
            string errorCode,
            string errorMessage,
            string errorStage)
        {
            var command = new UpdateGradingFeatureLines(
                null,
                GradingSite,
                exportStopwatch,
                requestStartedAtUtc,
                messageCharacters,
                exportStopwatch.ElapsedMilliseconds,
                ExportResult.Failed(
                    errorCode,
                    errorMessage,
                    errorStage));
            command.Execute();
        }

        /// <summary>
        /// Posts {"success":…, "message":…} to the page. It does nothing before the WebView or its
        /// core exists, and a failure to post is logged rather than thrown.
        /// </summary>
        private void PostExportAcknowledgement(bool success, string message)
        {
            try
            {
                _webView?.CoreWebView2?.PostWebMessageAsJson(JsonConvert.SerializeObject(new
                {
                    success,
                    message
                }));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[CAD Export] Unable to post export acknowledgement to the WebView.",
                    ex);
            }
        }

        /// <summary>
        /// Keeps the WebView so that acknowledgements can be posted later. If the core is not
        /// initialized, it returns and the load task stays completed.
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            try
            {
                _webView = webView;
                base.OnLoaded(webView);

                if (webView.CoreWebView2 == null)
                {
                    return;
                }

                // Reads Server and throws the value away, so whatever that getter does happens
                // before ListenerUrl is exposed.
                _ = WebSocketServerManager.Server;
                webView.CoreWebView2.AddHostObjectToScript(
                    "webSocketUrl",
                    WebSocketServerManager.ListenerUrl);
                // Not awaited here; callers wait on it through WaitForWebViewLoadAsync.
                _gradingDataLoadTask = ExposeGradingDataAsync(webView);
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("OnLoaded", "WebView2", ex);
            }
        }

        public Task WaitForWebViewLoadAsync()
        {
            return _gradingDataLoadTask ?? Task.CompletedTask;
        }

        /// <summary>
        /// Catches and logs every exception, so the returned task always completes without a fault.
        /// </summary>
        private async Task ExposeGradingDataAsync(WebView2 webView)
        {
            try
            {
                // Captured before the await, so a project-ID change made during the load cannot
                // change which file and document this exposure uses.
                var originatingDocument = _originatingDocument;
                var handoffJsonPath = _jsonFilePath;
                var existing = await Task.Run(() => LoadExistingData(handoffJsonPath)).ConfigureAwait(false);

                // The core can be gone after the background load; in that case nothing is exposed.
                if (webView.CoreWebView2 == null)
                {
                    return;
                }

                GradingBlockLots = existing.GradingBlockLots;
                GradingSite = existing.GradingSite;
                _contentHash = existing.ContentHash;
                var handoffSnapshotHash = existing.HandoffSnapshotHash;

                JsonDataLogger.Instance.LogJsonOperation(
                    "OnLoaded",
                    "GradingBlockLots",
                    "GradingBlockLots state before wrapper creation",
                    $"Elements: {GradingBlockLots?.GetElementCounts() ?? "null"}");

                // With no project name and a document named Site.dwg, dwgFileName is "Site".
                var dataWrapper = new GradingDataWrapper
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

                var serializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                // The limit is 314572800 bytes (300 × 1024 × 1024). An oversized payload exposes
                // gradingDataError and writes a message to the editor instead of exposing
                // gradingData.
                if (!LotBlockHandoffPolicy.TrySerializeWithinLimit(
                        dataWrapper,
                        serializerSettings,
                        314572800L,
                        out var gradingDataJson,
                        out var payloadSizeBytes))
                {
                    var rejectionReason = LotBlockHandoffPolicy.FormatOversizedMessage();
                    JsonDataLogger.Instance.LogJsonOperation(
                        "OnLoaded",
                        "WebView2",
                        "Rejected oversized lot-block handoff",
                        rejectionReason);
                    webView.CoreWebView2.AddHostObjectToScript(
                        "gradingDataError",
                        new LotBlockHandoffErrorHost(rejectionReason));
                    DocumentManager.DocumentEditor?.WriteMessage($"\n{rejectionReason}\n");
                    return;
                }
                // The callback uses the document, path and snapshot hash captured at the start of
                // this load, not the current values of the fields.
                webView.CoreWebView2.AddHostObjectToScript(
                    "gradingData",
                    new LotLinesTypeHost(
                        gradingDataJson,
                        projectId => PersistProjectIdFromWebView(
                            originatingDocument,
                            handoffJsonPath,
                            handoffSnapshotHash,
                            projectId)));

                JsonDataLogger.Instance.LogJsonOperation(
                    "OnLoaded",
                    "WebView2",
                    "Final grading data exposed to WebView2",
                    $"Payload size: {payloadSizeBytes} bytes");
            }
            catch (Exception ex)
            {
                JsonDataLogger.Instance.LogJsonError("OnLoaded", "WebView2", ex);
            }
        }
    }
}
