/*
 * Runs error checks over a block-lot's grading geometry, marks the faulty elements through
 * HighlightErrorHandler, and logs how many elements were flagged. A caller can run one error type,
 * every type, or a 2D subset. The multi-type paths go through the nested UnifiedErrorProcessor,
 * which drives one HighlightErrorHandler through a fixed sequence of Handle and ExecuteAction
 * passes. Each highlight method replaces the geometry in the caller's BlockLotElementsStructure
 * with the handler's resulting list, and the label and layer managers built in the constructor go
 * to every handler created here. A separate query returns the ObjectIds of geometry that
 * ErrorLabels already reports.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Handles error highlighting and validation for Grading elements
    /// </summary>
    public class GradingFeatureLinesErrorHandler
    {
        // Temporary diagnostic toggles - set to true/false to test causality
        internal const bool DisableOverlapPasses = false;
        internal const bool StopAfterSplitGraphReview = false;
        internal const bool DisablePassesBetweenSplitAndHighlight = false;

        private readonly Editor _editor;
        private readonly Database _database;
        private readonly GradingFeatureLinesLogger _logger;
        /// <summary>
        /// Passed to every HighlightErrorHandler and UnifiedErrorProcessor created here, so a sync
        /// manager set through SetSyncLabelManager reaches all of them.
        /// </summary>
        private readonly LabelManager _labelManager;
        private readonly LayerManager _layerManager;

        // Cached LabelManager for sync labels - do NOT create new instances that reload all labels!
        private LabelManager _syncLabelManager;

        /// <summary>
        /// Constructor
        /// </summary>
        public GradingFeatureLinesErrorHandler(Editor editor, Database database)
        {
            _editor = editor;
            _database = database;
            // The logger is the shared singleton instance, so every handler writes its operations
            // to the same log.
            _logger = GradingFeatureLinesLogger.Instance;
            _labelManager = new LabelManager(database, editor);
            _layerManager = new LayerManager(database, editor);
        }

        /// <summary>
        /// Sets the cached LabelManager for sync labels.
        /// This prevents duplicate label creation by ensuring all error handling operations
        /// reuse the same LabelManager instance instead of loading sync labels multiple times.
        /// IMPORTANT: This should be called BEFORE any error validation passes to ensure
        /// all operations reuse the primary sync LabelManager that has already loaded all labels.
        /// </summary>
        public void SetSyncLabelManager(LabelManager syncLabelManager)
        {
            // A null argument only logs a warning and keeps whatever sync manager was set before.
            if (syncLabelManager == null)
            {
                _logger.LogMessage("[GradingFeatureLinesErrorHandler] WARNING: SetSyncLabelManager called with null!", LogLevel.Warning);
                return;
            }
            
            _syncLabelManager = syncLabelManager;
            // Forwarding matters because the handlers built later receive _labelManager, not
            // _syncLabelManager.
            _labelManager.SetSyncLabelManager(syncLabelManager);
            // Both counts in this message come from the same static LabelManager.GetLabels call,
            // so they show one shared figure, not separate per-instance totals.
            _logger.LogMessage($"[GradingFeatureLinesErrorHandler] Sync LabelManager set. Error handler LabelManager: {LabelManager.GetLabels().Count} labels, Sync LabelManager: {LabelManager.GetLabels().Count} labels.", LogLevel.Info);
        }

        #region Error Detection Methods

        /// <summary>
        /// Builds an ErrorLabels from the lot geometry and label-layer patterns and gathers the
        /// first item of its FeatureLines, Extends, Splits and Adjacents tuples, skipping any that
        /// are null. Ids come back in that category order. A geometry found in two categories
        /// appears twice, since nothing removes duplicates.
        /// </summary>
        public List<ObjectId> GetExistingLabelErrors(
            Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
            List<Dictionary<string, List<string>>> labelLayerPatterns)
        {
            var errorLabels = new ErrorLabels(blockLotObjectsDict, labelLayerPatterns);
            
            // Collect all error geometries from all categories
            var allErrorGeometries = new List<GeometryWrapperBase>();
            
            if (errorLabels.FeatureLines.Item1 != null)
                allErrorGeometries.AddRange(errorLabels.FeatureLines.Item1);
                
            if (errorLabels.Extends.Item1 != null)
                allErrorGeometries.AddRange(errorLabels.Extends.Item1);
                
            if (errorLabels.Splits.Item1 != null)
                allErrorGeometries.AddRange(errorLabels.Splits.Item1);
                
            if (errorLabels.Adjacents.Item1 != null)
                allErrorGeometries.AddRange(errorLabels.Adjacents.Item1);
            
            // Return empty list if no error geometries found
            if (!allErrorGeometries.Any())
                return new List<ObjectId>();
            
            // Return the object ids of the error geometries
            return allErrorGeometries.Select(geom => geom.ObjectId).ToList();
        }

        #endregion

        #region Public API Methods

        /// <summary>
        /// Runs a single error type: a new HighlightErrorHandler gets Handle with the type, then
        /// ExecuteAction. blockLotElements is passed by ref, so the SetGeometry call acts on the
        /// caller's own variable.
        /// </summary>
        public void HighlightErrorsByType(ref BlockLotElementsStructure blockLotElements, 
            bool displayFlags, ProcessType errorType)
        {
            var errorHandler = new HighlightErrorHandler(_editor, _layerManager, _labelManager, blockLotElements.Item1, displayFlags);
            errorHandler.Handle(errorType);
            errorHandler.ExecuteAction();
            
            // The handler's GeometryBase replaces the lot geometry, so the counts logged below
            // come from the processed list.
            blockLotElements.SetGeometry(errorHandler.GeometryBase);

            // The second entry counts elements that are not edges with both nodes set and both
            // nodes having adjacents. This test is the same whatever errorType was run. Example:
            // of three edges where one has an end node without adjacents, one is counted.
            var arguments = new Dictionary<string, object>
            {
                { "TotalObjects", blockLotElements.Item1.Count },
                { $"HighlightErrorType.{errorType}", blockLotElements.Item1.Count(ll =>
                    !(ll is EdgeWrapperBase { StartNode: not null, EndNode: not null } edge &&
                      edge.StartNode.HasAdjacent && edge.EndNode.HasAdjacent)) }
            };

            _logger.LogOperation("HighlightErrors", "Error highlighting completed", arguments);
        }

        public void HighlightAllErrors(ref BlockLotElementsStructure blockLotElements, bool displayFlags)
        {
            // Runs all nine entries of _errorTypes in order through one shared
            // HighlightErrorHandler.
            var processor = new UnifiedErrorProcessor(_editor, _layerManager, _labelManager, blockLotElements.Item1, _logger, displayFlags);
            processor.ProcessAllErrorTypes();
            blockLotElements.SetGeometry(processor.GetProcessedGeometry());

            var arguments = new Dictionary<string, object>
            {
                { "TotalErrors", blockLotElements.Item1.Count(fl =>
                {
                    var edge = fl as EdgeWrapperBase;

                    return !fl.ObjectId.IsValid ||
                           edge?.Attributes?.ExtendResult?.HasError == true ||
                           edge?.Attributes?.NodesResult?.HasError == true ||
                           edge?.Attributes?.FeatureLineResult?.HasError == true ||
                           edge?.Attributes?.SiteResult?.HasError == true ||
                           edge?.Attributes?.PiPointsResult?.HasError == true ||
                           edge?.Attributes?.SplitResult?.HasError == true ||
                           edge?.Attributes?.OverlapResult?.HasError == true;
                }) }
            };

            _logger.LogOperation("HighlightAllErrors", "All error highlighting completed", arguments);
        }

        public void Highlight2DErrors(ref BlockLotElementsStructure blockLotElements, bool displayFlags)
        {
            // process2DOnly limits the passes to the four entries of _errorTypes2D: Splits,
            // Overlaps, RightOfWays Overlaps and Nodes.
            var processor = new UnifiedErrorProcessor(_editor, _layerManager, _labelManager, blockLotElements.Item1, _logger, displayFlags, process2DOnly: true);
            processor.ProcessAllErrorTypes();
            blockLotElements.SetGeometry(processor.GetProcessedGeometry());

            var arguments = new Dictionary<string, object>
            {
                { "TotalErrors", blockLotElements.Item1.Count(fl =>
                {
                    // The total checks only an invalid ObjectId and the nodes, split and overlap
                    // results, the counterparts of the 2D passes.
                    var edge = fl as EdgeWrapperBase;
                    return !fl.ObjectId.IsValid ||
                           edge?.Attributes?.NodesResult?.HasError == true ||
                           edge?.Attributes?.SplitResult?.HasError == true ||
                           edge?.Attributes?.OverlapResult?.HasError == true;
                }) }
            };

            _logger.LogOperation("Highlight2DErrors", "2D error highlighting completed", arguments);
        }
        #endregion

        /// <summary>
        /// Per-type error test used for the per-pass counts. Anything that is not an
        /// EdgeWrapperBase yields false, even for FeatureLines. Nodes is derived from node
        /// structure rather than a stored result: a missing end node, or an end node without
        /// adjacents, counts as an error. RightOfWaysOverlaps and any other unlisted type fall to
        /// the default, so their logged count is always zero.
        /// </summary>
        private static bool HasError(GeometryWrapperBase geometry, ProcessType errorType)
        {
            if (geometry is not EdgeWrapperBase edge)
                return false;

            return errorType switch
            {
                ProcessType.FeatureLines => !geometry.ObjectId.IsValid,

                ProcessType.Extensions => edge.Attributes?.ExtendResult?.HasError == true,

                ProcessType.Splits => edge.Attributes?.SplitResult?.HasError == true,

                ProcessType.Nodes => edge.StartNode == null || edge.EndNode == null ||
                                     !edge.StartNode.HasAdjacent || !edge.EndNode.HasAdjacent,

                ProcessType.Overlaps => edge.Attributes?.OverlapResult?.HasError == true,

                ProcessType.Elevations => edge.Attributes?.ElevationResult?.HasError == true,

                ProcessType.PiPoints => edge.Attributes?.PiPointsResult?.HasError == true,

                ProcessType.Site => edge.Attributes?.SiteResult?.HasError == true,

                _ => false
            };
        }

        /// <summary>
        /// Unified error processor that handles all error types consistently
        /// </summary>
        private class UnifiedErrorProcessor
        {
            private readonly Editor _editor;
            private readonly LayerManager _layerManager;
            private readonly LabelManager _labelManager;
            private readonly List<GeometryWrapperBase> _lotLinesGeometry;
            private readonly GradingFeatureLinesLogger _logger;
            /// <summary>
            /// One handler is created per processor and reused for every pass, so each Handle and
            /// ExecuteAction pair acts on the same handler and its GeometryBase.
            /// </summary>
            private HighlightErrorHandler _errorHandler;
            private readonly bool _process2DOnly;

            // Error type configurations
            private static readonly (ProcessType Type, string Name)[] _errorTypes =
            {
                (ProcessType.Splits, "Splits"),
                (ProcessType.Overlaps, "Overlaps"),
                (ProcessType.RightOfWaysOverlaps, "RightOfWays Overlaps"),
                (ProcessType.Nodes, "Nodes"),
                (ProcessType.FeatureLines, "Feature Lines"),
                (ProcessType.Extensions, "Extensions"),
                (ProcessType.Elevations, "Elevations"),
                (ProcessType.PiPoints, "Pi Points"),
                (ProcessType.Site, "Site")
             };

            /// <summary>
            /// Matches the first four entries of _errorTypes in the same order.
            /// ProcessAllErrorTypes runs whichever array applies in listed order, Splits first.
            /// </summary>
            private static readonly (ProcessType Type, string Name)[] _errorTypes2D =
            {
                (ProcessType.Splits, "Splits"),
                (ProcessType.Overlaps, "Overlaps"),
                (ProcessType.RightOfWaysOverlaps, "RightOfWays Overlaps"),
                (ProcessType.Nodes, "Nodes"),
             };

            public UnifiedErrorProcessor(Editor editor, LayerManager layerManager, LabelManager labelManager,
                List<GeometryWrapperBase> lotLinesGeometry, GradingFeatureLinesLogger logger, bool displayFlags,
                bool process2DOnly = false)
            {
                _editor = editor;
                _layerManager = layerManager;
                _labelManager = labelManager;
                _lotLinesGeometry = lotLinesGeometry;
                _logger = logger;
                _process2DOnly = process2DOnly;
                // displayFlags is used only here, handed to the shared handler.
                _errorHandler = new HighlightErrorHandler(editor, layerManager, labelManager, lotLinesGeometry, displayFlags);
            }

            /// <summary>
            /// Read after ProcessAllErrorTypes to get the geometry that the passes produced.
            /// </summary>
            public List<GeometryWrapperBase> GetProcessedGeometry()
            {
                return _errorHandler.GeometryBase;
            }


            public void ProcessAllErrorTypes()
            {
                // The 2D flag chosen at construction decides which pass list runs.
                var typesToProcess = _process2DOnly ? _errorTypes2D : _errorTypes;

                foreach (var (errorType, errorName) in typesToProcess)
                {
                    // The name is inserted with no separators, so "Pi Points" yields the operation
                    // key "StartingPi PointsCheck".
                    _logger.LogOperation($"Starting{errorName}Check", $"Beginning validation for {errorName}", null);
                    // Handle is called before ExecuteAction for each type, and each pass finishes
                    // before the next type starts.
                    _errorHandler.Handle(errorType);
                    _errorHandler.ExecuteAction();

                    // ErrorCount is taken right after the pass by applying HasError to the
                    // handler's current list. For RightOfWaysOverlaps it is always zero, because
                    // HasError has no case for that type.
                    var arguments = new Dictionary<string, object>
                    {
                        { "ErrorType", errorName },
                        { "ErrorCount", _errorHandler.GeometryBase.Count(ll => HasError(ll, errorType)) }
                    };

                    _logger.LogOperation($"Highlight{errorName}Errors", $"{errorName} error highlighting completed", arguments);
                }
            }
        }
    }
}
