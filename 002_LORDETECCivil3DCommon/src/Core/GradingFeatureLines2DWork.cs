using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Telemetry;
using LORDETEC.Civil3D.Commands;
using LORDETEC.Civil3D.Commands.Standalone;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json;

namespace Core
{
    public class GradingFeatureLines2DWork : GradingFeaturesLinesWorkBase, IGradingFeatureLines2DWorkContract
    {
        private readonly ValidationService _validationService;
        private readonly EventSetupService _eventSetupService;
        private readonly BlockLotElementsInitializationService _initializationService;

        // Graph-approval gate used between the graph-producing stages.
        private readonly GraphApprovalGate _graphApprovalGate = new GraphApprovalGate();
        // Fully-enclosed duplicates lifted out of the lot-line list before report building and
        // restored after the overlap stage, so their overlap error reaches the report without
        // keeping the edges in the topology graph.
        private readonly System.Collections.Generic.List<GeometryWrapperBase> _fullyEnclosedOverlapEdges =
            new System.Collections.Generic.List<GeometryWrapperBase>();

        public GradingFeatureLines2DWork(Document document, List<SettingModel> settings) : base(document, settings)
        {
            var progressService = new ProgressReportingService();
            _validationService = new ValidationService(progressService);
            _eventSetupService = new EventSetupService(progressService, new JsonOperationsService(document));
            _initializationService = new BlockLotElementsInitializationService(document.Editor, document, progressService);

            _logger.LogOperation("GradingFeatureLines2DWork.Constructor", "Initializing GradingFeatureLines2DWork with service delegation", new Dictionary<string, object>
            {
                { "DocumentName", document.Name },
                { "SettingsCount", settings?.Count ?? 0 },
                { "Refactored", true }
            });
        }


        /// <summary>
        /// Wraps only the geometry on the layers the user ticked in the grading wizard and pushes
        /// the resulting payload to the wizard through <see cref="WrapSelectedGeometryInjector"/>.
        ///
        /// The payload built on the last successful wrap is cached (<see cref="WrapPreviewCache"/>)
        /// and pushed again instead of re-wrapping, as long as the selection, project name, wizard
        /// mode and drawing revision are unchanged. Only successful wraps populate the cache.
        ///
        /// <paramref name="wizardMode"/>: when given, only the selection bucket for that mode is
        /// wrapped; when <c>null</c> the whole selection is wrapped.
        ///
        /// <paramref name="forceRewrap"/> bypasses the cache and always does a fresh capture.
        /// </summary>
        public void WrapSelectedGeometryForPreview(
            Action<string, string> onEntityWrapped = null,
            bool forceRewrap = false,
            string wizardMode = null)
        {
            // Preview wrapping reads the user's selection and writes only capture state; guard the
            // whole body so a future AddRange/wrap can't silently mutate the drawing.
            using (LORDETEC.Civil3D.Common.Services.DrawingMutationScope.EnterReadOnly())
            {
                WrapSelectedGeometryForPreviewCore(onEntityWrapped, forceRewrap, wizardMode);
            }
        }

