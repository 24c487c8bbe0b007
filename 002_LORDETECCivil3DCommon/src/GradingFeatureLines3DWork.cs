/*
 * Runs the 3D lot-line grading workflow for one drawing and ends by exporting the results to JSON
 * and showing a review report. RunGradingFeatureLinesOperations first restores tolerances and
 * surface handles saved by the previous run's JSON, then builds the block/lot elements and the
 * road projection surfaces, and then hands the elements by reference to ProcessBlockLotElements.
 * That method runs a fixed sequence of passes over the same BlockLotElements value: overlap
 * highlighting, splitting and trimming at boundaries, feature lines, extensions and elevations, PI
 * points, error highlighting and deferred corridors. Fully-enclosed duplicate edges are parked in
 * a field from the first overlap pass until just before the final highlight. Graph approval
 * checkpoints and cancellation checks between stages can end the run early, and any such early
 * return skips the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Contracts;
using Autodesk.AutoCAD.ApplicationServices;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;
using Utils.FeatureLine;
using Newtonsoft.Json.Linq;
using Core;
using Dtos;
using LORDETEC.Civil3D.Commands.Standalone;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// 3D Grading Feature Lines Work class - handles grading feature lines operations for 3D workflows
    /// </summary>
    internal class GradingFeatureLines3DWork : GradingFeaturesLinesWorkBase, IGradingFeatureLines3DWorkContract
    {
        // Injected services
        private readonly ValidationService _validationService;
        /// <summary>
        /// Used only at the export step, where it wires lot-line events and updates the shared
        /// object dictionary just before that dictionary is written to JSON.
        /// </summary>
        private readonly EventSetupService _eventSetupService;
        /// <summary>
        /// Produces the tuple of block/lot elements, the layer-to-wrapper dictionary, the
        /// initialization surfaces and the geometry processor that the rest of the run depends on.
        /// </summary>
        private readonly BlockLotElementsInitializationService _initializationService;
        /// <summary>
        /// Set during setup only when combining road surfaces returns a cleanup delegate.
        /// ProcessBlockLotElements invokes it after the JSON export, and that call swallows AutoCAD
        /// runtime errors.
        /// </summary>
        private Action _tempSurfaceCleanupAction;
        // Operator-approval gate for the graph checkpoints in ProcessBlockLotElements;
        // each checkpoint emits a GraphVisualizationData payload and waits for the visualizer UI.
        private readonly GraphApprovalGate _graphApprovalGate = new GraphApprovalGate();

        // Track fully-enclosed overlap duplicates across the pipeline: they are pulled
        // out of the lot list early and restored before the final issue highlighting so
        // they reach the report dialog, while the pre-report graph checkpoints keep
        // operating on a clean lot list.
        private readonly List<GeometryWrapperBase> _fullyEnclosedOverlapEdges = new List<GeometryWrapperBase>();

        // Geometry processor to hold corridors for deferred processing
        private GeometryObjectsProcessor _geometryProcessor;

        /// <summary>
        /// Initializes a new instance of GradingFeatureLines3DWork
        /// </summary>
        /// <param name="document">Document to work with</param>
        /// <param name="settings">Settings collection with blocks, lots, and level types</param>
        public GradingFeatureLines3DWork(Document document, List<SettingModel> settings) : base(document, settings)
        {
            // Initialize services
            var progressService = new ProgressReportingService();
            // The three services share one ProgressReportingService instance, so their progress
            // goes through a single reporter.
            _validationService = new ValidationService(progressService);
            // The JSON operations service is bound to the same document that the base class works
            // on.
            _eventSetupService = new EventSetupService(progressService, new JsonOperationsService(document));
            // Initialization gets both the document's editor and the document itself, together
            // with the shared progress reporter.
            _initializationService = new BlockLotElementsInitializationService(document.Editor, document, progressService);
        }

        /// <summary>
        /// Runs grading feature lines operations for 3D processing
        /// </summary>
        public override void RunGradingFeatureLinesOperations()
        {
            // Invalidate the cached preview for this document.
            WrapPreviewCache.Invalidate(_document?.Name);

            // The cancellation run wraps the telemetry scope, so the normal returns and the
            // rethrow in the catch leave both scopes through their Dispose, the telemetry scope
            // first.
            using (ChecksCancellation.BeginRun(_document, "3DLINEWORK ")) // Trailing space refocuses the command line.
            using (var runTelemetry = new PluginWorkflowTelemetryScope(
                commandName: "run_3d",
                documentKey: _document?.Name,
                contextFactory: () => PluginTelemetryContextFactory.Create(_document)))
            {
                // Each path records one telemetry outcome. A failed initialization or a thrown
                // exception records Fail, cancellation seen after processing records Cancel, and
                // every other path, including an early return from ProcessBlockLotElements that
                // was not a cancellation, records Complete.
                try
                {
                    // Drops any endpoints captured by an earlier run, so the index reflects only
                    // what QuarantineFullyEnclosedOverlapEdges captures during this run.
                    FullyEnclosedEndpointIndex.ResetCaptured();
                    // Announces the start at 0 percent. Server may be null, and in that case
                    // nothing is sent.
                    WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework3DStarted.Name, 0);
                    // Lets the UI repaint before the file read and initialization block the
                    // thread.
                    ProgressUiHelper.YieldToUi();

                    // Metadata from the previous run's JSON drives the tolerance restore and the
                    // property-line surface fallback below. A missing file result (null) skips
                    // both.
                    _logger.LogOperation("ReadFromJson", "Reading previous results from JSON file");

                    // Read from JSON file
                    var lastResults = _fileOperations.ReadFromJson();

                    // Restore saved tolerance values to DocumentManager (for persistence across reopens)
                    if (lastResults?.Metadata != null)
                    {
                        // Restore values directly to DocumentManager properties
                        if (lastResults.Metadata.TryGetValue("MaxIssueLengthToFlag", out var maxIssueLengthValue))
                        {
                            var maxIssueLength = Convert.ToDouble(maxIssueLengthValue);
                            // Each key is handled on its own. A key that is absent from the
                            // metadata leaves the current DocumentManager value as it was.
                            DocumentManager.MaxIssueLengthToFlag = maxIssueLength;
                            _logger.LogOperation("RestoreToleranceValues", $"Restored MaxIssueLengthToFlag from metadata: {maxIssueLength}");
                        }

                        // Same restore pattern as MaxIssueLengthToFlag, applied to the lower
                        // length bound.
                        if (lastResults.Metadata.TryGetValue("MinIssueLengthToFlag", out var minIssueLengthValue))
                        {
                            var minIssueLength = Convert.ToDouble(minIssueLengthValue);
                            DocumentManager.MinIssueLengthToFlag = minIssueLength;
                            _logger.LogOperation("RestoreToleranceValues", $"Restored MinIssueLengthToFlag from metadata: {minIssueLength}");
                        }

                        // Same restore pattern, applied to the overlap tolerance.
                        if (lastResults.Metadata.TryGetValue("MaxOverlapTolerance", out var maxOverlapToleranceValue))
                        {
                            var maxOverlapTolerance = Convert.ToDouble(maxOverlapToleranceValue);
                            DocumentManager.MaxOverlapTolerance = maxOverlapTolerance;
                            _logger.LogOperation("RestoreToleranceValues", $"Restored MaxOverlapTolerance from metadata: {maxOverlapTolerance}");
                        }

                        // If the wizard did not provide a property-line surface configuration and
                        // none is set yet, the previous run's saved per-layer handles are used.
                        var savedPerLayerHandles = ParsePropertyLineSurfaceHandleIdFromMetadata(lastResults.Metadata);
                        // Saved handles are used only when all three conditions hold. Example: the
                        // wizard supplied nothing, the current map is empty and the metadata
                        // yields 2 layers, so the map takes those 2 layers. If the wizard did
                        // supply a configuration, the saved handles are ignored even when the
                        // current map is empty.
                        if (!_wizardProvidedPropertyLineSurfaceConfig
                            && (_propertyLineSurfaceHandleIdByLayer == null || _propertyLineSurfaceHandleIdByLayer.Count == 0)
                            && savedPerLayerHandles.Count > 0)
                        {
                            // The parsed dictionary replaces the field's reference outright rather
                            // than being merged into it.
                            _propertyLineSurfaceHandleIdByLayer = savedPerLayerHandles;
                        }
                    }

                    // Attributes come from the previous results. lastResults may be null here, and
                    // it is passed on as it is.
                    _logger.LogOperation("ExtractPreviousAttributes", "Extracting attributes from previous data");
                    // Attributes must be set before initialization, because
                    // InitializeBlockLotElementsWithAttributes receives them below.
                    Attributes = ExtractPreviousAttributes(lastResults);

                    // The project name goes into file operations before any handle, replay context
                    // or export data is written through them.
                    SetProjectNameInFileOperations();

                    // Profile the setup portion from initialization through mutation setup.
                    var setupProfiler = new WorkflowProfiler("GradingFeatureLines3D_Setup", ProcessType.LineWork3D);
                    // These locals are declared outside the try so that they remain in scope after
                    // the setup profiler's finally has run.
                    BlockLotElements blockLotElements = null;
                    SiteModel selectedSiteModel = null;
                    Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict;
                    Dictionary<string, List<GeometryWrapperBase>> initializationSurfaces;
                    GeometryObjectsProcessor geometryProcessor;
                    Dictionary<string, List<string>> projectionLayerPatterns;

                    // The try/finally disposes the setup profiler both when initialization fails
                    // and returns and when setup throws.
                    try
                    {
                        // Memory snapshots at SetupStart and SetupEnd bracket the setup so the
                        // profiler can report its memory growth.
                        setupProfiler.TakeMemorySnapshot("SetupStart");

                        // Tuple deconstruction assigns all four results at once. They are checked
                        // for null only after the surfaces and the processor have been stored.
                        using (setupProfiler.StartOperation("Init.ProcessGeometry"))
                        {
                            (blockLotElements, blockLotObjectsDict, initializationSurfaces, geometryProcessor) =
                                _initializationService.InitializeBlockLotElementsWithAttributes(
                                    _selectedLayers,
                                    Attributes,
                                    _resetMetadata,
                                    _siteManager,
                                    _layerTableModel
                                );
                        }

                        // Falls back to an empty dictionary, so later users of
                        // _initializationSurfaces never see null.
                        _initializationSurfaces = initializationSurfaces ?? new Dictionary<string, List<GeometryWrapperBase>>();

                        // The property-line surface handles, which may have been restored from
                        // metadata above, are written to file operations once initialization has
                        // completed.
                        SetPropertyLineSurfaceHandleIdInFileOperations();

                        // Reports 10 percent once the elements have been initialized.
                        WebSocketServerManager.Server?.SendProgress("Initialize BlockLot Elements With Attributes", 10);
                        ProgressUiHelper.YieldToUi();

                        // Store geometry processor for deferred corridor processing
                        _geometryProcessor = geometryProcessor;
                        // The dictionary is kept in a field because later stages refresh it, sync
                        // from it, clean it and export it.
                        _blockLotObjectsDict = blockLotObjectsDict;

                        // If either the elements or the dictionary is missing, the run cannot
                        // proceed. It records a failure and returns, and the setup profiler's
                        // finally still disposes.
                        if (blockLotElements == null || blockLotObjectsDict == null)
                        {
                            _logger.LogOperation("RunGradingFeatureLinesOperations.InitializationFailed", "Block lot elements initialization failed");
                            runTelemetry.Fail(
                                errorCode: "initialization_failed",
                                errorMessage: "3D block lot element initialization failed.",
                                stage: "run_3d");
                            // This return skips ProcessBlockLotElements entirely, so nothing is
                            // exported on this path.
                            return;
                        }

                        // Build projection elements for road line processing (3D)
                        projectionLayerPatterns = _layerTableModel.TryGetLayerPatternsByElementType(_selectedLayers, LayerManager.ROAD_COMBO_JSON_NAME);
                        // The projection elements pair every initialization surface with a single
                        // pattern list, the one for the road combo layer type.
                        _projectionElements = new SurfaceElements(
                            initializationSurfaces ?? new Dictionary<string, List<GeometryWrapperBase>>(),
                            new List<Dictionary<string, List<string>>> { projectionLayerPatterns }
                        );

                        // Combine road surfaces in memory (no XML needed for 3D)
                        Action<string, int, string> cancellableStatusCallback = ReportCombineSurfacesProgress;

                        using (setupProfiler.StartOperation("CombineRoadSurfaces"))
                        {
                            // Combining can create a temporary surface, and the delegate it
                            // returns removes that surface after the export.
                            var tempSurfaceCleanup = CheckExtensionsElevationsGradingCommand.CombineRoadSurfacesInProjectionElements(
                                _projectionElements,
                                cancellableStatusCallback,
                                initializationSurfaces  // Pass initialization surfaces for grading limit
                            );

                            // A null return leaves any previously stored cleanup delegate in
                            // place.
                            if (tempSurfaceCleanup != null)
                            {
                                _tempSurfaceCleanupAction = tempSurfaceCleanup;
                            }
                        }

                        // Resolve the Wizard's chosen surface handles into the road surfaces
                        // of the projection elements.
                        RoadSurfaceProjectionHelper.PopulateRoadsFromSelectedSurfaceHandles(_projectionElements, SelectedSurfaceHandleIds);

                        // Persist only surfaces that are actually included in _projectionElements.
                        var roadWrappers = _projectionElements?.Roads.Item1;
                        // Only non-empty road lists go on to the pinning and persistence step.
                        if (roadWrappers != null && _projectionElements.Roads.Item1.Count > 0)
                        {
                            // Removes duplicates by handle string and keeps the first wrapper of
                            // each handle in list order, skipping null wrappers and null ids.
                            // Example: wrappers with handles A, B, A reduce to [A, B].
                            var distinctSurfaceWrappers = _projectionElements.Roads.Item1
                                .OfType<SurfaceWrapper>()
                                .Where(s => s != null && !s.ObjectId.IsNull)
                                .GroupBy(s => s.ObjectId.Handle.ToString())
                                .Select(g => g.First())
                                .ToList();

                            // When every wrapper was filtered out, the stored handles stay as they
                            // were.
                            if (distinctSurfaceWrappers.Any())
                            {
                                foreach (var surfaceWrapper in distinctSurfaceWrappers)
                                {
                                    // Each distinct surface is pinned once, even when several
                                    // wrappers refer to it.
                                    SurfaceUtils.TryPinSurfaceAgainstRebuild(surfaceWrapper.ObjectId);
                                }

                                // The handles keep the order of the distinct list, and that order
                                // matters for the comparison below.
                                var selectedHandles = distinctSurfaceWrappers
                                    .Select(s => s.ObjectId.Handle.ToString())
                                    .ToList();

                                // SequenceEqual compares in order. Stored [B, A] against a new [A,
                                // B] therefore counts as a change, and the handles are written
                                // again.
                                if (SelectedSurfaceHandleIds == null
                                    || !SelectedSurfaceHandleIds.SequenceEqual(selectedHandles))
                                {
                                    // Updating the property and the file operations together keeps
                                    // the persisted surface info in step with the projection
                                    // roads.
                                    SelectedSurfaceHandleIds = selectedHandles;
                                    SetSelectedSurfaceInfoInFileOperations();
                                    // Logged only when the handles actually changed, so an
                                    // unchanged rerun writes nothing here.
                                    _logger.LogOperation("SelectedSurfaceHandlesUpdated", $"Stored {selectedHandles.Count} surface handle(s)");
                                }
                            }
                        }

                        // Get site from SiteManager (the single source of truth) and create a SiteModel for legacy methods
                        var site = _siteManager.SelectedSite;
                        // Without a selected site, selectedSiteModel stays null and CanExecute is
                        // not set here. The null model is still passed to ProcessBlockLotElements.
                        if (site != null)
                        {
                            selectedSiteModel = new SiteModel
                            {
                                Name = site.Name,
                                ObjectId = site.ObjectId
                            };
                            // CanExecute is set to true only on this path, when a site was found.
                            blockLotElements.CanExecute = true;
                        }

                        // Taken inside the try, so a setup that returns early or throws records no
                        // SetupEnd snapshot.
                        setupProfiler.TakeMemorySnapshot("SetupEnd");
                    }
                    finally
                    {
                        // Dispose in the finally closes the setup profile on every exit from
                        // setup.
                        setupProfiler.Dispose();
                    }

                    // Set the test-run replay context before processing.
                    SetTestRunReplayContextInFileOperations(stage: "3d_checks");

                    // Process block lot elements with full 3D functionality
                    // Suspend edge event processing during these operations as they may trigger
                    // ErasedEdge events that would incorrectly remove edges from our dictionary
                    using (EdgeEventMonitor.SuspendProcessing("GradingFeatureLines3DWork.ProcessBlockLotElements"))
                    {
                        // Passed by ref because the processing stages can replace the
                        // BlockLotElements instance.
                        ProcessBlockLotElements(ref blockLotElements, _geometryProcessor, selectedSiteModel);
                    }

                    // Update the stored blockLotElements
                    _blockLotElementsProcessed = blockLotElements;

                    // Logged on every return from ProcessBlockLotElements, including its early
                    // exits.
                    _logger.LogOperation("RunGradingFeatureLinesFilePreparationChecker", "Completed grading feature lines processing successfully");

                    // Cancellation is checked here to pick between the Cancel and Complete
                    // telemetry outcomes.
                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        runTelemetry.Cancel(
                            stage: "run_3d",
                            message: "3D workflow cancelled during processing.");
                        return;
                    }

                    // Reached whenever no cancellation was requested, even if processing stopped
                    // early on a null graph.
                    runTelemetry.Complete();
                }
                catch (Exception ex)
                {
                    // Telemetry records the failure before logging, and the rethrow keeps the
                    // original stack for the caller.
                    runTelemetry.Fail(ex, "run_3d");
                    _logger.LogError("RunGradingFeatureLinesOperations.Error", "Failed to run grading feature lines operations", ex);
                    // The using blocks still dispose the telemetry and cancellation scopes as the
                    // exception leaves.
                    throw;
                }
            }
        }

        /// <summary>
        /// Pulls fully-enclosed duplicate edges out of <c>LotLines.Item1</c> and parks
        /// them in <see cref="_fullyEnclosedOverlapEdges"/>, capturing their duplicate
        /// endpoints while the graph still holds every element. The intermediate
        /// graph checkpoints run against the cleaned list.
        /// </summary>
        private void QuarantineFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            // The null-conditional chain tolerates null elements, missing lot lines and a null
            // edge list.
            var lotLines = blockLotElements?.LotLines;
            var edges = lotLines?.Item1;
            if (edges == null || edges.Count == 0)
            {
                // An empty or missing list leaves both the field and LotLines untouched.
                return;
            }

            // Presized to the full count, because most edges are usually kept.
            var keep = new List<GeometryWrapperBase>(edges.Count);
            var quarantined = new List<GeometryWrapperBase>();
            // Only EdgeWrapperBase instances flagged FullyEnclosed are parked, and wrappers of any
            // other type stay in the list.
            foreach (var wrapper in edges)
            {
                if (wrapper is EdgeWrapperBase e && e.FullyEnclosed)
                {
                    quarantined.Add(wrapper);
                }
                else
                {
                    keep.Add(wrapper);
                }
            }

            // With nothing to quarantine, LotLines is not rewritten and no endpoint index is
            // captured.
            if (quarantined.Count == 0)
            {
                return;
            }

            // Appended rather than replaced. The field is emptied at the start of
            // ProcessBlockLotElements and after a successful restore.
            _fullyEnclosedOverlapEdges.AddRange(quarantined);

            // Capture their duplicate endpoints while the full graph is still intact.
            var endpointIndex = FullyEnclosedEndpointIndex.Capture(quarantined);

            // LotLines is a nullable struct, so Value yields a copy. SetGeometry changes that
            // copy, and the assignment below writes it back.
            var modified = lotLines.Value;
            modified.SetGeometry(keep);
            // Without this write-back, the removal would exist only in the local copy.
            blockLotElements.LotLines = modified;

            // The handle list identifies exactly which edges are missing from the graph
            // checkpoints until the restore.
            _logger.LogOperation(
                "QuarantineFullyEnclosedOverlapEdges",
                "Removed fully-enclosed duplicates from the lot-line list until report build",
                new Dictionary<string, object>
                {
                    ["QuarantinedCount"] = quarantined.Count,
                    ["RemainingCount"] = keep.Count,
                    ["QuarantinedHandles"] = string.Join(",", quarantined.OfType<EdgeWrapperBase>().Select(e => e.HandleId)),
                    ["DuplicateEndpointsIndexed"] = endpointIndex.Count
                });
        }

        /// <summary>
        /// Re-attaches the fully-enclosed duplicates parked by
        /// <see cref="QuarantineFullyEnclosedOverlapEdges"/> back into the lot list so
        /// their overlap issue reaches the report. Runs just before the final
        /// highlight phase and skips any wrapper already present.
        /// </summary>
        private void RestoreFullyEnclosedOverlapEdges(ref BlockLotElements blockLotElements)
        {
            // Nothing was parked, so there is nothing to restore.
            if (_fullyEnclosedOverlapEdges.Count == 0)
            {
                return;
            }

            // If the lot lines have disappeared, the method returns without clearing the field.
            // The parked edges then stay there until the next ProcessBlockLotElements clears them.
            var lotLines = blockLotElements?.LotLines;
            var edges = lotLines?.Item1;
            if (edges == null)
            {
                // Returning here also skips the log, so the remaining parked edges leave no trace
                // in it.
                return;
            }

            // Counts only the wrappers actually added. Those already present or null are not
            // counted.
            var restored = 0;
            // Walks the parked edges in the order in which they were quarantined.
            foreach (var wrapper in _fullyEnclosedOverlapEdges)
            {
                // Contains uses the wrappers' Equals, so an edge that some stage has already put
                // back is not added twice.
                if (wrapper == null || edges.Contains(wrapper))
                {
                    continue;
                }
                // Adds to the existing Item1 list in place, and that same list is handed to
                // SetGeometry below.
                edges.Add(wrapper);
                restored++;
            }

            // As in the quarantine, Value is a struct copy, so the geometry is set on the copy and
            // then assigned back.
            var modified = lotLines.Value;
            modified.SetGeometry(edges);
            blockLotElements.LotLines = modified;

            _logger.LogOperation(
                "RestoreFullyEnclosedOverlapEdges",
                "Re-attached fully-enclosed duplicates so their overlap issue reaches the report",
                new Dictionary<string, object>
                {
                    ["RestoredCount"] = restored,
                    ["TotalCount"] = edges.Count
                });

            // Clearing afterwards means a second call does nothing and ApproveGraphOrCancel no
            // longer adds these edges as a separate overlap source.
            _fullyEnclosedOverlapEdges.Clear();
        }

        /// <summary>
        /// Review checkpoint at graph-topology changes. Emits a
        /// <see cref="GraphVisualizationData"/> payload tagged with the given
        /// stage and waits for the visualizer UI. Callers should treat a
        /// <c>false</c> return as "abort the current process" and exit without
        /// writing JSON output. Returns false for a null graph and true when
        /// <see cref="GraphApprovalGate.IsEnabled"/> is false.
        /// </summary>
        /// <param name="graph">Graph wrapper from the just-completed pass.</param>
        /// <param name="stage">Stage label to send to the visualizer UI (e.g. "Initial adjacency").</param>
        /// <param name="previousSteps">Stage labels of operations already applied (for the summary panel).</param>
        /// <returns>True if the run should continue, false to abort.</returns>
        private bool ApproveGraphOrCancel(GraphWrapper graph, ref BlockLotElements blockLotElements, string stage, params string[] previousSteps)
        {
            // A null graph counts as an abort, so the caller returns without exporting.
            if (graph == null)
            {
                return false;
            }
            // With the gate disabled, no payload is built and the run continues at once.
            if (!GraphApprovalGate.IsEnabled)
            {
                return true;
            }

            // Use the snapshot builder once lot lines exist; otherwise fall back to
            // the graph-only visualization data.
            var data = blockLotElements?.LotLines is not null
                ? GraphVisualizationSnapshotService.BuildSnapshot(graph, stage, "3D", previousSteps)
                : graph.ToVisualizationData(stage, "3D", previousSteps);

            // Attach validated node hangs from the lot lines.
            if (blockLotElements?.LotLines is not null)
            {
                // Uses Value.Item1 directly, which the null check above makes safe.
                GraphVisualizationSnapshotService.EnrichWithValidatedNodeHangs(
                    data,
                    blockLotElements.LotLines.Value.Item1);
            }

            // Parked duplicates come first, because they are no longer in the lot list. Lot-line
            // edges follow only if they have at least one overlapping segment. Example: 2 parked
            // edges and 3 overlapping out of 10 lot lines give 5 source edges.
            var overlapSource = new List<EdgeWrapperBase>();
            overlapSource.AddRange(_fullyEnclosedOverlapEdges.OfType<EdgeWrapperBase>());
            var lotLineEdges = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>();
            if (lotLineEdges != null)
            {
                overlapSource.AddRange(lotLineEdges.Where(e => e?.OverlappingSegments != null && e.OverlappingSegments.Count > 0));
            }
            // Overlap highlights are collected only when at least one source edge exists.
            if (overlapSource.Count > 0)
            {
                GraphWrapperVisualizationExtensions.CollectOverlapHighlightsFromEdges(overlapSource, data);
            }

            // Append context-layer edges so the canvas shows every layer the run uses.
            GraphVisualizationSnapshotService.AppendContextLayerEdges(data, blockLotElements);

            // Only Cancelled stops the run, and any other result lets it continue.
            var result = _graphApprovalGate.RequestApproval(data);
            if (result == GraphApprovalResult.Cancelled)
            {
                // Signals cancellation through ChecksCancellation with the reason
                // "graph-approval", the same channel whose IsCancellationRequested the later
                // stages and the caller poll.
                ChecksCancellation.Cancel("graph-approval");
                _logger.LogOperation(
                    "ProcessBlockLotElements.GraphApprovalCancelled",
                    "User cancelled graph approval at stage: " + stage);
                // The caller sees false and returns before any JSON export.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Process block lot elements for 3D operations
        /// </summary>
        /// <param name="blockLotElements">Block lot elements to process</param>
        /// <param name="geometryProcessor">Geometry processor containing corridors for deferred processing</param>
        /// <param name="selectedSiteModel">Selected site model for operations</param>
        public override void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryProcessor, SiteModel selectedSiteModel)
        {
            // The profiler is disposed when the method exits, after the finally has saved its CSV.
            using var profiler = new WorkflowProfiler("GradingFeatureLines3D", ProcessType.LineWork3D);
            // Edges left quarantined by an earlier run that ended before restore are dropped.
            _fullyEnclosedOverlapEdges.Clear();
            // Any exception from the stages below is snapshotted, logged and rethrown, and the
            // report CSV is saved in every case.
            try
            {
                profiler.TakeMemorySnapshot("BeforeProcessing");
                SendAndYieldProgress(WebSocketTask.Linework3DStarted.Name, 5);
                // Cancellation before any work returns with the elements untouched.
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Prepare all data needed
                if (blockLotElements == null)
                {
                    // Thrown inside the try, so it is logged with an Error snapshot before it
                    // reaches the caller.
                    throw new ArgumentNullException(nameof(blockLotElements));
                }

                // Get site from SiteManager (the single source of truth)
                var selectedSite = _siteManager.GetSite(selectedSiteModel?.Name);

                // The baseline fingerprints are taken before any stage mutates the elements. The
                // export step compares them with fresh fingerprints to list mutations of protected
                // sources.
                var protectedSourceBaseline = PropertyLineRemediationService.CaptureProtectedSourceFingerprints(blockLotElements);
                // Stays null unless the export step is reached. Only then is it filled and sent
                // with the completion message.
                JObject automationIntegrity = null;

                // Every later stage reads LotLines.Value, so a missing value fails the run at this
                // point.
                if (!blockLotElements.LotLines.HasValue)
                {
                    throw new InvalidOperationException("LotLines must be initialized before running the 3D grading workflow.");
                }

                // Highlight overlaps on the lot lines, then the cross-layer overlaps,
                // then park the fully-enclosed duplicates until the final highlight.
                using (profiler.StartOperation("HighlightOverlaps"))
                {
                    // Overlaps are highlighted on a struct copy, which is written back before the
                    // cross-layer pass reads the elements.
                    var modifiedLotLines = blockLotElements.LotLines.Value;
                    _validationService.HighlightErrors(ref modifiedLotLines, ProcessType.Overlaps, false, _errorHandler);
                    blockLotElements.LotLines = modifiedLotLines;
                    HighlightCrossLayerLotLineOverlaps(ref blockLotElements, displayFlags: false);
                    // Quarantine runs last in this block, after both overlap passes have processed
                    // the full lot list.
                    QuarantineFullyEnclosedOverlapEdges(ref blockLotElements);
                }

                using (profiler.StartOperation("ProcessSplits"))
                {
                    // Splits are processed with the flag false, as in the other calls to this
                    // workflow's processing stages.
                    CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, false);
                }

                // Step 4: Clear existing labels
                _labelManager.ClearLabels();

                // Crossings are split before the exclusion trim, so the trimmer sees the shared
                // boundary nodes.
                using (profiler.StartOperation("SplitLotLinesAndBoundariesAtCrossings"))
                {
                    // Give every lot-line x boundary crossing a shared node that carries
                    // the boundary's elevation.
                    LotLineBoundaryCrossingSplitter.Result sitecrossings =
                        LotLineBoundaryCrossingSplitter.Run(blockLotElements);
                    // The structured log carries the full crossing statistics, and the profiler
                    // records below copy most of them as counters.
                    _logger.LogOperation(
                        "SplitLotLinesAndBoundariesAtCrossings",
                        "Gave every lot-line x boundary crossing a shared node carrying the boundary's elevation",
                        new Dictionary<string, object>
                        {
                            ["Crossings"] = sitecrossings.Crossings,
                            ["LotLineNodesInserted"] = sitecrossings.LotLineNodesInserted,
                            ["LotLineNodesInsertedOnArcs"] = sitecrossings.LotLineNodesInsertedOnArcs,
                            ["BoundaryNodesInserted"] = sitecrossings.BoundaryNodesInserted,
                            ["AlreadyANode"] = sitecrossings.AlreadyANode,
                            ["SplitRefusedOnSubEdge"] = sitecrossings.SplitRefusedOnSubEdge,
                            ["CrossingsNotOnWrapper"] = sitecrossings.CrossingsNotOnWrapper,
                            ["RefusedOnProtectedContainer"] = sitecrossings.RefusedOnProtectedContainer,
                            ["BoundaryPiPointsInserted"] = sitecrossings.BoundaryPiPointsInserted,
                            ["BoundaryPiPointsAlreadyPresent"] = sitecrossings.BoundaryPiPointsAlreadyPresent,
                            ["BoundariesWithoutFeatureLine"] = sitecrossings.BoundariesWithoutFeatureLine,
                            ["BoundaryElevationDisagreements"] = sitecrossings.BoundaryElevationDisagreements,
                            ["CrossingsWithoutElevation"] = sitecrossings.CrossingsWithoutElevation,
                            ["IntersectionsRecordedOnLotLines"] = sitecrossings.IntersectionsRecordedOnLotLines,
                            ["BoundaryChainsRedraped"] = sitecrossings.BoundaryChainsRedraped,
                            ["BoundaryNodesFromRedrape"] = sitecrossings.BoundaryNodesFromRedrape,
                            ["BoundaryCrossingsMissingAfterRedrape"] = sitecrossings.BoundaryCrossingsMissingAfterRedrape,
                            ["Detail"] = string.Join(",", sitecrossings.Detail ?? new List<string>())
                        });
                    // The counters end up in the report CSV saved in the finally.
                    profiler.RecordCount("Crossings.Found", sitecrossings.Crossings);
                    profiler.RecordCount("Crossings.LotLineNodesInserted", sitecrossings.LotLineNodesInserted);
                    profiler.RecordCount("Crossings.LotLineNodesInsertedOnArcs", sitecrossings.LotLineNodesInsertedOnArcs);
                    profiler.RecordCount("Crossings.BoundaryNodesInserted", sitecrossings.BoundaryNodesInserted);
                    profiler.RecordCount("Crossings.AlreadyANode", sitecrossings.AlreadyANode);
                    profiler.RecordCount("Crossings.BoundaryPiPointsInserted", sitecrossings.BoundaryPiPointsInserted);
                    profiler.RecordCount("Crossings.BoundaryPiPointsAlreadyPresent", sitecrossings.BoundaryPiPointsAlreadyPresent);
                    profiler.RecordCount("Crossings.BoundariesWithoutFeatureLine", sitecrossings.BoundariesWithoutFeatureLine);
                    profiler.RecordCount("Crossings.BoundaryElevationDisagreements", sitecrossings.BoundaryElevationDisagreements);
                    profiler.RecordCount("Crossings.CrossingsWithoutElevation", sitecrossings.CrossingsWithoutElevation);
                    profiler.RecordCount("Crossings.IntersectionsRecordedOnLotLines", sitecrossings.IntersectionsRecordedOnLotLines);
                    profiler.RecordCount("Crossings.BoundariesWithZeroElevationVertex", sitecrossings.BoundariesWithZeroElevationVertex);
                    profiler.RecordCount("Crossings.BoundaryZeroElevationVertices", sitecrossings.BoundaryZeroElevationVertices);
                    profiler.RecordCount("Crossings.BoundaryPiPointsInsertedAtZero", sitecrossings.BoundaryPiPointsInsertedAtZero);
                    profiler.RecordCount("Crossings.BoundaryPiPointsLandedAtZero", sitecrossings.BoundaryPiPointsLandedAtZero);
                    profiler.RecordCount("Crossings.BoundaryPiPointsWithElevationDrift", sitecrossings.BoundaryPiPointsWithElevationDrift);
                    profiler.RecordCount("Crossings.BoundaryPiPointsElevationRepaired", sitecrossings.BoundaryPiPointsElevationRepaired);
                    profiler.RecordCount("Crossings.BoundaryPiPointsElevationRepairFailed", sitecrossings.BoundaryPiPointsElevationRepairFailed);
                    profiler.RecordCount("Crossings.BoundaryPiPointsNotLanded", sitecrossings.BoundaryPiPointsNotLanded);
                    // Null detail lists are treated as empty, so each of the three loops records
                    // nothing rather than throwing.
                    foreach (string boundaryaudit in sitecrossings.BoundaryElevationAudit
                        ?? new List<string>())
                    {
                        profiler.RecordDetail("Crossings.BoundaryElevationAudit", boundaryaudit);
                    }
                    foreach (string pushdetail in sitecrossings.InsertedPiPointDetail
                        ?? new List<string>())
                    {
                        profiler.RecordDetail("Crossings.InsertedPiPoint", pushdetail);
                    }
                    foreach (string disagreement in sitecrossings.ElevationDisagreementDetail
                        ?? new List<string>())
                    {
                        profiler.RecordDetail("Crossings.ElevationDisagreement", disagreement);
                    }
                }

                using (profiler.StartOperation("TrimLotLinesAtBoundaryExclusions"))
                {
                    // Cut out the lot-line stretches outside the grading limit or inside
                    // ponds and exclusion areas.
                    LotLineBoundaryExclusionTrimmer.Result excludedboundarytrim =
                        LotLineBoundaryExclusionTrimmer.Run(ref blockLotElements);
                    // The trimmer takes the elements by ref and may replace them. Its handle lists
                    // are joined with spaces or commas for the log.
                    _logger.LogOperation(
                        "TrimLotLinesAtBoundaryExclusions",
                        "Cut out the lot-line stretches that will not be graded",
                        new Dictionary<string, object>
                        {
                            ["GradingLimitRings"] = excludedboundarytrim.GradingLimitRings,
                            ["PondRings"] = excludedboundarytrim.PondRings,
                            ["ExclusionRings"] = excludedboundarytrim.ExclusionRings,
                            ["LotLinesRemoved"] = excludedboundarytrim.LotLinesRemoved,
                            ["LotLinesTrimmed"] = excludedboundarytrim.LotLinesTrimmed,
                            ["SegmentsExcludedInsidePond"] = excludedboundarytrim.SegmentsExcludedInsidePond,
                            ["SegmentsExcludedOutsideGradingLimit"] = excludedboundarytrim.SegmentsExcludedOutsideGradingLimit,
                            ["SegmentsExcludedInsideExclusion"] = excludedboundarytrim.SegmentsExcludedInsideExclusion,
                            ["SegmentsExcludedCoincidentWithBoundary"] = excludedboundarytrim.SegmentsExcludedCoincidentWithBoundary,
                            ["SegmentsExcludedAsBracketedDrift"] = excludedboundarytrim.SegmentsExcludedAsBracketedDrift,
                            ["CoincidenceWorstDistance"] = excludedboundarytrim.CoincidenceWorstDistance,
                            ["LotLinesSplit"] = excludedboundarytrim.LotLinesSplit,
                            ["PiecesCreated"] = excludedboundarytrim.PiecesCreated,
                            ["SplitHandles"] = string.Join(" ", excludedboundarytrim.SplitHandles),
                            ["InteriorChunksKept"] = excludedboundarytrim.InteriorChunksKept,
                            ["InteriorChunkHandles"] = string.Join(",", excludedboundarytrim.InteriorChunkHandles),
                            ["NearBoundaryHandles"] = string.Join(",", excludedboundarytrim.NearBoundaryHandles),
                            ["RemovedHandles"] = string.Join(",", excludedboundarytrim.RemovedHandles),
                            ["TrimmedHandles"] = string.Join(",", excludedboundarytrim.TrimmedHandles)
                        });
                    profiler.RecordCount("Trim.GradingLimitRings", excludedboundarytrim.GradingLimitRings);
                    profiler.RecordCount("Trim.PondRings", excludedboundarytrim.PondRings);
                    profiler.RecordCount("Trim.ExclusionRings", excludedboundarytrim.ExclusionRings);
                    profiler.RecordCount("Trim.LotLinesRemoved", excludedboundarytrim.LotLinesRemoved);
                    profiler.RecordCount("Trim.LotLinesTrimmed", excludedboundarytrim.LotLinesTrimmed);
                    profiler.RecordCount("Trim.LotLinesSplit", excludedboundarytrim.LotLinesSplit);
                    profiler.RecordCount("Trim.PiecesCreated", excludedboundarytrim.PiecesCreated);
                    profiler.RecordCount("Trim.InteriorChunksKept", excludedboundarytrim.InteriorChunksKept);
                    profiler.RecordCount("Trim.SegmentsExcludedInsidePond", excludedboundarytrim.SegmentsExcludedInsidePond);
                    profiler.RecordCount("Trim.SegmentsExcludedOutsideGradingLimit", excludedboundarytrim.SegmentsExcludedOutsideGradingLimit);
                    profiler.RecordCount("Trim.SegmentsExcludedInsideExclusion", excludedboundarytrim.SegmentsExcludedInsideExclusion);
                    profiler.RecordCount("Trim.SegmentsExcludedCoincidentWithBoundary", excludedboundarytrim.SegmentsExcludedCoincidentWithBoundary);
                    profiler.RecordCount("Trim.SegmentsExcludedAsBracketedDrift", excludedboundarytrim.SegmentsExcludedAsBracketedDrift);
                    // Recorded as a metric rather than a count, because the worst coincidence
                    // distance is a measured value, not a tally.
                    profiler.RecordMetric("Trim.CoincidenceWorstDistance", excludedboundarytrim.CoincidenceWorstDistance);
                    profiler.RecordCount("Trim.RingsArcSampled", excludedboundarytrim.RingsArcSampled);
                    profiler.RecordCount("Trim.RingsFromNodeChain", excludedboundarytrim.RingsFromNodeChain);
                    profiler.RecordCount("Trim.RingPointsTotal", excludedboundarytrim.RingPointsTotal);
                }

                // Reports 10 percent after splitting and trimming and before the first adjacency
                // is computed.
                SendAndYieldProgress("Process Splits", 10);
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Record timing for node adjacency computation
                using (profiler.StartOperation("ComputeNodeAdjacency"))
                {
                    // A null graph ends the method quietly. Nothing is exported, and the caller
                    // may still record the run as complete.
                    var graph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    LogNullCheck(blockLotElements);
                    if (graph == null)
                    {
                        return;
                    }
                    // The stage labels tell the visualizer what has already been applied when this
                    // checkpoint shows the graph.
                    if (!ApproveGraphOrCancel(graph, ref blockLotElements, "Initial adjacency", "Highlight overlaps", "Split edges at crossings"))
                    {
                        return;
                    }
                }

                // Counts the edges after adjacency, since ComputeNodeAdjacency takes the elements
                // by ref.
                profiler.RecordCount("NodeAdjacency", blockLotElements.LotLines?.Item1?.Count ?? 0);
                _labelManager.ClearErasedLabels();

                SendAndYieldProgress("Process Feature Lines", 15);

                // Create the feature line style and apply its priority.
                FeatureLineUtils.CreateFeatureLineStyle();
                FeatureLineUtils.ApplyFeatureLineStylePriority();

                // The edge count before feature lines is compared with countFeature below.
                // Example: 120 before and 124 after triggers a recompute, and 120 and 120 skip it
                // even if edges were swapped one for one.
                int countLotLine = blockLotElements.LotLines?.Item1?.Count ?? 0;

                // A ref parameter cannot be captured in a lambda, so the elements go through a
                // local and are assigned back after the profiled operation.
                var localBlockLotElements = blockLotElements;
                profiler.ProfileOperation("ProcessFeatureLines", () =>
                {
                    // The handler is used twice. Handle selects the operation and ExecuteAction
                    // runs it, first gathering all feature lines and then creating them.
                    var featureLinesHandler = new FeatureLinesHandler(localBlockLotElements, selectedSite, _siteManager);
                    featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                    featureLinesHandler.ExecuteAction();
                    featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                    featureLinesHandler.ExecuteAction();
                    // The handler may hand back a different instance, and this line adopts it.
                    localBlockLotElements = featureLinesHandler.BlockLotElements;
                });
                // Copies the handler's result back into the ref parameter.
                blockLotElements = localBlockLotElements;

                // Stamp the lot-line feature line style after the whole pass.
                FeatureLineUtils.StampLotLineFeatureLineStyle(blockLotElements);
                // countFeature is taken after the style stamp and drives the recompute decision
                // below.
                int countFeature = blockLotElements?.LotLines?.Item1?.Count ?? 0;

                profiler.RecordCount("FeatureLines", blockLotElements?.LotLines?.Item1?.Count ?? 0);
                LogNullCheck(blockLotElements);

                SendAndYieldProgress("Process Feature Lines", 20);
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Step 7: Recompute node adjacency after feature line-related operations
                // (Feature line processing may add or remove feature lines, changing the surface graph)
                using (profiler.StartOperation("RecomputeNodeAdjacency"))
                {
                    // Selective recomputation - only recalculate if feature lines were actually changed
                    // This optimization avoids performance-intensive recomputation when feature line processing made no changes
                    if (countLotLine != countFeature)
                    {
                        // Only a change in the count triggers the recompute and the "After feature
                        // lines" checkpoint.
                        _logger.LogOperation("RecomputeNodeAdjacency", $"Recomputing node adjacency - edge count changed from {countLotLine} to {countFeature}");
                        // Add null check to ensure node adjacency computation wasn't cancelled
                        var finalGraph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                        if (finalGraph == null)
                        {
                            _logger.LogOperation("ProcessBlockLotElements.CancellationDetected", "Final node adjacency computation was cancelled. Exiting process.");
                            return;
                        }
                        // This checkpoint appears only when the recompute ran, so a run whose
                        // count did not change goes from the initial checkpoint straight to the
                        // final one.
                        if (!ApproveGraphOrCancel(finalGraph, ref blockLotElements, "After feature lines", "Initial adjacency", "Process feature lines"))
                        {
                            return;
                        }
                    }
                    else
                    {
                        _logger.LogOperation("RecomputeNodeAdjacency", "Skipping node adjacency recomputation - no edges added/removed by feature line processing");
                    }
                }

                // Collect extension data for the dangling node ends.
                using (profiler.StartOperation("CollectExtensionDataForNodes"))
                {
                    // The average limit is computed first and then handed to the collection
                    // handler through its property.
                    var avgRoadHandler = new ComputeExtensionAverageHandler(blockLotElements, _projectionElements);
                    avgRoadHandler.ExecuteAction();
                    double averageLimit = avgRoadHandler.ExtensionAverageLimit;

                    new CollectExtensionDataHandler(blockLotElements, _projectionElements)
                    {
                        ExtensionAverageLimit = averageLimit
                    }.ExecuteAction();
                }
                SendAndYieldProgress("Extension Data Collected", 22);

                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Step 8: Highlight overlap and node errors
                if (blockLotElements != null && blockLotElements.LotLines.HasValue)
                {
                    using (profiler.StartOperation("HighlightNodeErrors"))
                    {
                        // Overlaps and then node errors are highlighted on the same copy, which is
                        // written back once.
                        var modifiedLotLines = blockLotElements.LotLines.Value;
                        SendAndYieldProgress("Detecting Overlaps", 23, "Checking for overlapping edges...");
                        _validationService.HighlightErrors(ref modifiedLotLines, ProcessType.Overlaps, false, _errorHandler);
                        SendAndYieldProgress("Detecting Node Errors", 24, "Checking node adjacency...");
                        _validationService.HighlightErrors(ref modifiedLotLines, ProcessType.Nodes, false, _errorHandler);
                        blockLotElements.LotLines = modifiedLotLines;
                    }
                }
                SendAndYieldProgress("Highlight Errors", 25);

                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Step 6b: Collect elevations for curbs, RW, EOP, and CL BEFORE extending naked nodes
                // Skip if corridors were processed - they provide elevations from corridor feature lines
                using (profiler.StartOperation("CollectCurbRwEopElevations"))
                {
                    // When the geometry processor reports processed corridors, the road elevation
                    // collection is skipped.
                    if (_geometryProcessor?.HasProcessedCorridors ?? false)
                    {
                        _logger.LogOperation("Step6b.CollectElevations.Skipped", "Skipping elevation collection - corridors were processed, elevations should come from corridor feature lines");
                    }
                    else
                    {
                        try
                        {
                            // Progress moves from 26 to 27 percent around the collection whether
                            // it succeeds or fails.
                            SendAndYieldProgress("Step 6b - Collecting Road Elevations", 26,
                                "Collecting elevations for curbs, right of ways, EOP, and road center line (CL)");

                            if (ChecksCancellation.IsCancellationRequested())
                            {
                                return;
                            }

                            _logger.LogOperation("Step6b.CollectElevations.Start", "Starting elevation collection for curbs, RW, EOP, and CL (before naked-node extension)");

                            var siteForElevations = _siteManager.GetSite(selectedSiteModel?.Name);
                            // The boolean only chooses the message and the log entry, and the run
                            // continues either way.
                            if (CheckExtensionsElevationsGradingCommand.CollectCurbRwEopElevations(ref blockLotElements, _projectionElements, siteForElevations, _siteManager))
                            {
                                SendAndYieldProgress("Step 6b - Road Elevations Collected", 27,
                                    "Elevations collected for curbs, right of ways, EOP, and road center line (CL)");
                                _logger.LogOperation("Step6b.CollectElevations.Success", "Completed elevation collection for curbs, RW, EOP, and CL");
                            }
                            else
                            {
                                SendAndYieldProgress("Step 6b - Road Elevations Collection Failed", 27,
                                    "Elevation collection failed for curbs, right of ways, EOP, and road center line (CL)");
                                _logger.LogOperation("Step6b.CollectElevations.Failed", "Elevation collection failed for curbs, RW, EOP, and CL");
                            }

                            if (ChecksCancellation.IsCancellationRequested())
                            {
                                return;
                            }

                            // The road-layer entries of the dictionary are refreshed after
                            // collection, so the later export reflects any elevation changes.
                            CheckExtensionsElevationsGradingCommand.RefreshRoadLayerBlockLotObjectsDict(blockLotElements, _blockLotObjectsDict);
                            LogNullCheck(blockLotElements);
                        }
                        catch (Exception ex) when (!(ex is StackOverflowException || ex is AccessViolationException || ex is System.Threading.ThreadAbortException || ex is OutOfMemoryException))
                        {
                            // The filter on this catch lets stack overflow, access violation,
                            // thread abort and out-of-memory exceptions propagate. Every other
                            // error is logged, and the run goes on.
                            _logger.LogError("Step6b.CollectElevations.Error", "Failed while collecting elevations for curbs, RW, EOP, and CL", ex);
                            // Continue execution - elevation collection isn't critical for the workflow
                        }
                    }
                }

                // The elevation sync runs before the crossing removal, so the removal can tell
                // which road edges carry an elevation.
                using (profiler.StartOperation("SyncLotLineElevationsAtRoadEdges"))
                {
                    // Give every lot-line node on a road edge that edge's elevation.
                    LotLineRoadEdgeElevationSync.Result sitesync =
                        LotLineRoadEdgeElevationSync.Run(blockLotElements);
                    _logger.LogOperation(
                        "SyncLotLineElevationsAtRoadEdges",
                        "Gave every lot-line node on a road edge that edge's elevation",
                        new Dictionary<string, object>
                        {
                            ["NodesOnRoadEdge"] = sitesync.NodesOnRoadEdge,
                            ["NodesElevated"] = sitesync.NodesElevated,
                            ["NodesAlreadyAgreed"] = sitesync.NodesAlreadyAgreed,
                            ["RoadEdgesWithoutElevation"] = sitesync.RoadEdgesWithoutElevation,
                            ["NodesWithoutElevationMarked"] = sitesync.NodesWithoutElevationMarked,
                            ["ElevationsOverwritten"] = sitesync.ElevationsOverwritten,
                            ["AmbiguousNodes"] = sitesync.AmbiguousNodes,
                            ["Detail"] = string.Join(",", sitesync.Detail ?? new List<string>())
                        });

                    // Take back the lot-line splits at road edges that carry no elevation.
                    RoadEdgeCrossingNodeRemover.Result rec =
                        RoadEdgeCrossingNodeRemover.Run(blockLotElements);
                    // The removal counts refusals by reason (protected container, pairing
                    // mismatch, geometry), and these show which splits stayed in place.
                    _logger.LogOperation(
                        "RemoveFlatRoadEdgeCrossings",
                        "Took back the lot-line splits at road edges that carry no elevation",
                        new Dictionary<string, object>
                        {
                            ["NodesRemoved"] = rec.NodesRemoved,
                            ["RefusedOnProtectedContainer"] = rec.RefusedOnProtectedContainer,
                            ["RefusedOnPairingMismatch"] = rec.RefusedOnPairingMismatch,
                            ["RefusedOnGeometry"] = rec.RefusedOnGeometry,
                            ["Detail"] = string.Join(",", rec.Detail ?? new List<string>())
                        });
                }

                // Step 7: Extend naked nodes to road edges and add PI points (after all elevation collection)
                // Skip extension and PI point addition if shutdown requested
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                using (profiler.StartOperation("ExtendNakedNodes"))
                {
                    // Reset pending road-element splits before the extension handler runs;
                    // the ones it requests are applied after corridor processing.
                    ExtendAndGetElevationHandler.ClearPendingRoadElementSplits();

                    // Collect extension data again for the extension handler below.
                    var avgRoadHandler = new ComputeExtensionAverageHandler(blockLotElements, _projectionElements);
                    avgRoadHandler.ExecuteAction();
                    double averageLimit = avgRoadHandler.ExtensionAverageLimit;

                    new CollectExtensionDataHandler(blockLotElements, _projectionElements)
                    {
                        ExtensionAverageLimit = averageLimit
                    }.ExecuteAction();

                    // Step 7: Extend naked nodes to road edges.
                    var extendNakedNodesHandler = new ExtendAndGetElevationHandler(blockLotElements, _projectionElements, shouldPrint: false)
                    {
                        ExtensionAverageLimit = averageLimit
                    };
                    // The extension handler may replace the elements, and the next line adopts its
                    // result.
                    extendNakedNodesHandler.ExecuteAction();
                    blockLotElements = extendNakedNodesHandler.BlockLotElements;
                }

                LogNullCheck(blockLotElements);

                SendAndYieldProgress("Extend Naked Nodes", 30);
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // The local is reused for the same reason as before: ref parameters cannot be
                // captured by the lambda.
                localBlockLotElements = blockLotElements;
                profiler.ProfileOperation("AddPiPoints", () =>
                {
                    // Get site from SiteManager for PI point addition operations
                    var siteForPiPoints = _siteManager.GetSite(selectedSiteModel?.Name);

                    // Use the first road surface for elevation calculation in PI points
                    var singleRoadSurface = _projectionElements?.Roads.Item1?
                        .OfType<SurfaceWrapper>()
                        .FirstOrDefault(s => s != null && !s.ObjectId.IsNull);
                    if (singleRoadSurface != null)
                    {
                        // A blank layer name falls back to the surface name and then to
                        // "UnnamedSurface". This label is used only for the messages.
                        var surfaceLayerName = string.IsNullOrWhiteSpace(singleRoadSurface.LayerName)
                            ? singleRoadSurface.Surface.Name ?? "UnnamedSurface"
                            : singleRoadSurface.LayerName;

                        SendAndYieldProgress("Step 8 - Adding PI Points", 40, $"Using surface '{surfaceLayerName}' for PI points");
                        if (ChecksCancellation.IsCancellationRequested())
                        {
                            // This return leaves only the lambda. The method then assigns the
                            // local back and reaches its next cancellation check.
                            return;
                        }

                        _logger.LogOperation("Step8.AddPiPoints.Start", "Adding PI points using surface: " + surfaceLayerName);
                        // Pass addPiPoints: true to add PI points
                        var piPointsHandler = new FeatureLinesHandler(localBlockLotElements, singleRoadSurface, siteForPiPoints, true);
                        piPointsHandler.Handle(FeatureLineProcessType.AddPiPoints);
                        piPointsHandler.ExecuteAction();
                        localBlockLotElements = piPointsHandler.BlockLotElements;

                        SendAndYieldProgress("Step 8 - PI Points Added", 50, $"PI points added using surface: {surfaceLayerName}");
                        if (ChecksCancellation.IsCancellationRequested())
                        {
                            return;
                        }

                        _logger.LogOperation("Step8.AddPiPoints.Success", "Added PI points using surface: " + surfaceLayerName);
                        LogNullCheck(localBlockLotElements);
                    }
                });
                // Adopts whatever the PI step produced, or the unchanged elements when it was
                // skipped.
                blockLotElements = localBlockLotElements;

                // Step 9: Final node adjacency after extensions and PI points
                GraphWrapper graphFinal = null;
                using (profiler.StartOperation("FinalNodeAdjacency"))
                {
                    _logger.LogOperation("Step9.RecomputeNodeAdjacency", "Recomputing node adjacency after extensions and PI points");
                    // Always recomputed at this point, because extensions and PI points change the
                    // graph regardless of the edge count.
                    var finalGraph = _validationService.ComputeNodeAdjacency(ref blockLotElements);
                    graphFinal = finalGraph;
                    LogNullCheck(blockLotElements);
                    if (finalGraph == null)
                    {
                        return;
                    }
                    // The previous-steps list records every stage since the last checkpoint, for
                    // the visualizer's summary panel.
                    if (!ApproveGraphOrCancel(finalGraph, ref blockLotElements, "Final adjacency", "After feature lines", "Collect extension data", "Highlight node errors", "Process extensions", "Process elevations", "Add PI points"))
                    {
                        return;
                    }
                }
                SendAndYieldProgress("Step 9 - Node Adjacency Recomputed", 80, "Node adjacency recomputed after extensions and PI points");
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Restore the pruned fully-enclosed duplicates before the final
                // highlight so their overlap issue gets tagged, attached to the
                // report snapshot, and presented in the report dialog.
                RestoreFullyEnclosedOverlapEdges(ref blockLotElements);

                // Step 10: Highlight all errors
                using (profiler.StartOperation("HighlightAllErrors"))
                {
                    // Labels are cleared, so the final highlight draws a fresh set.
                    _labelManager.ClearLabels();
                    if (blockLotElements.LotLines.HasValue)
                    {
                        // Attributes are stripped both before and after highlighting, because
                        // highlighting can create them again.
                        var modifiedLot = blockLotElements.LotLines.Value;
                        // Remove ProcessAttributes if FlagId is not "true"
                        RemoveProcessAttributesWithoutFlagId(ref modifiedLot);
                        // Overlap attributes on the restored list are reset before the full
                        // highlight, so the re-attached duplicates are tagged afresh.
                        ResetOverlapAttributesAndOperations(modifiedLot.Item1);
                        // displayFlags is true only in this final pass, while the earlier passes
                        // ran with it false.
                        _errorHandler.HighlightAllErrors(ref modifiedLot, displayFlags: true);
                        // Remove ProcessAttributes after highlighting as well (in case highlighting recreates them)
                        RemoveProcessAttributesWithoutFlagId(ref modifiedLot);
                        blockLotElements.LotLines = modifiedLot;
                    }
                    // Right-of-way overlaps are highlighted separately, with the display flag set
                    // to true.
                    if (blockLotElements.RightOfAways.HasValue)
                    {
                        var modifiedRoW = blockLotElements.RightOfAways.Value;
                        RemoveProcessAttributesWithoutFlagId(ref modifiedRoW);
                        _validationService.HighlightErrors(ref modifiedRoW, ProcessType.RightOfWaysOverlaps, true, _errorHandler);
                        RemoveProcessAttributesWithoutFlagId(ref modifiedRoW);
                        blockLotElements.RightOfAways = modifiedRoW;
                    }
                }
                // The last checkpoint follows, showing the highlighted state before corridors and
                // export.
                LogNullCheck(blockLotElements);

                // Final review checkpoint after error highlighting, before persist.
                if (graphFinal != null && !ApproveGraphOrCancel(graphFinal, ref blockLotElements,
                        "After error highlighting",
                        "After feature lines", "Collect extension data", "Highlight node errors",
                        "Process extensions", "Process elevations", "Add PI points", "Final adjacency"))
                {
                    // Rejecting this checkpoint leaves the highlighting in the drawing but writes
                    // no JSON and shows no report.
                    return;
                }

                // Reports 90 percent before the corridors are processed.
                SendAndYieldProgress("Step 10 - Highlight Errors", 90, "Highlighting all error types");
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                // Step 10.5: Process corridors BEFORE exporting JSON and creating event handlers
                // CRITICAL: Corridor processing MUST complete BEFORE JSON export so that corridor-generated
                // lot line wrappers can be included in the exported block_lot_objects_dict
                if (_geometryProcessor != null)
                {
                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        return;
                    }

                    using (profiler.StartOperation("ProcessDeferredCorridors"))
                    {
                        // Corridors are processed before the export, so the wrappers they generate
                        // are included in the exported dictionary. The second delegate lets the
                        // processor stop on cancellation.
                        _geometryProcessor.ProcessDeferredCorridors(
                            (current, total) =>
                            {
                                // Only update UI every 20 corridors (improves performance)
                                if (current % 20 == 0 || current == total)
                                {
                                    // Maps the corridor progress into the 94 to 100 percent range.
                                    // Example: with 50 corridors, corridor 20 gives 94 + 2 = 96,
                                    // corridor 40 gives 98 and corridor 50 gives 100. A total of
                                    // zero stays at 94.
                                    int progressPercent = total > 0
                                        ? 94 + (int)((6.0 * current) / total)  // 94-100% range
                                        : 94;

                                    SendAndYieldProgress("Process Corridors", progressPercent, $"Corridor {current} of {total}");
                                }
                            },
                            () => ChecksCancellation.IsCancellationRequested()
                        );
                    }
                    // Yields once more, because the throttled callback may not have yielded since
                    // the last update.
                    ProgressUiHelper.YieldToUi();
                    if (ChecksCancellation.IsCancellationRequested())
                    {
                        return;
                    }
                }

                if (_geometryProcessor?.HasProcessedCorridors ?? false)
                {
                    // After corridor processing, the road layers of the elements are synced back
                    // from the dictionary.
                    CheckExtensionsElevationsGradingCommand.SyncBlockLotElementsRoadLayersFromDict(ref blockLotElements, _blockLotObjectsDict);
                }

                using (profiler.StartOperation("ApplyRoadElementSplits"))
                {
                    // Step 10.8: Apply deferred road-element splits requested by the
                    // extension handler, now that corridor processing has completed.
                    var pendingSplits = ExtendAndGetElevationHandler.GetPendingRoadElementSplits();
                    if (pendingSplits.Count > 0)
                    {
                        // The splits are applied first and the road-layer dictionary entries
                        // refreshed afterwards, so the dictionary sees the split geometry.
                        CheckExtensionsElevationsGradingCommand.ApplyPendingRoadElementSplits(ref blockLotElements, pendingSplits, _blockLotObjectsDict);
                        CheckExtensionsElevationsGradingCommand.RefreshRoadLayerBlockLotObjectsDict(blockLotElements, _blockLotObjectsDict);
                    }
                }
                SendAndYieldProgress("Step 10.8 - Road Element Splits", 94);
                // Logs the null check after the splits, before the boundary audit.
                LogNullCheck(blockLotElements);

                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

                using (profiler.StartOperation("AuditBoundaryElevationsFinal"))
                {
                    // Each audit string is stored as a profiler detail for the report CSV.
                    foreach (string audit in LotLineBoundaryCrossingSplitter.AuditBoundaryElevationsFinal(blockLotElements))
                    {
                        profiler.RecordDetail("Boundary.FinalElevationAudit", audit);
                    }
                }

                // Step 10.9: Enforce the lot-line elevation rule before export by clearing
                // elevations on lot-line nodes that are not naked or boundary corners.
                using (profiler.StartOperation("ClearNonNakedLotLineElevations"))
                {
                    try
                    {
                        // The sweep clears elevations on lot-line nodes that are neither naked nor
                        // boundary corners. A failure is logged and does not stop the export.
                        var sweepResult = PiPointsPopulator.ClearNonNakedLotLineElevations(blockLotElements);
                        _logger.LogOperation("Step10.9.ClearNonNakedLotLineElevations", "Enforced the lot-line naked/boundary elevation rule before export", new Dictionary<string, object>
                        {
                            ["NodesCleared"] = sweepResult.NodesCleared,
                            ["FeatureLineVerticesCleared"] = sweepResult.FeatureLineVerticesCleared,
                            ["FeatureLinesWithMixedElevations"] = sweepResult.FeatureLinesWithMixedElevations,
                            ["MixedElevationDetail"] = string.Join(" | ", sweepResult.MixedElevationDetail ?? new List<string>())
                        });
                        profiler.RecordCount("ElevationSweep.NodesCleared", sweepResult.NodesCleared);
                        profiler.RecordCount("ElevationSweep.FeatureLineVerticesCleared", sweepResult.FeatureLineVerticesCleared);
                        profiler.RecordCount("ElevationSweep.FeatureLinesWithMixedElevations", sweepResult.FeatureLinesWithMixedElevations);
                        foreach (string detail in sweepResult.MixedElevationDetail ?? new List<string>())
                        {
                            profiler.RecordDetail("ElevationSweep.MixedElevation", detail);
                        }
                    }
                    catch (Exception ex) when (!(ex is StackOverflowException || ex is AccessViolationException || ex is System.Threading.ThreadAbortException || ex is OutOfMemoryException))
                    {
                        _logger.LogError("Step10.9.ClearNonNakedLotLineElevations.Error", "Failed to enforce the non-naked lot-line elevation rule", ex);
                    }
                    LogNullCheck(blockLotElements);
                }

                // Step 11 & 12: Setup events and export to JSON
                using (profiler.StartOperation("SetupEventsAndExport"))
                {
                    // Compares the fingerprints taken at the start with fresh ones to find the
                    // protected sources that the run mutated.
                    var protectedSourceTransition = LORDETEC.Civil3D.Common.Core.AutomationIntegrityEvidence.Compare(protectedSourceBaseline, LORDETEC.Civil3D.Common.Services.PropertyLineRemediationService.CaptureProtectedSourceFingerprints(blockLotElements));
                    var lotLineTieEvidence = LORDETEC.Civil3D.Common.Services.PropertyLineRemediationService.SummarizeLotLineTies(blockLotElements);
                    // The evidence holds executed and applicable set to true, a mutation list of
                    // handle, role and the differing fields joined with ", ", and a tie list of
                    // role with the expected and completed values.
                    automationIntegrity = new JObject { ["executed"] = true, ["applicable"] = true, ["protectedSourceMutations"] = JArray.FromObject(protectedSourceTransition.Select(mutation => new { handle = mutation.HandleId, role = mutation.Role, fields = string.Join(", ", mutation.Differences) })), ["ties"] = JArray.FromObject(lotLineTieEvidence.Select(tie => new { role = tie.Role, expected = tie.Expected, completed = tie.Completed })) };
                    // The evidence is passed on through SetIntegrityEvidence before the JSON
                    // export.
                    SetIntegrityEvidence(automationIntegrity);

                    // Refresh the test-run replay context before export.
                    SetTestRunReplayContextInFileOperations(stage: "3d_checks");

                    // Remove ProcessAttributes from lot lines before export if FlagId is not "true"
                    if (blockLotElements.LotLines.HasValue)
                    {
                        var modifiedLot = blockLotElements.LotLines.Value;
                        // Attributes are stripped again, because the stages after the final
                        // highlight may have added them.
                        RemoveProcessAttributesWithoutFlagId(ref modifiedLot);
                        blockLotElements.LotLines = modifiedLot;
                    }
                    // Remove ProcessAttributes from right of ways before export if FlagId is not "true"
                    if (blockLotElements.RightOfAways.HasValue)
                    {
                        // Right-of-way attributes are stripped again for the same reason.
                        var modifiedRoW = blockLotElements.RightOfAways.Value;
                        RemoveProcessAttributesWithoutFlagId(ref modifiedRoW);
                        blockLotElements.RightOfAways = modifiedRoW;
                    }

                    // Events are set up and the dictionary updated before the dictionary itself is
                    // cleaned and exported, so the export includes what this call adds.
                    _eventSetupService.SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, _blockLotObjectsDict);
                    // Remove ProcessAttributes from dictionary before export if FlagId is not "true"
                    RemoveProcessAttributesWithoutFlagIdFromDictionary(_blockLotObjectsDict);
                    // Export to JSON (this is the critical save point)
                    _fileOperations.ExportToJson(_blockLotObjectsDict);
                }

                // Cleanup: Remove temporary combined surface if it was created
                try
                {
                    // Runs only after the export. AutoCAD runtime errors are swallowed without a
                    // log, other SystemExceptions are logged, and any remaining exception escapes
                    // to the method's catch.
                    _tempSurfaceCleanupAction?.Invoke();
                }
                catch (RuntimeException)
                {
                    // AutoCAD errors while deleting the temporary surface are ignored.
                }
                catch (SystemException ex)
                {
                    _logger.LogError("CleanupTempSurface.Error", "Failed to cleanup temporary combined surface", ex);
                }

                // Cleanup: Remove temporary parcel segment curves if they were created
                try
                {
                    // Failures are logged, except stack overflow, thread abort and out-of-memory,
                    // which are rethrown.
                    CurveProcessor.ClearTemporaryParcelSegmentCurves();
                }
                catch (Exception ex)
                {
                    if (ex is StackOverflowException || ex is System.Threading.ThreadAbortException || ex is OutOfMemoryException)
                    {
                        throw;
                    }
                    _logger.LogError("CleanupTemporaryCurves.Error", "Failed to cleanup temporary parcel segment curves", ex);
                }

                // The snapshot after processing pairs with the BeforeProcessing one for the memory
                // growth of the run.
                profiler.TakeMemorySnapshot("AfterProcessing");

                // Inject report directly on UI thread (no delay)
                var localDict = _blockLotObjectsDict;
                // Locals are captured for the dispatcher delegate, and a null project name becomes
                // an empty string.
                var localProjectName = ProjectName ?? string.Empty;
                var localLabelManager = _labelManager;
                bool reportInjected = false;

                // Invoke at Send priority from the dispatcher's own thread runs the delegate
                // directly, so reportInjected is already set when the next line runs.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
                {
                    reportInjected = Wizard2DReportInjector.InjectReport(localDict, localProjectName, localLabelManager, ProcessType.LineWork3D);
                }));

                // A failed injection sends an error status at 100 percent and returns before the
                // completion event is recorded.
                if (!reportInjected)
                {
                    // Report injection failed and already handled user messaging.
                    WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework3DCompleted.Name, 100,
                        new Dictionary<string, object>
                        {
                            ["status"] = "error",
                            ["message"] = "The 3D review report could not be prepared. Please retry."
                        });
                    return;
                }

                // The completion event is recorded only after a successful injection, and it
                // carries the integrity evidence.
                Civil3dE2EEventSink.Record(
                    "linework-3d-completed",
                    _document,
                    new Dictionary<string, object> { ["integrityEvidence"] = automationIntegrity },
                    null);
                // The final message names the concrete type and includes the same integrity
                // evidence.
                WebSocketServerManager.Server?.SendProgress(WebSocketTask.Linework3DCompleted.Name, 100,
                    new Dictionary<string, object>
                    {
                        ["status"] = "Done",
                        ["youAreIn"] = GetType().Name,
                        ["integrityEvidence"] = automationIntegrity
                    });
                ProgressUiHelper.YieldToUi();
                // Nothing follows this check, so it returns at the same point the method would
                // reach anyway.
                if (ChecksCancellation.IsCancellationRequested())
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                // Takes an Error snapshot, logs and rethrows. The finally then saves the report
                // CSV, and the caller logs again and records Fail.
                profiler.TakeMemorySnapshot("Error");
                _logger.LogError("ProcessBlockLotElements.Error", "Failed to process block lot elements", ex);
                throw;
            }
            finally
            {
                // ALWAYS save report CSV even if workflow fails or gets cancelled
                profiler.SaveReportCsv();
            }
        }

        /// <summary>
        /// Builds the same context as the factory passed to the run's telemetry scope.
        /// </summary>
        private Dictionary<string, object> CreateTelemetryContext()
        {
            return PluginTelemetryContextFactory.Create(_document);
        }

        /// <summary>
        /// Logs and sends combine-surfaces progress over WebSocket with optional sub-task for detailed progress
        /// </summary>
        private void ReportCombineSurfacesProgress(string taskName, int percentage, string subtask)
        {
            // Logs the subtask together with the percentage, and then forwards both to the
            // progress channel.
            _logger.LogOperation("CombineSurfaces", $"{taskName}: {subtask}", new Dictionary<string, object>
            {
                ["Percentage"] = percentage
            });
            // A null subtask sends no payload dictionary. The combine-surfaces step passes this
            // method as its status callback.
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, subtask == null ? null : new Dictionary<string, object> { ["subtask"] = subtask });
            ProgressUiHelper.YieldToUi();
        }

        /// <summary>
        /// Sends progress message over WebSocket without logging
        /// </summary>
        internal static void SendAndYieldProgress(string taskName, int percentage, string subtask = null, bool yieldToUi=true)
        {
            
            // Server may be null, and in that case only the optional yield below runs.
            WebSocketServerManager.Server?.SendProgress(taskName, percentage, subtask == null ? null : new System.Collections.Generic.Dictionary<string, object> { ["SubTask: "] = subtask });

            // Callers can pass false to send progress without yielding, for example from tight
            // loops.
            if (yieldToUi)
            {
                ProgressUiHelper.YieldToUi();
            }
        }
    }
}
