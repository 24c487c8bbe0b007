/*
 * Collects, for each edge to be split, the points where it crosses other edges, and stores one
 * SplitInfo per edge in SplitInfos once a run finishes. Execute runs a single loop inside one
 * transaction. A spatial lookup of the split-with edges is built once before the loop, and each
 * edge is then passed to Splitter.SplitWithOtherCurves together with the split policy. Errors on
 * one edge are logged and written to that edge's attributes, and the loop carries on. The
 * pre-file-check subclass uses one collected edge set on both sides, adds a second cancellation
 * source and applies a fixed policy.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Derived classes change which edges are split, what they are split against and which policy
    /// applies by overriding the base's GetEdgesToSplit, GetEdgesToSplitWith and GetSplitPolicy.
    /// </summary>
    public class CollectSplitDataHandler : BaseSplitHandler, ICollectSplitDataHandler
    {
        public override SplitProcessType SplitProcessType => SplitProcessType.CollectSplitData;
        /// <summary>
        /// The list stays empty until a run reaches the final assignment, and it is then replaced
        /// as a whole rather than appended to.
        /// </summary>
        public List<SplitInfo> SplitInfos => _splitInfos;
        private List<SplitInfo> _splitInfos = new List<SplitInfo>();

        public CollectSplitDataHandler(
            BlockLotElements blockLotElements,
            bool addToDb,
            bool includeRoadEdgeSplits = true,
            bool includeLotLinePropertyLineSplits = false)
            : base(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
        {
        }

        public override void Execute()
        {
            CollectSplitDataAction();
        }

        /// <summary>
        /// Only lot lines make this handler runnable: it needs the LotLines tuple to be present
        /// with at least one element in its first item. Edge-of-pavement or right-of-way lines
        /// alone return false.
        /// </summary>
        public override bool CanRun()
        {
            return _blockLotElements.LotLines.HasValue &&
                   _blockLotElements.LotLines.Value.Item1.Any();
        }

        private void CollectSplitDataAction()
        {
            // The early exit still raises OnProcessingEnded, so listeners that saw the handler
            // start also see it end.
            if (!_canRun || ShouldCancel)
            {
                OnProcessingEnded();
                return;
            }

            _logger.LogOperation("CollectSplitData", "Starting split data collection");

            var splitInfos = new List<SplitInfo>();
            var edgesToSplit = GetEdgesToSplit();
            var edgesToSplitWith = GetEdgesToSplitWith();

            var filteredEdges = edgesToSplit;
            // The null-conditional operators with `?? 0` log 0 for any element group that is
            // absent.
            _logger.LogOperation("FilteredEdges", "Filtered edges for splitting", new Dictionary<string, object>
            {
                ["TotalEdges"] = edgesToSplit.Count,
                ["FilteredCount"] = filteredEdges.Count,
                ["TotalSplitWithEdges"] = edgesToSplitWith.Count,
                ["IncludeRoadEdgeSplits"] = _includeRoadEdgeSplits,
                ["LotLinesCount"] = _blockLotElements.LotLines?.Item1?.Count ?? 0,
                ["EOPLinesCount"] = _blockLotElements.EdgeOfPavements?.Item1?.Count ?? 0,
                ["RightOfWayLinesCount"] = _blockLotElements.RightOfAways?.Item1?.Count ?? 0
            });

            // The count is fixed before the loop and is also the total passed to
            // OnProcessingStarted, so progress is measured against every entry, skipped ones
            // included.
            int totalcount = filteredEdges.Count;
            // This is declared outside the loops so both catch blocks can name the failing edge.
            // It holds the last validated edge, so an exception raised before validation is
            // reported against the previous edge.
            EdgeWrapperBase currentEdge = null;
            // Debug lines build up here and are flushed at indices divisible by 50, on the last
            // index and once after the loop.
            StringBuilder stringBuilder = new StringBuilder();
            var message = "Computing points at crossing objects";
            OnProcessingStarted(message, totalcount);

            int processedCount = 0;
            int errorCount = 0;

            try
            {
              
                {
                    // `using var` disposes the transaction when the enclosing block ends; Complete
                    // is called explicitly after the loop or when cancelling.
                    using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CollectSplitDataAction");
                    
                    // Create spatial lookup outside the loop - major performance optimization
                    var transactionManager = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;
                    // When there are no split-with edges the lookup and bounds stay null, and
                    // boundsTolerance keeps its default of 10.0.
                    var splitWithSpatialLookup = (Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>)null;
                    var splitWithBoundsDict = (Dictionary<ObjectId, Extents3d>)null;
                    var boundsTolerance = 10.0;
                    
                    // Create spatial lookup only if we have edges to split with
                    if (edgesToSplitWith.Count > 0)
                    {
                        _logger.LogOperation("CollectSplitData.SpatialIndex", "Creating spatial index for split optimization",
                            new() { ["BoundaryLinesCount"] = edgesToSplitWith.Count });
                        
                        (splitWithSpatialLookup, splitWithBoundsDict, boundsTolerance) =
                            Splitter.CreateSpatialLookupForSplits(edgesToSplitWith, transactionManager, 10.0);
                            
                        _logger.LogOperation("CollectSplitData.SpatialIndexCreated", "Spatial index created for split optimization",
                            new () { ["SpatialCells"] = splitWithSpatialLookup.Count, ["BoundsCached"] = splitWithBoundsDict.Count, ["CellSize"] = boundsTolerance });
                    }
                    
                    // Track which edges were successfully processed
                    Dictionary<ObjectId, bool> successfulEdges = new();
                    
                    for (int i = 0; i < totalcount; i++)
                    {
                        try
                        {
                            // The element type is GeometryWrapperBase. A non-edge element throws
                            // InvalidCastException, which the per-edge catch counts as an error.
                            EdgeWrapperBase edge = (EdgeWrapperBase)filteredEdges[i];
                            // Null, invalid or erased entries are skipped silently: they add no
                            // SplitInfo and do not count as processed.
                            if (edge == null || !edge.ObjectId.IsValid || edge.ObjectId.IsNull)
                            {
                                continue;
                            }

                            if (!edge.ObjectId.IsValid || edge.ObjectId.IsErased)
                            {
                                continue;
                            }

                            currentEdge = edge; // Set current edge only after validation
                            processedCount++;

                            // Check for cancellation
                            if (ShouldCancel)
                            {
                                OnProcessingEnded();
                                transaction.Complete();
                                return;
                            }

                            // Get edge information including type using new methods
                            var edgeType = edge != null ? edge.GetType().Name : "Unknown";
                            var edgeHandle = edge.ObjectId.Handle.ToString();

                            // Progress reporting with type-specific info
                            var isLastIteration = i == totalcount - 1;
                            // With totalcount = 25, progress is reported at i = 0, 10 and 20 and
                            // at the last index, 24.
                            if (i % 10 == 0 || isLastIteration) // Report every 10 edges or on last iteration
                            {

                                // The index is zero-based, so the first message with 25 edges
                                // reads "0 out of 25. 25 remaining".
                                string msg = $"{i} out of {totalcount}. {totalcount - i} remaining...\nComputing Edge splits for: {edgeType} - {edgeHandle}";
                                OnProcessingProgressed(msg);
                                
                            }

                            // The full split-with list goes along with the lookup, which is null
                            // when that list is empty.
                            var splitInformation = Splitter.SplitWithOtherCurves(
                                edge,
                                edgesToSplitWith,
                                splitWithSpatialLookup,
                                splitWithBoundsDict,
                                GetSplitPolicy(),
                                boundsTolerance,
                                successfulEdges);
                            
                            // Logging happens only for a result whose edge has a valid, non-null
                            // ObjectId.
                            if (splitInformation != null && splitInformation.EdgeWrapperBase != null && splitInformation.EdgeWrapperBase.ObjectId.IsValid)
                            {
                                if (!splitInformation.EdgeWrapperBase.ObjectId.IsNull)
                                {
                                    _logger.LogOperation($"SplitResult_{i}", "Split points collected", new()
                                    {
                                        ["PointCount"] = splitInformation.ParameterPointPairs?.Count ?? 0,
                                        ["CurveId"] = splitInformation.EdgeWrapperBase.ObjectId.Handle.ToString()
                                    });
                                    
                                    // Each logged result adds one line to the buffer; the line is
                                    // written out only at the flush points.
                                    stringBuilder.AppendLine($"{splitInformation.ParameterPointPairs?.Count ?? 0} points found for Curve: {splitInformation.EdgeWrapperBase.ObjectId.Handle}");

                                    // Reduced frequency of detailed logging for performance
                                    if (i % 50 == 0 | isLastIteration)
                                    {
                                        GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                                        stringBuilder.Clear();
                                    }
                                }
                            }

                            // The result is added whether or not it passed the logging check
                            // above, so splitInfos gets one entry per validated edge that did not
                            // throw.
                            splitInfos.Add(splitInformation);
                        }
                        catch (Exception ex)
                        {
                            // One edge failing does not stop the loop. The failure is counted,
                            // logged with its index, buffered for debug output and recorded on the
                            // edge.
                            errorCount++;
                            string message2 = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
                            _logger.LogError($"SplitError_{i}",
                                message2,
                                ex, null);

                            stringBuilder.AppendLine($"Failed to collect splitting information at crossing objects: {currentEdge?.HandleId} {ex.Message}");


                            // Log string builder periodically
                            // Reduced frequency of detailed logging for performance
                            if (i % 50 == 0 || i == totalcount - 1)
                            {

                                GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                                stringBuilder.Clear();
                            }

                            // Update attributes for failed edge
                            if (currentEdge != null && currentEdge.Attributes != null)
                            {
                                // Marking the edge's SplitResult as Invalid keeps the failure
                                // visible on the edge itself after this handler returns.
                                currentEdge.Attributes.SplitResult.Value = "Failed to collect split information";
                                currentEdge.Attributes.SplitResult.Error = ex.Message;
                                currentEdge.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }

                    // The transaction is completed only when the loop ends without cancelling and
                    // without an exception escaping the per-edge handler.
                    transaction.Complete();
                }

                // This flushes any buffered lines that missed the periodic flush points.
                if (stringBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                }

                GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {errorCount} errors\n");
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the per-edge try, such as starting the
                // transaction or building the spatial index. It logs the failure and does not
                // rethrow.
                string message2 = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
                _logger.LogError("SplitError_",
                    message2,
                    ex, null);
                GradingFeatureLinesLogger.Debug($"Failed to collect splitting information at crossing objects: {currentEdge?.HandleId} {ex.Message}");
                OnProcessingEnded();
            }
            finally
            {
                // The finally block runs on every exit path, including the cancellation return
                // inside the loop.
                OnProcessingEnded();
            }

            // This is reached after normal completion and after the outer catch, so a run that
            // fails part-way stores whatever was collected up to that point.
            _splitInfos = splitInfos;
        }
    }
    /// <summary>
    /// Pre-file-check variant of <see cref="CollectSplitDataHandler"/>. Splits the edges collected by
    /// <see cref="PreFileCheckCollectedEdges"/> against each other and applies
    /// <see cref="PreFileCheckSplitPolicy"/>.
    /// </summary>
    public sealed class PreFileCheckCollectSplitDataHandler : CollectSplitDataHandler
    {
        /// <summary>
        /// The constructor fixes addToDb to false and keeps road-edge splits on and
        /// lot-line/property-line splits off, whatever the caller needs.
        /// </summary>
        public PreFileCheckCollectSplitDataHandler(BlockLotElements blockLotElements)
            : base(blockLotElements,
                   addToDb: false,
                   includeRoadEdgeSplits: true,
                   includeLotLinePropertyLineSplits: false)
        {
        }

        /// <summary>
        /// A cancellation request from the checks cancellation source also stops the run, on top of
        /// the base condition.
        /// </summary>
        protected override bool ShouldCancel =>
            base.ShouldCancel || ChecksCancellation.IsCancellationRequested();

        public override bool CanRun()
        {
            // The handler is runnable when any pre-file-check edges were collected, whether or not
            // lot lines exist.
            return PreFileCheckCollectedEdges.All(_blockLotElements).Count > 0;
        }

        protected override List<GeometryWrapperBase> GetEdgesToSplit()
        {
            // Both the edge source and the split-with source return the same collected set, so
            // these edges are split against one another.
            return PreFileCheckCollectedEdges.All(_blockLotElements);
        }

        protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            return PreFileCheckCollectedEdges.All(_blockLotElements);
        }

        protected override ISplitPolicy GetSplitPolicy()
        {
            // Every run uses the one shared pre-file-check policy instance.
            return PreFileCheckSplitPolicy.Instance;
        }
    }
}