        /// <summary>
        /// Any exception is logged and reported to the wizard through NotifyFailed and is not
        /// rethrown, so a failed preview never reaches the caller. The cache is written only after
        /// a payload builds successfully.
        /// </summary>
        private void WrapSelectedGeometryForPreviewCore(
            Action<string, string> onEntityWrapped,
            bool forceRewrap,
            string wizardMode)
        {
            try
            {
                SetProjectNameInFileOperations();

                // A null selection is treated as empty, so the signature and wrap still run on an
                // empty dictionary.
                var filteredLayers = WizardPreviewScope.FilterSelection(
                    _selectedLayers ?? new Dictionary<string, List<LayerModel>>(),
                    wizardMode);

                // Cache signature derived from the shape of the current selection
                // (layer name -> selected layer values), the project name and the wizard mode.
                var selectionShape = filteredLayers.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Select(m => m.Value).ToList());
                var signature = WrapPreviewCache.ComputeSignature(selectionShape, ProjectName, wizardMode);

                // Revision epoch + counter of the drawing, used to detect changes since the cached wrap.
                var drawingPath = _document?.Name;
                // Epoch and revision are read before the cache lookup. When they no longer match
                // the stored entry, TryGet misses and the geometry is wrapped again.
                string currentEpoch = LORDETEC.Civil3D.Common.Services.DrawingRevisionTracker.CurrentEpoch(drawingPath);
                long currentRevision = LORDETEC.Civil3D.Common.Services.DrawingRevisionTracker.CurrentRevision(drawingPath);

                // With forceRewrap the lookup is skipped entirely, and the fresh result then
                // replaces the stored entry.
                if (!forceRewrap
                    && WrapPreviewCache.TryGet(drawingPath, signature, currentEpoch, currentRevision,
                            out var cachedJson, out var cachedKeyValue))
                {
                    _logger.LogOperation(
                        "WrapSelectedGeometryForPreview.CacheHit",
                        "Selection and drawing unchanged since last wrap — re-streaming cached payload",
                        new Dictionary<string, object>
                        {
                            { "PayloadChars", cachedJson?.Length ?? 0 },
                            { "RevisionCounter", currentRevision }
                        });

                    // Re-push instead of re-wrapping. NotifyFailed is skipped because a wrap is
                    // not actually running.
                    WrapSelectedGeometryInjector.Push(cachedJson, cachedKeyValue);
                    return;
                }

                _logger.LogOperation(
                    "WrapSelectedGeometryForPreview.CacheMiss",
                    "Wrapping from the drawing",
                    new Dictionary<string, object>
                    {
                        { "Forced", forceRewrap },
                        { "RevisionEpochTracked", !string.IsNullOrEmpty(currentEpoch) },
                        { "RevisionCounter", currentRevision }
                    });

                _logger.LogOperation("WrapSelectedGeometryForPreview.Selection", "Wrapping selected geometry for layer preview", new Dictionary<string, object>
                {
                    { "SelectedLayers", selectionShape.ToDictionary(kvp => kvp.Key, kvp => string.Join(", ", kvp.Value)) },
                    { "ProjectName", ProjectName ?? string.Empty },
                    { "WizardMode", WizardPreviewScope.Normalize(wizardMode) }
                });

                // Attributes is replaced with an empty list so the preview wrap does not use
                // attributes left from an earlier run.
                Attributes = new List<SimplifiedEdgeAttributes>();

                // Wrap the selected geometry edges.
                var wrappedElements = _initializationService.WrapSelectedGeometryEdges(
                    filteredLayers,
                    Attributes,
                    _resetMetadata,
                    _siteManager,
                    onEntityWrapped: onEntityWrapped);

                // Only a null result counts as empty here; an empty but non-null result still goes
                // on to build a payload.
                if (wrappedElements == null)
                {
                    _logger.LogOperation("WrapSelectedGeometryForPreview.Empty", "No geometry collected for the current selection");
                    WrapSelectedGeometryInjector.NotifyFailed();
                    return;
                }

                // Convert the wrapped edges inside a transaction.
                Dictionary<string, List<SimplifiedEdgeWrapperBase>> simplifiedLotLinesLayers;
                Dictionary<string, List<SimplifiedEdgeWrapperBase>> simplifiedRightOfWaysLayers;
                string json;

                // The transaction is completed even when conversion produced no layers. If
                // ConvertEdges throws, Complete is never called, and the catch below reports the
                // failure.
                using (var transaction = TransactionContext.StartTransaction(
                    _document,
                    nameof(WrapSelectedGeometryForPreviewCore)))
                {
                    SimplifyJsonProcessor.ConvertEdges(
                        wrappedElements,
                        out simplifiedLotLinesLayers,
                        out simplifiedRightOfWaysLayers);

                    transaction.Complete();
                }

                _logger.LogOperation("WrapSelectedGeometryForPreview.Wrapped", "Wrapped geometry ready to stream", new Dictionary<string, object>
                {
                    { "LayerCounts", (simplifiedLotLinesLayers ?? new Dictionary<string, List<SimplifiedEdgeWrapperBase>>()).ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.Count ?? 0) }
                });

                // The fourth argument caps the payload at 300 * 1024 * 1024 = 314,572,800; a
                // larger payload makes TryBuild fail and goes to NotifyFailed. The last output is
                // discarded.
                if (WrapSelectedGeometryPayload.TryBuild(
                    simplifiedLotLinesLayers,
                    simplifiedRightOfWaysLayers,
                    ProjectName,
                    300 * 1024 * 1024,
                    out json,
                    out _))
                {
                    // A new key is made for each fresh wrap. The cache stores it with the payload,
                    // so a cache hit re-pushes the same key.
                    var keyValue = Guid.NewGuid().ToString("N");

                    // Cache the payload against the drawing's revision epoch + counter so the next
                    // open can reuse it while the drawing is unchanged.
                    WrapPreviewCache.Store(
                        drawingPath,
                        signature,
                        json,
                        keyValue,
                        LORDETEC.Civil3D.Common.Services.DrawingRevisionTracker.CurrentEpoch(drawingPath),
                        LORDETEC.Civil3D.Common.Services.DrawingRevisionTracker.CurrentRevision(drawingPath));

                    // The payload stays cached even when no wizard view could be found to push to.
                    var pushed = WrapSelectedGeometryInjector.Push(json, keyValue);

                    _logger.LogOperation(
                        "WrapSelectedGeometryForPreview.Pushed",
                        pushed
                            ? "Streamed wrapped payload to wizard WebView"
                            : "Could not resolve wizard WebView to push to",
                        new Dictionary<string, object>
                        {
                            { "PayloadChars", json?.Length ?? 0 },
                            { "Pushed", pushed }
                        });
                }
                else
                {
                    // Wrapping itself succeeded but the payload build did not.
                    WrapSelectedGeometryInjector.NotifyFailed();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapSelectedGeometryForPreview", "Failed to wrap selected geometry for preview", ex);
                WrapSelectedGeometryInjector.NotifyFailed();
            }
        }

