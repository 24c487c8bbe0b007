/*
 * Drives the wizard WebView2 page in both directions. OnLoaded publishes script host objects:
 * project layers, the websocket URL, site-vis data, any pending layer selections, saved grading
 * metadata, the line-work type and the check process types. It also turns pre-file-check live
 * tracking on or off from that type. OnSave takes the page's JSON back and deserializes it to a
 * LayerConfiguration, then fills keys the page left out from the previous pending payload held by
 * WizardStateService. It then applies the project id, project name and issue thresholds and stores
 * the result as the new pending payload, which the next OnLoaded injects as wizardLayerSelections.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Core;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// View model for the wizard window. Inherits from <see cref="ViewModelBase"/>.
    /// Handles initialization and save of the wizard (layer picker; optional project fields — see <see cref="OnSave"/>).
    /// </summary>
    public class WizardViewModel : ViewModelBase
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Layer keys listed here are not refilled from the previous snapshot when saving from a
        /// 2D-checks page. An empty list sent for one of these layers therefore stays empty instead
        /// of reviving the old selection.
        /// </summary>
        private static readonly HashSet<string> SparseMergeSkipExtensionKeysFor2DWizard =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                LayerManager.POND_TOP_OF_BANK_JSON_NAME,
                LayerManager.PROPERTY_LINE_JSON_NAME,
                LayerManager.LIMIT_OF_GRADE_JSON_NAME,
                LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
                LayerManager.BASIN_JSON_NAME
            };

    #region Functions

        /// <summary>
        /// Mutates incoming in place. For each previous key holding at least one non-empty name,
        /// the incoming entry is replaced when it is missing, null or holds only null/empty
        /// strings. Example: previous {"A":["x",""]} and incoming {"A":[""]} leaves incoming A as
        /// ["x"]. Incoming keys absent from previous, and incoming lists with any real name, are
        /// kept as sent.
        /// </summary>
        private static void MergeSparseLayersFromPrevious(
            Dictionary<string, List<string>> incoming,
            Dictionary<string, List<string>> previous,
            ISet<string> skipKeysFromPrevious = null)
        {
            if (incoming == null || previous == null)
            {
                return;
            }

            foreach (var kv in previous)
            {
                if (string.IsNullOrEmpty(kv.Key))
                {
                    continue;
                }

                if (skipKeysFromPrevious != null && skipKeysFromPrevious.Contains(kv.Key))
                {
                    continue;
                }

                // A null previous list counts as empty, and blanks are filtered out, so anything
                // copied into incoming holds only non-empty names.
                var prevNonEmpty = kv.Value?.FindAll(s => !string.IsNullOrEmpty(s)) ?? new List<string>();
                if (prevNonEmpty.Count == 0)
                {
                    continue;
                }

                if (!incoming.TryGetValue(kv.Key, out var nextList) || nextList == null)
                {
                    // A new list is built so that later edits to incoming do not change the
                    // previous snapshot's list.
                    incoming[kv.Key] = new List<string>(prevNonEmpty);
                    continue;
                }

                // An incoming list made only of blanks is treated the same as an omitted key.
                if (nextList.FindAll(s => !string.IsNullOrEmpty(s)).Count == 0)
                {
                    incoming[kv.Key] = new List<string>(prevNonEmpty);
                }
            }
        }

        /// <summary>
        /// Loads wizard 2D/3D payload JSON injected via <c>wizardLayerSelections</c>.
        /// </summary>
        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            try
            {
                var doc = DocumentManager.ActiveDocument;
                var snapshot = ProjectLayersSnapshotService.Build(doc);
                // The layer snapshot is handed over as a JSON string, not as an object, so the
                // page must parse it itself.
                var projectLayersJson = JsonConvert.SerializeObject(snapshot);
                webView.CoreWebView2.AddHostObjectToScript("layers", projectLayersJson);
                webView.CoreWebView2.AddHostObjectToScript(
                    "webSocketUrl",
                    WebSocketServerManager.ListenerUrl);
                /* Site-visibility data host. Failure is non-fatal — the wizard
                   page is still useful for the other task types, so we
                   log-and-continue rather than aborting OnLoaded. */
                try
                {
                    var siteVisHost = SiteVisDataInjector.CreateHost(doc?.Name);
                    webView.CoreWebView2.AddHostObjectToScript(
                        LORDETEC.Civil3D.Common.Services.SiteVisDataInjector.HostName,
                        siteVisHost);
                    _logger.LogMessage(
                        $"WizardViewModel: registered site-vis data host for drawing '{doc?.Name}'.",
                        LogLevel.Info);
                }
                catch (Exception siteVisHostEx)
                {
                    // The failure is logged at Info level and the remaining host objects are still
                    // registered.
                    _logger.LogMessage(
                        $"WizardViewModel: failed to register site-vis data host: {siteVisHostEx.Message}",
                        LogLevel.Info);
                }
                try
                {
                    // The selections host is registered only when a pending payload exists, so the
                    // page has to cope with wizardLayerSelections being absent. The name matches
                    // WizardLayerSelectionsHost.HostName.
                    var sel = WizardStateService.GetPendingWizard2DPayload(doc);
                    if (sel != null)
                    {
                        var selectionsJson = JsonConvert.SerializeObject(sel);
                        webView.CoreWebView2.AddHostObjectToScript(
                            "wizardLayerSelections",
                            new WizardLayerSelectionsHost(selectionsJson));
                    }
                }
                catch (System.Exception injectEx)
                {
                    _logger.LogMessage(
                        $"WizardViewModel: failed to register layer-selections host: {injectEx.Message}",
                        LogLevel.Info);
                }

                // Live sync is started before the steps below. If a later step throws, the outer
                // catch logs the error, but sync stays started.
                ProjectLayersLiveSyncService.Instance.Start(doc);

                // Load metadata from JSON file if available
                try
                {
                    // Metadata values stored in the file take priority. Each key missing from the
                    // file falls back to the current DocumentManager value. MinIssueLengthToFlag
                    // is not read from the file, so it always comes from DocumentManager.
                    var gradingData = new GradingFeatureLineFilesOperations(doc).ReadFromJson();
                    if (gradingData != null)
                    {
                        var metadataDict = new Dictionary<string, object>();

                        if (gradingData.Metadata != null)
                        {
                            if (gradingData.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxIssue))
                            {
                                metadataDict["MaxIssueLengthToFlag"] = maxIssue;
                            }
                            if (gradingData.Metadata.TryGetValue("MaxOverlapTolerance", out var maxOverlap))
                            {
                                metadataDict["MaxOverlapTolerance"] = maxOverlap;
                            }
                            if (gradingData.Metadata.TryGetValue("ProjectName", out var projectName))
                            {
                                metadataDict["ProjectName"] = projectName;
                            }
                        }

                        if (!metadataDict.ContainsKey("MaxIssueLengthToFlag"))
                        {
                            metadataDict["MaxIssueLengthToFlag"] = DocumentManager.MaxIssueLengthToFlag;
                        }
                        if (!metadataDict.ContainsKey("MinIssueLengthToFlag"))
                        {
                            metadataDict["MinIssueLengthToFlag"] = DocumentManager.MinIssueLengthToFlag;
                        }
                        if (!metadataDict.ContainsKey("MaxOverlapTolerance"))
                        {
                            metadataDict["MaxOverlapTolerance"] = DocumentManager.MaxOverlapTolerance;
                        }

                        // The ProjectName falls back to the DWG file name only when the metadata
                        // has no ProjectName.
                        if (!metadataDict.ContainsKey("ProjectName") && !string.IsNullOrEmpty(gradingData.DwgFileName))
                        {
                            metadataDict["ProjectName"] = gradingData.DwgFileName;
                        }

                        if (metadataDict.Count > 0)
                        {
                            var metadataJson = JsonConvert.SerializeObject(metadataDict);
                            webView.CoreWebView2.AddHostObjectToScript("wizardMetadata", metadataJson);
                        }
                    }
                }
                catch (System.Exception jsonEx)
                {
                    _logger.LogMessage($"WizardViewModel: failed to load wizard metadata from JSON: {jsonEx.Message}", LogLevel.Info);
                }

                // An unrecognised path throws here, and the outer catch logs it. In that case,
                // lineWorkType and processTypes are not registered, and the live tracker keeps its
                // previous state.
                var lineWorkType = WizardLineWorkTypeResolver.ResolveLineWorkType(WebviewPath);

                webView.CoreWebView2.AddHostObjectToScript("lineWorkType", lineWorkType);
                if (string.Equals(lineWorkType, WizardLineWorkTypeResolver.PreFileCheck, StringComparison.Ordinal))
                {
                    PreFileCheckLiveTracker.Activate(doc);
                }
                else
                {
                    PreFileCheckLiveTracker.Deactivate();
                }
                // Sent as a JSON array of the enum integer values, in the order
                // GetCheckProcessTypesInOrder returns them.
                var processTypesJson = JsonConvert.SerializeObject(
                    ProcessTypeHelper.GetCheckProcessTypesInOrder()
                        .Select(pt => (int)pt)
                        .ToArray());
                webView.CoreWebView2.AddHostObjectToScript("processTypes", processTypesJson);
            }
            catch (Exception ex)
            {
                _logger.LogError("WizardViewModel.OnLoaded", "Failed to initialize wizard host objects", ex);
            }
        }
    #endregion

    #region Overrides
        /// <inheritdoc />
        /// <remarks>
        /// The wizard serialises the full <see cref="LayerConfiguration"/>. Project fields are persisted here.
        /// If JSON omits layer keys or leaves them empty, layers from the previous pending snapshot are merged in
        /// instead of being replaced with empty lists.
        /// </remarks>
        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webview = null)
        {
            if (obj == null)
            {
                return;
            }

            try
            {
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ObjectConverter());

                // A string payload is used as is, and any other object is serialized first, so the
                // text checks below always work on JSON text.
                var jsonText = obj is string s ? s : JsonConvert.SerializeObject(obj);

                // Text that mentions globalSettings (case-insensitive) but has neither a quoted
                // "Curves" nor a quoted "Layers" key is treated as a different kind of save and is
                // dropped without changes.
                var isSpatialSaveEnvelope = jsonText.IndexOf("globalSettings", StringComparison.OrdinalIgnoreCase) >= 0
                                            && jsonText.IndexOf("\"Curves\"", StringComparison.Ordinal) < 0
                                            && jsonText.IndexOf("\"Layers\"", StringComparison.Ordinal) < 0;
                if (isSpatialSaveEnvelope)
                {
                    return;
                }

                var trim = jsonText.TrimStart();
                // Payloads that do not start with '{' or '[' after leading whitespace, including
                // empty text, are logged with their length and first character and then dropped.
                if (trim.Length == 0 || (trim[0] != '{' && trim[0] != '['))
                {
                    _logger.LogOperation(
                        "WizardViewModel.OnSave",
                        "Ignoring non-JSON wizard save payload",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "PayloadLength", jsonText.Length },
                            { "PayloadFirstCharacter", trim.Length == 0 ? string.Empty : trim[0].ToString() }
                        });
                    return;
                }

                // JSON text such as "null" deserializes to null, and that case returns without
                // saving.
                var next = JsonConvert.DeserializeObject<LayerConfiguration>(jsonText, settings);
                if (next == null)
                {
                    return;
                }

                var doc = DocumentManager.ActiveDocument;
                // When the page sends BoundaryLayerNames, the sparse layer merge is skipped
                // entirely, so the layers are stored exactly as sent.
                var layerPickerPayloadHasExplicitBoundary =
                    jsonText.IndexOf("\"BoundaryLayerNames\"", StringComparison.Ordinal) >= 0;

                // This uses the same "2d-checks" substring that WizardLineWorkTypeResolver uses to
                // choose "2D".
                var is2DWizardSparseMerge =
                    WebviewPath != null && WebviewPath.IndexOf("2d-checks", StringComparison.OrdinalIgnoreCase) >= 0;

                // The previous payload is read before SetPendingWizard2DPayload overwrites it at
                // the end of this method.
                var prevCfg = WizardStateService.GetPendingWizard2DPayload(doc);

                if (!layerPickerPayloadHasExplicitBoundary && next.Layers != null)
                {
                    if (prevCfg?.Layers != null)
                    {
                        var skipForSparseMerge = is2DWizardSparseMerge ? SparseMergeSkipExtensionKeysFor2DWizard : null;
                        MergeSparseLayersFromPrevious(
                            next.Layers,
                            prevCfg.Layers,
                            skipForSparseMerge);
                    }
                }

                // Both key casings are checked. The previous handles are restored only when the
                // new list is null or empty and the previous list is non-empty, and the previous
                // list object itself is reused.
                if (jsonText.IndexOf("\"PropertyLineSurfaceHandleId\"", StringComparison.Ordinal) < 0 &&
                    jsonText.IndexOf("\"propertyLineSurfaceHandleId\"", StringComparison.Ordinal) < 0)
                {
                    // Omitted from JSON — keep the property-line terrain from the previous pending snapshot.
                    if (next.PropertyLineSurfaceHandleId == null || next.PropertyLineSurfaceHandleId.Count == 0)
                    {
                        if (prevCfg?.PropertyLineSurfaceHandleId != null && prevCfg.PropertyLineSurfaceHandleId.Count > 0)
                        {
                            next.PropertyLineSurfaceHandleId = prevCfg.PropertyLineSurfaceHandleId;
                        }
                    }
                }

                if (prevCfg != null)
                {
                    // Only the PascalCase key is checked. If the key is present with an empty
                    // value, the selection is cleared instead of restored.
                    if (jsonText.IndexOf("\"SelectedSurfaceHandleId\"", StringComparison.Ordinal) < 0 &&
                        string.IsNullOrEmpty(next.SelectedSurfaceHandleId))
                    {
                        if (!string.IsNullOrEmpty(prevCfg.SelectedSurfaceHandleId))
                        {
                            next.SelectedSurfaceHandleId = prevCfg.SelectedSurfaceHandleId;
                        }
                    }

                    // Whenever the key is absent, the previous SubmitMode replaces whatever value
                    // deserialization left in next.
                    if (jsonText.IndexOf("\"SubmitMode\"", StringComparison.Ordinal) < 0 &&
                        !string.IsNullOrEmpty(prevCfg.SubmitMode))
                    {
                        next.SubmitMode = prevCfg.SubmitMode;
                    }

                    if (jsonText.IndexOf("\"ContentHash\"", StringComparison.Ordinal) < 0 &&
                        string.IsNullOrEmpty(next.ContentHash) &&
                        !string.IsNullOrEmpty(prevCfg.ContentHash))
                    {
                        next.ContentHash = prevCfg.ContentHash;
                    }
                }

                // The project id is updated first and then existing data is migrated to it. An
                // empty id skips both steps.
                if (!string.IsNullOrEmpty(next.ProjectId))
                {
                    PersistentFileIdService.UpdateProjectId(doc, next.ProjectId);
                    DataMigrationService.MigrateExistingData(doc, next.ProjectId);
                }

                if (!string.IsNullOrEmpty(next.ProjectName))
                {
                    // An empty ProjectName leaves the pending project name unchanged.
                    WizardStateService.SetPendingProjectName(doc, next.ProjectName);
                }

                // The thresholds are assigned unconditionally from the payload, with no fallback
                // to earlier values when the page omits them.
                DocumentManager.MaxIssueLengthToFlag = next.MaxIssueLengthToFlag;
                DocumentManager.MinIssueLengthToFlag = next.MinIssueLengthToFlag;
                DocumentManager.MaxOverlapTolerance = next.MaxOverlapTolerance;

                // Stored last, so this becomes both the wizardLayerSelections payload for the next
                // OnLoaded and the previous snapshot for the next OnSave.
                WizardStateService.SetPendingWizard2DPayload(doc, next);
            }
            catch (Exception ex)
            {
                // Any exception above is logged. If it is thrown before SetPendingWizard2DPayload,
                // the pending payload stays as it was.
                _logger.LogError("WizardViewModel.OnSave", "Failed to persist project info from wizard", ex);
            }
        }
    #endregion
   }
}
