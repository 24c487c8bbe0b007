/*
 * Collects the drawing entities on the user's selected block/lot layers, wraps them into geometry
 * edges and surfaces, and builds the ordered layer model for grading.
 * InitializeBlockLotElementsWithAttributes runs the full pipeline: collect ObjectIds, build a
 * GeometryObjectsProcessor, run it with progress reporting, then assemble BlockLotElements.
 * WrapSelectedGeometryEdges runs only the first three steps, for a layer preview. Progress is
 * reported on a 0–100 scale: collection at 10, processor setup at 20, processing from 30 to 60,
 * and 100 on any early exit or failure. CollectBlockLotElementsObjectIds rewrites the caller's
 * layer dictionary, so later steps see converted layer names.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// The instance keeps no per-run state beyond its constructor arguments, so one service can run
    /// several initializations in sequence.
    /// </summary>
    public class BlockLotElementsInitializationService
    {
        private readonly Editor _editor;
        private readonly Document _document;
        /// <summary>
        /// Taken from the shared logger instance rather than injected, so every service logs into
        /// the same sink.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger;
        /// <summary>
        /// Receives every progress step, including the 100 sent on early exits and failures, so a
        /// progress UI always reaches a final state.
        /// </summary>
        private readonly IProgressReportingService _progressService;
        private LayerTableModel _layerTableModel;

        public BlockLotElementsInitializationService(Editor editor, Document document, IProgressReportingService progressService)
        {
            _editor = editor;
            _document = document;
            _logger = GradingFeatureLinesLogger.Instance;
            _progressService = progressService;
            _layerTableModel = new LayerTableModel();
        }

        /// <summary>
        /// Returns all four tuple parts as null when nothing was selected, and when a processor
        /// could not be created. When processing yields no edges, only the processor is returned,
        /// so the caller can still inspect it. On success, edges and surfaces are the processor's
        /// own dictionaries, and surfaces is never null.
        /// </summary>
        public (BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> edges, Dictionary<string, List<GeometryWrapperBase>> surfaces, GeometryObjectsProcessor processor) 
            InitializeBlockLotElementsWithAttributes(
                Dictionary<string, List<LayerModel>> selectedLayers, 
                List<SimplifiedEdgeAttributes> attributes,
                bool resetMetadata, 
                SiteManager siteManager, 
                LayerTableModel layerTableModel,
                bool deferCorridorProcessing = false,
                Action<string, string> onEntityWrapped = null)
        {
            try
            {
                _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Start",
                    "Starting block lot elements initialization with extracted attributes", null);

                GradingFeatureLinesLogger.Debug("\n=== Collecting Block Lot Elements ===\n");
                _progressService.SendProgress("Collecting Elements", 10);
                ProgressUiHelper.YieldToUi();
                
                // Passed by ref because collection replaces selectedLayers with the converted
                // layer dictionary. The processor and the layer ordering below must see those
                // converted names.
                var blockLotObjectsIds = CollectBlockLotElementsObjectIds(ref selectedLayers);
                if (blockLotObjectsIds == null || blockLotObjectsIds.Count == 0)
                {
                    GradingFeatureLinesLogger.Debug("\nNo block lot elements found in the drawing.\n");
                    // selectedLayers here is already the converted dictionary, so the logged key
                    // count is after conversion.
                    _logger.LogWarning($"PreFileCheck.Diag | InitializeBlockLotElements: selection filters matched zero ObjectIds | selectedLayerKeys={selectedLayers?.Count ?? 0}", string.Empty);
                    _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.NoElements",
                        "No block lot elements found", null);
                    _progressService.SendProgress("No Elements Found", 100);
                    ProgressUiHelper.YieldToUi();
                    return (null, null, null, null);
                }
                
                GradingFeatureLinesLogger.Debug($"\nCollected {blockLotObjectsIds.Count} elements\n");

                GradingFeatureLinesLogger.Debug("\n=== Initializing Geometry Processor ===\n");
                _progressService.SendProgress("Initializing Processor", 20);
                ProgressUiHelper.YieldToUi();
                
                // A null attribute list becomes empty, so the processor always receives a list.
                var attrs = attributes ?? new List<SimplifiedEdgeAttributes>();
                var geometryProcessor = InitializeGeometryProcessor(blockLotObjectsIds, attrs, selectedLayers, siteManager, resetMetadata, deferCorridorProcessing);
                geometryProcessor.OnEntityWrapped = onEntityWrapped;
                if (geometryProcessor == null)
                {
                    GradingFeatureLinesLogger.Debug("\nFailed to initialize geometry processor.\n");
                    _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.ProcessorFailed",
                        "Geometry processor initialization failed", null);
                    _progressService.SendProgress("Processor Failed", 100);
                    ProgressUiHelper.YieldToUi();
                    return (null, null, null, null);
                }

                GradingFeatureLinesLogger.Debug("\n=== Processing Geometry ===\n");
                _progressService.SendProgress("Processing Geometry", 30);
                ProgressUiHelper.YieldToUi();
                // Blocks until the processor's ExecuteAction returns; its Edges and Surfaces are
                // read only after this call.
                RunGeometryProcessing(geometryProcessor);
                
                var blockLotObjectsDict = geometryProcessor.Edges;
                if (blockLotObjectsDict == null || blockLotObjectsDict.Count == 0)
                {
                    GradingFeatureLinesLogger.Debug("\nNo geometry edges found after processing.\n");
                    _logger.LogWarning($"PreFileCheck.Diag | InitializeBlockLotElements: collected ObjectIds but geometry processing produced zero edges | collectedObjectIds={blockLotObjectsIds.Count}", string.Empty);
                    _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.NoEdges",
                        "No geometry edges found", null);
                    _progressService.SendProgress("No Edges Found", 100);
                    ProgressUiHelper.YieldToUi();
                    // The processor is still returned so the caller can look at what processing
                    // produced even though no edges came out.
                    return (null, null, null, geometryProcessor);
                }
                
                GradingFeatureLinesLogger.Debug($"\nProcessed {blockLotObjectsDict.Count} geometry categories\n");

                _progressService.SendProgress("Processing Error Labels", 40);
                ProgressUiHelper.YieldToUi();
                
                // Gathers the non-null, valid ObjectIds of all wrapped edges; only their count is
                // used, for the log below.
                var errorLabels = GetExistingLabelErrors(blockLotObjectsDict);
                
                if (errorLabels.Any())
                {
                    _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.AddErrorLabels",
                        "Adding existing error labels", new Dictionary<string, object> { { "ErrorLabelsCount", errorLabels.Count } });
                }

                GradingFeatureLinesLogger.Debug("\n=== Initializing Block Lot Elements ===\n");
                _progressService.SendProgress("Initializing Elements", 50);
                ProgressUiHelper.YieldToUi();
                
                // The layer groups come out in the fixed element-type order of
                // GetBlockLotElementsLayers, and BlockLotElements receives them in that order.
                var orderedLayers = GetBlockLotElementsLayers(selectedLayers, layerTableModel);
                var blockLotElements = new BlockLotElements(blockLotObjectsDict, orderedLayers);
                blockLotElements.CanExecute = true;

                GradingFeatureLinesLogger.Debug($"\nBlock lot elements initialized successfully\n");
                _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Success",
                    "Block lot elements initialized successfully",
                    new Dictionary<string, object> {
                        { "LotLinesCount", blockLotElements?.LotLines?.Item1?.Count ?? 0 },
                        { "RightOfWaysCount", blockLotElements?.RightOfAways?.Item1?.Count ?? 0 }
                    });

                _progressService.SendProgress("Initialization Complete", 60);
                ProgressUiHelper.YieldToUi();
                
                // Surfaces may be null when the processor produced none; an empty dictionary keeps
                // the tuple contract non-null on success.
                var surfaceDict = geometryProcessor.Surfaces ?? new Dictionary<string, List<GeometryWrapperBase>>();
                _logger.LogOperation("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.SurfacesExtracted",
                    "Surface data extracted from geometry processor",
                    new Dictionary<string, object> { { "SurfacesCount", surfaceDict.Count }, { "HasRoadCombo", surfaceDict.ContainsKey(LayerManager.ROAD_COMBO_JSON_NAME) } });

                return (blockLotElements, blockLotObjectsDict, surfaceDict, geometryProcessor);
            }
            catch (System.Exception ex)
            {
                _logger.LogError("BlockLotElementsInitializationService.InitializeBlockLotElementsWithAttributes.Error",
                    "Failed to initialize block lot elements with attributes", ex, null);

                GradingFeatureLinesLogger.Debug($"\nError initializing block lot elements: {ex.Message}\n");
                _progressService.SendProgress("Initialization Failed", 100);
                ProgressUiHelper.YieldToUi();
                // The exception is rethrown after logging and pushing progress to 100, so callers
                // still see the failure.
                throw;
            }
        }
        
        /// <summary>
        /// Wraps selected geometry into edges only (no surfaces). Used for layer preview.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> WrapSelectedGeometryEdges(
            Dictionary<string, List<LayerModel>> selectedLayers,
            List<SimplifiedEdgeAttributes> attributes,
            bool resetMetadata,
            SiteManager siteManager,
            bool deferCorridorProcessing = false,
            Action<string, string> onEntityWrapped = null)
        {
            _logger.LogOperation("BlockLotElementsInitializationService.WrapSelectedGeometryEdges.Start",
                "Wrapping selected geometry (edges only) for layer preview", null);
            // The whole preview runs inside a read-only drawing scope, released when the using
            // block ends, even on an exception.
            using (DrawingMutationScope.EnterReadOnly())
            {
            _progressService.SendProgress("Collecting Elements", 10);
            ProgressUiHelper.YieldToUi();

            // The same collection as the full pipeline, including the ref rewrite of
            // selectedLayers.
            var blockLotObjectsIds = CollectBlockLotElementsObjectIds(ref selectedLayers);
            if (blockLotObjectsIds == null || blockLotObjectsIds.Count == 0)
            {
                _progressService.SendProgress("No Elements Found", 100);
                ProgressUiHelper.YieldToUi();
                return null;
            }

            _progressService.SendProgress("Initializing Processor", 20);
            ProgressUiHelper.YieldToUi();
            var attrs = attributes ?? new List<SimplifiedEdgeAttributes>();
            var processor = InitializeGeometryProcessor(blockLotObjectsIds, attrs, selectedLayers, siteManager, resetMetadata, deferCorridorProcessing);
            processor.OnEntityWrapped = onEntityWrapped;
            // Preview mode is set before ExecuteAction so the processor runs in its preview
            // behaviour for this pass.
            processor.PreviewMode = true;

            _progressService.SendProgress("Processing Geometry", 30);
            ProgressUiHelper.YieldToUi();
            // Throttled so frequent wrap events reach the UI at most about every 100 ms.
            RunGeometryProcessing(processor, throttleUiProgress: true);

            var edges = processor.Edges;
            // An empty edge dictionary is reported as null, the same as when nothing was
            // collected.
            return (edges != null && edges.Count > 0) ? edges : null;
            }
        }

        /// <summary>
        /// Bridges the processor's progress events into the 30–60 band of the overall progress bar.
        /// The handler is attached only for the duration of ExecuteAction.
        /// </summary>
        private void RunGeometryProcessing(GeometryObjectsProcessor geometryProcessor, bool throttleUiProgress = false)
        {
            // Without throttling every event is forwarded; with it, events under the "geometry"
            // key closer than 100 ms apart are dropped.
            var throttle = throttleUiProgress ? new WrapProgressThrottle(TimeSpan.FromMilliseconds(100), null) : null;
            LongProcessingProgressed handler = (sender, e) =>
            {
                if (throttle != null && !throttle.ShouldEmit("geometry"))
                    return;
                var progress = 30;
                var desc = e?.ProgressDescription ?? "";
                // Looks for the first "N of M" in the description, in any letter case;
                // descriptions without it keep the base value of 30.
                var match = System.Text.RegularExpressions.Regex.Match(desc, @"(\d+)\s+of\s+(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success && int.TryParse(match.Groups[2].Value, out var total) && total > 0 && int.TryParse(match.Groups[1].Value, out var current))
                {
                    // Maps completion onto 30–60; for example, "5 of 20" gives 30 + (int)(30.0 * 5
                    // / 20) = 30 + 7 = 37. A total of 0 is skipped so there is no divide by zero.
                    progress = 30 + (int)(30.0 * current / total);
                }
                _progressService.SendProgress("Processing Geometry", progress, new Dictionary<string, object> { ["detail"] = desc });
                ProgressUiHelper.YieldToUi();
            };
            try
            {
                geometryProcessor.ProcessingProgressed += handler;
                geometryProcessor.ExecuteAction();
            }
            finally
            {
                // Detaching in finally keeps the lambda, and the service it captures, from staying
                // subscribed to the processor after a failure.
                geometryProcessor.ProcessingProgressed -= handler;
            }
        }

        /// <summary>
        /// Merges three sources into one duplicate-free list: entities matching the layer selection
        /// filters, block references whose inner entities sit on the selected layers, and external
        /// references in the drawing.
        /// </summary>
        private List<ObjectId> CollectBlockLotElementsObjectIds(ref Dictionary<string, List<LayerModel>> selectedLayers)
        {
            // Surface names in the selection are turned into layer names before filters are built;
            // this converted dictionary is written back to the caller at the end.
            var convertedLayers = LayerManager.ConvertSurfaceNamesToLayerNames(selectedLayers);
            var selectionFilters = ConstructBlockObjectsSelectionFilters(convertedLayers);
            
            // A null prompt result is treated as an empty selection, so block references and xrefs
            // can still be collected.
            var entitiesIds = new EditorPrompt<List<ObjectId>>(
                        "Collecting block lot elements (e.g., curb, RW, lot lines...)", "", false, selectionFilters)
                .GetValue();
            if (entitiesIds == null)
            {
                entitiesIds = new List<ObjectId>();
            }

            // The set is seeded with the prompted ids. HashSet.Add returns false for an id already
            // present, so each Where below passes only ids not yet seen.
            var seenObjectIds = new HashSet<ObjectId>(entitiesIds);
            var blockReferenceObjectIds = LayerManager.GetBlockReferenceObjectIdsMatchingInnerLayers(
                LayerManager.GetUniqueSelectedLayerNames(convertedLayers));
            // AddRange enumerates the filter once, so each block reference id is checked and
            // recorded exactly once.
            entitiesIds.AddRange(blockReferenceObjectIds.Where(oid => seenObjectIds.Add(oid)));

            var xrefObjectIds = LayerManager.GetAllExternalReferenceObjectIds();
            if (xrefObjectIds != null && xrefObjectIds.Count > 0)
            {
                _logger.LogOperation("BlockLotElementsInitializationService.CollectBlockLotElementsObjectIds.AddXrefs",
                    "Adding external reference ObjectIds to collection",
                    new Dictionary<string, object> { { "XrefCount", xrefObjectIds.Count }, { "ExistingObjectCount", entitiesIds?.Count ?? 0 } });

                var addedXrefCount = 0;
                // Only live xref ids are added: valid, non-null, and not erased directly or
                // through an owner. Ids already collected are skipped through the shared set.
                foreach (var xrefId in xrefObjectIds.Where(xrefId =>
                    xrefId.IsValid &&
                    !xrefId.IsNull &&
                    !xrefId.IsErased &&
                    !xrefId.IsEffectivelyErased &&
                    seenObjectIds.Add(xrefId)))
                {
                    entitiesIds.Add(xrefId);
                    addedXrefCount++;
                }
                GradingFeatureLinesLogger.Debug($"\nAdded {addedXrefCount} external reference(s) to collection\n");
            }

            // Assigned last, so the caller's dictionary is replaced only after collection finishes
            // without throwing.
            selectedLayers = convertedLayers;
            return entitiesIds;
        }
        
        /// <summary>
        /// The filters come from LayerManager; this wrapper only logs start, completion and failure
        /// with the layer count.
        /// </summary>
        private List<SelectionFilter> ConstructBlockObjectsSelectionFilters(Dictionary<string, List<LayerModel>> selectedLayers)
        {
            _logger.LogOperation("BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Start",
                "Starting construction of block objects selection filters",
                new Dictionary<string, object> { { "SelectedLayersCount", selectedLayers?.Count ?? 0 } });

            try
            {
                var selectionFilters = LayerManager.CreateBlockLotLayerSelectionFilters(selectedLayers);
                
                _logger.LogOperation("BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Complete",
                    "Completed construction of block objects selection filters",
                    new Dictionary<string, object> { { "FiltersCount", selectionFilters.Count } });
                
                return selectionFilters;
            }
            catch (System.Exception ex)
            {
                _logger.LogError("BlockLotElementsInitializationService.ConstructBlockObjectsSelectionFilters.Error",
                    "Failed to construct block objects selection filters", ex,
                    new Dictionary<string, object> { { "SelectedLayersCount", selectedLayers?.Count ?? 0 } });
                    
                // Rethrown so a failure to build filters aborts collection instead of prompting
                // with no filters.
                throw;
            }
        }
        
        /// <summary>
        /// Requires a non-null siteManager, since its SelectedSite is read here; the processor is
        /// bound to the current document.
        /// </summary>
        private GeometryObjectsProcessor InitializeGeometryProcessor(
            List<ObjectId> blockLotElements, 
            List<SimplifiedEdgeAttributes> attributes,
            Dictionary<string, List<LayerModel>> selectedLayers,
            SiteManager siteManager, 
            bool resetMetadata,
            bool deferCorridorProcessing = false)
        {
            return new GeometryObjectsProcessor(
                _document, 
                selectedLayers, 
                siteManager.SelectedSite, 
                blockLotElements, 
                resetMetadata, 
                false, 
                attributes, 
                deferCorridorProcessing);
        }

        /// <summary>
        /// Every wrapper in every category counts when its ObjectId is non-null and valid; no other
        /// property of the wrapper is checked.
        /// </summary>
        private List<ObjectId> GetExistingLabelErrors(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            var existingErrorLabels = new List<ObjectId>();
            
            foreach (var pair in blockLotObjectsDict)
            {
                foreach (var wrapper in pair.Value)
                {
                    if (wrapper.ObjectId != ObjectId.Null)
                    {
                        if (wrapper.ObjectId.IsValid)
                        {
                            existingErrorLabels.Add(wrapper.ObjectId);
                        }
                    }
                }
            }
            
            return existingErrorLabels;
        }
        
        /// <summary>
        /// Produces one pattern dictionary per element type that has matching patterns among the
        /// selected layers. The list keeps the fixed order below, and types with no match are left
        /// out.
        /// </summary>
        private List<Dictionary<string, List<string>>> GetBlockLotElementsLayers(
            Dictionary<string, List<LayerModel>> selectedLayers,
            LayerTableModel layerTableModel)
        {
            var orderedLayers = new List<Dictionary<string, List<string>>>();
            
            // This order decides the order of the groups in the result and so in BlockLotElements.
            var elementTypesOrder = new[]
            {
                "lot_line",
                "right_of_way",
                "road_center_line",
                "curb",
                "edge_of_pavement",
                "edge_of_swale",
                "sidewalk",
                "property_line",
                "pond_top_of_bank",
                "basin",
                "limit_of_grade",
                "limit_of_exclusion",
                "wetland_buffer_line"
            };

            // Element types that equal one of these reserved layer names are never looked up.
            var excludedLayerSuffixes = new HashSet<string>
            {
                LayerManager.InvalidFeatureLineLayerName,
                LayerManager.InvalidExtendLayerName,
                LayerManager.InvalidSplitLayerName,
                LayerManager.InvalidAdjacentLayerName,
                LayerManager.InvalidOverlapLayerName,
                LayerManager.SITE_JSON_NAME,
                LayerManager.ROAD_COMBO_JSON_NAME,
                LayerManager.BLOCK_REFERENCE_NAME
            };

            foreach (var elementType in elementTypesOrder)
            {
                if (!excludedLayerSuffixes.Contains(elementType))
                {
                    var patterns = layerTableModel.TryGetLayerPatternsByElementType(selectedLayers, elementType);
                    // An element type with no matching pattern adds nothing, so the result can be
                    // shorter than the order list, or empty.
                    if (patterns.Any())
                    {
                        orderedLayers.Add(patterns);
                    }
                }
            }

            return orderedLayers;
        }
    }
}