        /// <summary>
        /// The preview cache entry is dropped before anything else, so a preview opened after this
        /// run wraps the drawing again instead of reusing an older payload.
        /// </summary>
        public override void RunGradingFeatureLinesOperations()
        {
            // This run re-reads and re-pushes the results, so drop the preview wrap's cache entry.
            WrapPreviewCache.Invalidate(_document?.Name);

            // Session-scoped cancellation for this run.
            using (LORDETEC.Civil3D.Common.Cancellation.Checks.ChecksCancellation.BeginRun(_document, "2DLINEWORK "))
            using (var runTelemetry = new PluginWorkflowTelemetryScope("run_2d", _document?.Name, () => PluginTelemetryContextFactory.Create(_document)))
            {
                // Reset the dedup store so issue metadata reflects only
                // this run's endpoints (no leakage across 2D command invocations).
                Utils.FeatureLine.FullyEnclosedEndpointIndex.ResetCaptured();
                _logger.LogOperation("RunGradingFeatureLinesOperations.Start", "Starting grading feature lines operations", new Dictionary<string, object>
                {
                    { "DocumentName", _document.Name },
                    { "SettingsCount", _settings?.Count ?? 0 }
                });

                try
                {
                    // Read from previous JSON results
                    _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");

                    LORDETEC.Civil3D.Common.Dtos.GradingFeatureLineData previousResults = _fileOperations.ReadFromJson();

                    _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
                    Attributes = ExtractPreviousAttributes(previousResults);

                    // Cancellation is checked between stages. Returning inside the using blocks
                    // still disposes both the cancellation scope and the telemetry scope.
                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        runTelemetry.Cancel(
                            "run_2d",
                            "2D workflow cancelled during setup.");
                        return;
                    }

                    // Ensure the project name is set in the file operations.
                    SetProjectNameInFileOperations();

                    // Only the 2D bucket of the selection is processed in this run.
                    var filteredLayers = WizardPreviewScope.FilterSelection(
                        _selectedLayers ?? new Dictionary<string, List<LayerModel>>(),
                        "2D");
                    var (blockLotElements, blockLotObjects, _unused3D, _unusedProcessor) =
                        _initializationService.InitializeBlockLotElementsWithAttributes(
                            filteredLayers,
                            Attributes,
                            _resetMetadata,
                            _siteManager,
                            _layerTableModel);

                    // This return does not call runTelemetry.Cancel, unlike the other cancellation
                    // exits, so the scope is only disposed.
                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        return;
                    }

                    // The dictionary is stored before the null check, so it can be null after a
                    // failed initialization.
                    _blockLotObjectsDict = blockLotObjects;

                    if (blockLotElements == null || blockLotObjects == null)
                    {
                        _logger.LogOperation("RunGradingFeatureLinesOperations.InitializationFailed", "Block lot elements initialization failed");
                        runTelemetry.Fail(
                            "initialization_failed",
                            "2D block lot element initialization failed.",
                            "run_2d");
                        return;
                    }

                    // Set CanExecute to true and handle the selected site
                    var selectedSite = _siteManager.SelectedSite;
                    SiteModel selectedSiteModel = null;

                    // CanExecute is set only when a site is selected; without one,
                    // selectedSiteModel stays null and ProcessBlockLotElements gets null.
                    if (selectedSite != null)
                    {
                        // Create a SiteModel from the Site
                        selectedSiteModel = new SiteModel
                        {
                            Name = selectedSite.Name,
                            ObjectId = selectedSite.ObjectId
                        };
                        blockLotElements.CanExecute = true; // Set to true to indicate that the block lot elements can be executed
                    }

                    // Try to restore surface handle IDs from previous JSON if not already set
                    if (SelectedSurfaceHandleIds == null || !SelectedSurfaceHandleIds.Any())
                    {
                        var previousData = _fileOperations.ReadFromJson();
                        if (previousData?.Metadata != null && previousData.Metadata.ContainsKey("SelectedSurfaceHandleIds"))
                        {
                            try
                            {
                                var surfaceHandleIds = JsonConvert.DeserializeObject<List<string>>(previousData.Metadata["SelectedSurfaceHandleIds"]?.ToString() ?? "[]");
                                if (surfaceHandleIds != null && surfaceHandleIds.Any())
                                {
                                    SelectedSurfaceHandleIds = surfaceHandleIds;
                                    _logger.LogOperation("RestoreSurfaceHandles", $"Restored {SelectedSurfaceHandleIds.Count} surface handle(s) from previous JSON.");

                                    // Re-set in FileOperations now that we have them
                                    SetSelectedSurfaceInfoInFileOperations();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad stored value is logged and the run goes on without surface
                                // handles.
                                _logger.LogError("RestoreSurfaceHandles.Error", "Failed to restore surface handle IDs from previous JSON.", ex, new Dictionary<string, object>
                                {
                                    { "MetadataValue", previousData.Metadata["SelectedSurfaceHandleIds"] }
                                });
                            }
                        }
                    }

                    // Ensure surface info is set in FileOperations if we have handle IDs
                    if (SelectedSurfaceHandleIds != null && SelectedSurfaceHandleIds.Any())
                    {
                        SetSelectedSurfaceInfoInFileOperations();
                    }

                    // Process the block lot elements with surface filter
                    _logger.LogOperation("RunGradingFeatureLinesOperations.ProcessElements", "Processing block lot elements");

                    // Tag this run's exports as 2D checks.
                    SetTestRunReplayContextInFileOperations("2d_checks");

                    ProcessBlockLotElements(ref blockLotElements, null, selectedSiteModel);

                    _blockLotElementsProcessed = blockLotElements;

                    _logger.LogOperation("RunGradingFeatureLinesOperations.Complete", "Completed grading feature lines processing successfully", new Dictionary<string, object>
                    {
                        { "ProcessedElementsValid", _blockLotElementsProcessed != null }
                    });

                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        runTelemetry.Cancel(
                            "run_2d",
                            "2D workflow cancelled during processing.");
                        return;
                    }

                    // A report that fails to build ends the run as an error, sent on the same
                    // completion task name so the wizard sees a result either way.
                    if (!Wizard2DReportInjector.InjectReport(_blockLotObjectsDict, ProjectName, _labelManager))
                    {
                        // A grading review must not end on a success send when the report it
                        // reviews could not be built.
                        WebSocketServerManager.Server?.SendProgress(
                            WebSocketTask.Linework2DCompleted.Name,
                            100,
                            new Dictionary<string, object>
                            {
                                { "status", "error" },
                                { "message", "The 2D review report could not be prepared. Please retry." }
                            });
                        runTelemetry.Fail(
                            "review_report_injection_failed",
                            "2D review report injection failed.",
                            "run_2d");
                        return;
                    }

                    WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework2DCompleted.Name, 100, new Dictionary<string, object>
                    {
                        { "status", "Done" },
                        { "youAreIn", this.GetType().Name },
                        { "refactored", true }
                    });
                    ProgressUiHelper.YieldToUi();
                    runTelemetry.Complete();
                }
                catch (Exception ex)
                {
                    runTelemetry.Fail(ex, "run_2d");
                    _logger.LogError("RunGradingFeatureLinesOperations.Error", "Failed to run grading feature lines operations", ex, new Dictionary<string, object>
                    {
                        { "DocumentName", _document.Name },
                        { "SettingsCount", _settings?.Count ?? 0 }
                    });
                    // The failure is recorded and then rethrown, so the caller still sees the
                    // exception.
                    throw;
                }
            }
        }



        // Lift fully-enclosed duplicates out of the lot-line list so they don't reach the topology
        // graph. Keep the wrappers in _fullyEnclosedOverlapEdges so their overlap issue can still
        // be reported, and RestoreFullyEnclosedOverlapEdges puts them back before report build.
        private void QuarantineFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            var lotLines = blockLotElements?.LotLines?.Item1;
            // Nothing is captured or changed for a missing or empty lot-line list.
            if (lotLines == null || lotLines.Count == 0) return;

            var kept = new System.Collections.Generic.List<GeometryWrapperBase>(lotLines.Count);
            var quarantined = new System.Collections.Generic.List<GeometryWrapperBase>();
            foreach (var geom in lotLines)
            {
                if (geom is EdgeWrapperBase edge && edge.FullyEnclosed)
                {
                    quarantined.Add(geom);
                }
                else
                {
                    kept.Add(geom);
                }
            }

            // Returning here, when no edge is enclosed, leaves the list and the endpoint index
            // untouched.
            if (quarantined.Count == 0) return;

            // ProcessBlockLotElements empties the list when a run starts, so it holds only this
            // run's quarantined edges.
            _fullyEnclosedOverlapEdges.AddRange(quarantined);

            // Capture this load's duplicate endpoints now, while the edges are still in hand.
            var index = Utils.FeatureLine.FullyEnclosedEndpointIndex.Capture(quarantined);

            // LotLines holds a struct value, so the copy is changed with SetGeometry and then
            // written back; changing the copy alone would not reach blockLotElements.
            var structure = blockLotElements.LotLines.Value;
            structure.SetGeometry(kept);
            blockLotElements.LotLines = structure;

            _logger.LogOperation("QuarantineFullyEnclosedOverlapEdges",
                "Removed fully-enclosed duplicates from the lot-line list until report build",
                new Dictionary<string, object>
                {
                    { "QuarantinedCount", quarantined.Count },
                    { "RemainingCount", kept.Count },
                    { "QuarantinedHandles", string.Join(",", quarantined.OfType<EdgeWrapperBase>().Select(e => e.HandleId)) },
                    { "DuplicateEndpointsIndexed", index.Count }
                });
        }

        // Reverse of QuarantineFullyEnclosedOverlapEdges. Called after the final adjacency
        // stage, before the error highlighting and report build.
        private void RestoreFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            if (_fullyEnclosedOverlapEdges.Count == 0) return;
            if (blockLotElements?.LotLines?.Item1 == null) return;

            var lotLines = blockLotElements.LotLines.Value.Item1;
            int restored = 0;
            foreach (var geom in _fullyEnclosedOverlapEdges)
            {
                // The Contains check stops an edge that is already in the list from being added
                // twice. Restored edges go to the end of the list, not back to where they were.
                if (geom != null && !lotLines.Contains(geom))
                {
                    lotLines.Add(geom);
                    restored++;
                }
            }

            var structure = blockLotElements.LotLines.Value;
            structure.SetGeometry(lotLines);
            blockLotElements.LotLines = structure;

            _logger.LogOperation("RestoreFullyEnclosedOverlapEdges",
                "Re-attached fully-enclosed duplicates so their overlap issue reaches the report",
                new Dictionary<string, object>
                {
                    { "RestoredCount", restored },
                    { "TotalCount", lotLines.Count }
                });

            // Clearing the list after restoring keeps a later run on this instance from adding the
            // same edges again.
            _fullyEnclosedOverlapEdges.Clear();
        }

        /// <summary>
        /// Gate a graph-producing stage with the graph-approval gate. Returns true when the
        /// caller may continue, false when the graph is null or the user cancelled the approval.
        /// When the gate is disabled it is a no-op.
        /// </summary>
        private bool ApproveGraphOrCancel(GraphWrapper graph, ref BlockLotElements blockLotElements, string stage, params string[] previousSteps)
        {
            if (graph == null) return false;
            if (!GraphApprovalGate.IsEnabled) return true;

            // Build the snapshot from the live lot lines when they are present; otherwise fall
            // back to the graph's own visualization data.
            var visualization = blockLotElements?.LotLines.HasValue == true
                ? GraphVisualizationSnapshotService.BuildSnapshot(
                    graph,
                    stage,
                    "2D",
                    previousSteps)
                : graph.ToVisualizationData(stage, "2D", previousSteps);
            // The validated node hangs are added only when live lot lines exist, because they are
            // read from the lot-line geometry and not from the graph.
            if (blockLotElements?.LotLines.HasValue == true)
            {
                GraphVisualizationSnapshotService.EnrichWithValidatedNodeHangs(
                    visualization,
                    blockLotElements.LotLines.Value.Item1);
            }

            // Quarantined fully-enclosed duplicates are listed first so their overlap still shows
            // in the snapshot while they are out of the graph. Live edges are added only when they
            // carry at least one overlapping segment.
            var lotLineEdges = new List<EdgeWrapperBase>();
            lotLineEdges.AddRange(_fullyEnclosedOverlapEdges.OfType<EdgeWrapperBase>());
            var liveLotLineEdges = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>();
            if (liveLotLineEdges != null)
            {
                lotLineEdges.AddRange(liveLotLineEdges.Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0));
            }
            if (lotLineEdges.Count > 0)
                GraphWrapperVisualizationExtensions.CollectOverlapHighlightsFromEdges(lotLineEdges, visualization);

            // Draw the other layer's geometry beneath this snapshot as context.
            GraphVisualizationSnapshotService.AppendContextLayerEdges(visualization, blockLotElements);

            var result = _graphApprovalGate.RequestApproval(visualization);
            // Cancelling here also cancels the whole session, so the caller's later
            // IsCancellationRequested checks stop the run, not just this stage.
            if (result == GraphApprovalResult.Cancelled)
            {
                // Surface as a workflow cancellation through the session cancellation.
                ChecksCancellation.Cancel("graph-approval");
                _logger.LogOperation(
                    "ProcessBlockLotElements.GraphApprovalCancelled",
                    "User cancelled graph approval at stage: " + stage);
                return false;
            }
            return true;
        }

        // Processes FeatureLines for 2D grading
        public override void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryObjectsProcessor, SiteModel selectedSiteModel)
        {
            BlockLotElements localBlockLotElements;
            bool featureLinesPendingDelete = false;
            // Edges left quarantined by an earlier run that ended before restore are dropped.
            _fullyEnclosedOverlapEdges.Clear();
            _logger.LogOperation("ProcessBlockLotElements.Start", "Starting block lot elements processing with delegation to standalone commands", new Dictionary<string, object>
            {
                { "BlockLotElementsValid", blockLotElements != null },
                { "GeometryProcessorValid", geometryObjectsProcessor != null },
                { "SiteModelValid", selectedSiteModel != null },
                { "SiteModelName", selectedSiteModel?.Name },
                { "Refactored", true }
            });

            // Initialize profiler for comprehensive metrics
            using (var profiler = new WorkflowProfiler("GradingFeatureLines2D", ProcessType.LineWork2D))
            {
                try
                {
                    ReportProgress(
                        WebSocketTask.Linework2DStarted.Name,
                        0);
                    profiler.TakeMemorySnapshot("BeforeProcessing");

                    // Clear existing labels
                    _logger.LogOperation("ProcessBlockLotElements.ClearLabels", "Clearing existing labels");
                    _labelManager.ClearLabels();

                    DocumentManager.WriteMessageToCommandLine("\nPreparing to process block lot elements for preparation check...\n");

                    // Step 1: Compute node adjacency first.
                    // The node adjacency must be computed before processing splits
                    // to ensure geometry is properly linked and connected.
                    GraphWrapper graphWrapper;
                    using (profiler.StartOperation("ComputeNodeAdjacency"))
                    {
                        _logger.LogOperation("ProcessBlockLotElements.ComputeNodeAdjacency", "Computing node adjacency for initialization");
                        graphWrapper = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                        LogNullCheck(blockLotElements);

                        // A null graph means the user cancelled. Returning here still runs the
                        // finally block.
                        if (graphWrapper == null) return; // returned null as user cancelled the initialization process

                        if (!ApproveGraphOrCancel(graphWrapper, ref blockLotElements,
                                "Initial adjacency",
                                "Read JSON", "Extract attributes", "Initialize block-lot elements", "Clear labels"))
                        {
                            return;
                        }
                    }
                    profiler.RecordCount("NodeAdjacency", blockLotElements?.LotLines?.Item1?.Count ?? 0);
                    ReportProgress("Node Adjacency Computation", 10);

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    // Step 2: Process splits at crossings BEFORE creating feature lines
                    // This ensures line segments are properly split at intersection points.
                    using (profiler.StartOperation("ProcessSplits"))
                    {
                        _logger.LogOperation("ProcessBlockLotElements.ProcessSplits", "Starting split operations at crossing objects");
                        DocumentManager.WriteMessageToCommandLine("\nProcessing edge splits at crossing objects...\n");
                        CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, false, false, true);
                    }
                    ReportProgress("Edge Splitting Completed", 40);

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    // Overlap highlighting and the quarantine run only when lot lines exist.
                    // Without them, nothing is quarantined and the later restore does nothing.
                    if (blockLotElements?.LotLines.HasValue == true)
                    {
                        using (profiler.StartOperation("HighlightOverlapsPostSplit"))
                        {
                            // The struct is copied out, changed through ref and written back, so
                            // the changes reach blockLotElements.
                            Dtos.BlockLotElementsStructure splitStruct = blockLotElements.LotLines.Value;
                            _validationService.HighlightErrors(ref splitStruct, ProcessType.Overlaps, false, _errorHandler);
                            blockLotElements.LotLines = splitStruct;
                        }
                        // Labels from overlap highlighting are cleared here; the overlap issues
                        // are detected again in the single report pass later.
                        _labelManager.ClearLabels();
                        ReportProgress("Highlighting Overlaps", 42);

                        // Sweep for overlaps between lot lines on different layers, after the splits.
                        HighlightCrossLayerLotLineOverlaps(ref blockLotElements, displayFlags: false);

                        // Lift fully-enclosed duplicates out until the report stage.
                        QuarantineFullyEnclosedOverlapEdges(ref blockLotElements);
                    }

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    // Step 2.5: Recompute node adjacency after splits so the approval graph reflects
                    // the split topology.
                    using (profiler.StartOperation("RecomputeNodeAdjacencyAfterSplits"))
                    {
                        var postSplitGraph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                        LogNullCheck(blockLotElements);
                        if (postSplitGraph == null) return;

                        if (!ApproveGraphOrCancel(postSplitGraph, ref blockLotElements,
                                "After splits",
                                "Initial adjacency", "Split edges at crossings", "Highlight overlaps"))
                        {
                            return;
                        }
                    }
                    ReportProgress("Graph Wrapper Completed", 45);

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    // Step 3: Process the rest of the block lot elements AFTER splits are complete.
                    // This ensures feature lines reflect the split topology.
                    graphWrapper = null;
                    featureLinesPendingDelete = true;
                    // A ref parameter cannot be used inside a lambda, so the elements go through a
                    // local copy and are copied back after the lambda runs.
                    localBlockLotElements = blockLotElements;
                    profiler.ProfileOperation("ProcessFeatureLines", () =>
                    {
                        _logger.LogOperation("ProcessBlockLotElements.ProcessFeatureLines", "Processing feature lines");
                        DocumentManager.WriteMessageToCommandLine("\nStarted Processing FeatureLines\n");

                        var siteObjectId = _siteManager.GetSite(selectedSiteModel?.Name);
                        // Create FeatureLinesHandler and process feature lines for the block lot elements
                        var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements, siteObjectId, _siteManager);
                        featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                        featureLinesHandler.ExecuteAction();

                        featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                        featureLinesHandler.ExecuteAction();

                        // Update local reference to use the processed version
                        localBlockLotElements = featureLinesHandler.BlockLotElements;
                    });
                    blockLotElements = localBlockLotElements;
                    profiler.RecordCount("FeatureLines", blockLotElements?.LotLines?.Item1?.Count ?? 0);
                    LogNullCheck(blockLotElements);
                    ReportProgress("ProcessFeatureLines", 55);

                    // Extend naked nodes AFTER splits and feature line operations
                    using (profiler.StartOperation("ExtendNakedNodes"))
                    {
                        CheckExtensionsElevationsGradingCommand.ExtendNakedNodesHelper(ref blockLotElements);
                    }
                    // Overlap flags on nodes are cleared after naked-node extension and again
                    // after final adjacency, so only the later error pass sets them.
                    if (blockLotElements?.LotLines?.Item1 != null)
                    {
                        // Clear the overlap flags on the lot-line nodes.
                        Utils.CurveUtils.OverlapDetector.ClearOverlapFlagsOnNodes(
                            blockLotElements.LotLines.Value.Item1.OfType<EdgeWrapperBase>().ToList());
                    }
                    ReportProgress("Extending Naked Nodes", 60);

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    // Add PI points AFTER splits and feature line ops
                    localBlockLotElements = blockLotElements;
                    profiler.ProfileOperation("AddPiPoints", () =>
                    {
                        _logger.LogOperation("ProcessBlockLotElements.AddPiPoints", "Adding PI points");

                        var siteObjectId = _siteManager.GetSite(selectedSiteModel?.Name);

                        // Add PI points
                        var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements, siteObjectId, _siteManager);
                        featureLinesHandler.Handle(FeatureLineProcessType.AddPiPoints);
                        featureLinesHandler.ExecuteAction();
                        localBlockLotElements = featureLinesHandler.BlockLotElements;
                    });

                    blockLotElements = localBlockLotElements;
                    LogNullCheck(blockLotElements);
                    ReportProgress("Adding PI Points", 70);

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    using (profiler.StartOperation("FinalNodeAdjacency"))
                    {
                        var finalGraph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                        graphWrapper = finalGraph;
                        if (finalGraph == null)
                        {
                            _logger.LogOperation("ProcessBlockLotElements.CancellationDetected", "Final node adjacency computation was cancelled. Exiting process.");
                            return;
                        }

                        if (!ApproveGraphOrCancel(finalGraph, ref blockLotElements,
                                "Final adjacency",
                                "After splits", "Highlight overlaps", "Process feature lines",
                                "Extend naked nodes", "Add PI points"))
                        {
                            return;
                        }
                    }
                    if (blockLotElements?.LotLines?.Item1 != null)
                    {
                        Utils.CurveUtils.OverlapDetector.ClearOverlapFlagsOnNodes(
                            blockLotElements.LotLines.Value.Item1.OfType<EdgeWrapperBase>().ToList());
                    }

                    // Restore the fully-enclosed overlap duplicates so their overlap issue
                    // reaches the report.
                    RestoreFullyEnclosedOverlapEdges(ref blockLotElements);

                    // Step 4: Run error checks and prepare report inputs
                    ReportProgress("Checking 2D Errors", 70);
                    using (profiler.StartOperation("HighlightErrors"))
                    {
                        _labelManager.ClearLabels();
                        // Process errors and highlight them in the document
                        if (blockLotElements.LotLines.HasValue)
                        {
                            Dtos.BlockLotElementsStructure lotLinesStructure = blockLotElements.LotLines.Value;
                            // Strip stale process attributes first.
                            RemoveProcessAttributesWithoutFlagId(ref lotLinesStructure);
                            // Reset every overlap attribute and operation before this single
                            // detection + report pass.
                            ResetOverlapAttributesAndOperations(lotLinesStructure.Item1);
                            // Highlight the errors and build the report entries in the same pass.
                            _errorHandler.Highlight2DErrors(ref lotLinesStructure, displayFlags: true);
                            RemoveProcessAttributesWithoutFlagId(ref lotLinesStructure);
                            blockLotElements.LotLines = lotLinesStructure;
                        }
                        if (blockLotElements.RightOfAways.HasValue)
                        {
                            Dtos.BlockLotElementsStructure rightOfWaysStructure = blockLotElements.RightOfAways.Value;
                            RemoveProcessAttributesWithoutFlagId(ref rightOfWaysStructure);
                            _validationService.HighlightErrors(ref rightOfWaysStructure, ProcessType.RightOfWaysOverlaps, true, _errorHandler);
                            RemoveProcessAttributesWithoutFlagId(ref rightOfWaysStructure);
                            blockLotElements.RightOfAways = rightOfWaysStructure;
                        }
                    }
                    if (ChecksCancellation.IsCancellationRequested()) return;
                    ReportProgress("2D Errors Checked", 75);
                    LogNullCheck(blockLotElements);

                    // Step 5: Graph review gate after error highlighting.
                    if (graphWrapper != null
                        && !ApproveGraphOrCancel(graphWrapper, ref blockLotElements,
                                "After error highlighting",
                                "After splits", "Highlight overlaps", "Process feature lines",
                                "Extend naked nodes", "Add PI points", "Final adjacency"))
                    {
                        return;
                    }

                    using (profiler.StartOperation("ClearNonNakedLotLineElevations"))
                    {
                        // Enforce the lot-line naked/boundary elevation rule before export. A
                        // failure here must not abort the run, so it is caught, logged and
                        // swallowed, and the export carries on regardless.
                        try
                        {
                            var sweepResult = Utils.FeatureLine.PiPointsPopulator
                                .ClearNonNakedLotLineElevations(blockLotElements);
                            _logger.LogOperation(
                                "Step9.9.ClearNonNakedLotLineElevations",
                                "Enforced the lot-line naked/boundary elevation rule before export",
                                new Dictionary<string, object>
                                {
                                    { "NodesCleared", sweepResult.NodesCleared },
                                    { "FeatureLineVerticesCleared", sweepResult.FeatureLineVerticesCleared }
                                });
                        }
                        catch (Exception cleanupEx) when (
                            !(cleanupEx is OutOfMemoryException)
                            && !(cleanupEx is StackOverflowException)
                            && !(cleanupEx is AccessViolationException)
                            && !(cleanupEx is System.Threading.ThreadAbortException)
                        )
                        {
                            _logger.LogError(
                                "Step9.9.ClearNonNakedLotLineElevations.Error",
                                "Failed to enforce the non-naked lot-line elevation rule",
                                cleanupEx);
                        }
                        LogNullCheck(blockLotElements);
                    }

                    using (profiler.StartOperation("SetupEventsAndExport"))
                    {
                        _logger.LogOperation("ProcessBlockLotElements.SetupEventsAndExport", "Setting up lot lines events and exporting JSON");

                        if (blockLotElements.LotLines.HasValue)
                        {
                            // Strip process attributes without a flag id before the export.
                            Dtos.BlockLotElementsStructure lotLines = blockLotElements.LotLines.Value;
                            RemoveProcessAttributesWithoutFlagId(ref lotLines);
                            blockLotElements.LotLines = lotLines;
                        }
                        if (blockLotElements.RightOfAways.HasValue)
                        {
                            Dtos.BlockLotElementsStructure rightOfWays = blockLotElements.RightOfAways.Value;
                            RemoveProcessAttributesWithoutFlagId(ref rightOfWays);
                            blockLotElements.RightOfAways = rightOfWays;
                        }

                        // Setup lot lines events and generate JSON
                        _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, _blockLotObjectsDict);

                        // Also strip the process attributes from the JSON-bound dictionary.
                        RemoveProcessAttributesWithoutFlagIdFromDictionary(_blockLotObjectsDict);
                    }
                    ReportProgress("Exporting JSON", 80);

                    // Step 6: Cleanup features lines (delegate to handler actions)
                    if (ChecksCancellation.IsCancellationRequested()) return;
                    localBlockLotElements = blockLotElements;
                    featureLinesPendingDelete = false;
                    profiler.ProfileOperation("DeleteFeatureLines", () =>
                    {
                        _logger.LogOperation("ProcessBlockLotElements.DeleteFeatureLines", "Deleting feature lines");

                        // Create FeatureLinesHandler without a site since we're only deleting
                        var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements);
                        featureLinesHandler.Handle(FeatureLineProcessType.DeleteFeatureLines);
                        featureLinesHandler.ExecuteAction();
                    });
                    blockLotElements = localBlockLotElements;

                    ReportProgress("Deleting FeatureLines", 100);

                    profiler.TakeMemorySnapshot("AfterProcessing");

                    if (ChecksCancellation.IsCancellationRequested()) return;

                    _logger.LogOperation("ProcessBlockLotElements.Complete", "Block lot elements processing completed with delegation", new Dictionary<string, object>
                    {
                        { "FinalElementsCount", blockLotElements?.LotLines?.Item1?.Count ?? 0 },
                        { "Refactored", true }
                    });
                }
                catch (Exception ex)
                {
                    profiler.TakeMemorySnapshot("Error");
                    _logger.LogError("ProcessBlockLotElements.Error", "Failed to process block lot elements", ex, new Dictionary<string, object>
                    {
                        { "BlockLotElementsValid", blockLotElements != null },
                        { "GeometryProcessorValid", geometryObjectsProcessor != null },
                        { "SiteModelValid", selectedSiteModel != null },
                        { "Refactored", true }
                    });
                    throw;
                }
                finally
                {
                    try
                    {
                        // Temporary curves are cleared on every exit, including cancellation
                        // returns and rethrown errors, and a failure in this cleanup cannot hide
                        // the original exception.
                        LORDETEC.Civil3D.Common.Processors.CurveProcessor.ClearTemporaryParcelSegmentCurves();
                    }
                    catch (Exception cleanupEx) when (
                        !(cleanupEx is OutOfMemoryException)
                        && !(cleanupEx is StackOverflowException)
                        && !(cleanupEx is System.Threading.ThreadAbortException)
                    )
                    {
                        _logger.LogError(
                            "ProcessBlockLotElements.CleanupTemporaryCurves.Error",
                            "Failed to cleanup temporary parcel segment curves",
                            cleanupEx);
                    }
                    if (featureLinesPendingDelete && blockLotElements != null)
                    {
                        try
                        {
                            var cleanupHandler = new FeatureLinesHandler(blockLotElements);
                            cleanupHandler.Handle(FeatureLineProcessType.DeleteFeatureLines);
                            cleanupHandler.ExecuteAction();
                        }
                        catch (Exception deleteEx) when (
                            !(deleteEx is OutOfMemoryException)
                            && !(deleteEx is StackOverflowException)
                            && !(deleteEx is System.Threading.ThreadAbortException)
                        )
                        {
                            _logger.LogError(
                                "ProcessBlockLotElements.CleanupFeatureLines.Error",
                                "Failed to delete feature lines",
                                deleteEx);
                        }
                    }
                    // Guaranteed writes regardless of how the method exits.
                    profiler.SaveReportCsv();
                }
            }
        }

        #region Helper Methods

        // Telemetry context for the current document.
        private System.Collections.Generic.Dictionary<string, object> CreateTelemetryContext()
        {
            return PluginTelemetryContextFactory.Create(_document);
        }

        /// <summary>
        /// Sends progress to the wizard and yields to the UI.
        /// </summary>
        internal static void ReportProgress(string taskName, double percentage, Dictionary<string, object> extraData = null)
        {
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, extraData);
            ProgressUiHelper.YieldToUi();
        }
        #endregion


    }
}
