/*
 * Turns the SplitInfos handed in by a caller into sub-edges by passing each edge to
 * Splitter.ProcessSplitPoints inside one transaction, and exposes the results through SubEdges.
 * SplitInfos has to be assigned before running, because the constructor leaves it empty and CanRun
 * needs entries. Entries that fail validation put their original edge straight into the output and
 * mark it as not split. Exceptions are logged per entry and recorded on the edge. The
 * pre-file-check subclass relaxes CanRun and adds a second cancellation source.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Wrappers.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class ConstructSubEdgesHandler : BaseSplitHandler, IConstructSubEdgesHandler
    {
        private List<SplitInfo> _splitInfos;
        public override SplitProcessType SplitProcessType => SplitProcessType.ConstructSubEdges;
        /// <summary>
        /// The setter lets a caller pass in the list produced by the collect step. Both CanRun and
        /// the construction loop read the list through this field.
        /// </summary>
        public List<SplitInfo> SplitInfos
        {
            get => _splitInfos;
            set => _splitInfos = value;
        }

        public List<GeometryWrapperBase> SubEdges => _subEdges;
        /// <summary>
        /// SubEdges stays empty until a run reaches the final assignment, and it is then replaced
        /// as a whole.
        /// </summary>
        private List<GeometryWrapperBase> _subEdges = new List<GeometryWrapperBase>();

        public ConstructSubEdgesHandler(BlockLotElements blockLotElements,
            bool addToDb,
            bool includeRoadEdgeSplits = true,
            bool includeLotLinePropertyLineSplits = false) : base(blockLotElements,
                addToDb,
                includeRoadEdgeSplits,
                includeLotLinePropertyLineSplits)
        {
            // Starting with an empty list keeps the base CanRun false until SplitInfos is
            // assigned.
            _splitInfos = new List<SplitInfo>();
        }

        public override void Execute()
        {
            ConstructAndCollectSubEdgesAction();
        }

        public override bool CanRun()
        {
            // CanRun returns false for either a null or an empty list.
            return _splitInfos != null && _splitInfos.Any();
        }

        private void ConstructAndCollectSubEdgesAction()
        {
            // The early exit still raises OnProcessingEnded so progress listeners are closed.
            if (!_canRun || ShouldCancel)
            {
                OnProcessingEnded();
                return;
            }

            var message = "Constructing points at crossing objects";
            var totalCount = _splitInfos.Count;
            OnProcessingStarted(message, totalCount);


            _logger.LogOperation("ConstructSubEdges", "Starting sub-edge construction",
                new() { ["SplitInfoCount"] = _splitInfos.Count });

            var subEdges = new List<GeometryWrapperBase>();
            EdgeWrapperBase currentEdge = null;
            StringBuilder stringBuilder = new StringBuilder();

            int processedCount = 0;
            int skippedCount = 0;
            int errorCount = 0;

            try
            {
                // One transaction covers the whole loop and is disposed when the enclosing try
                // block ends.
                using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ConstructAndCollectSubEdgesAction");
                for (int i = 0; i < totalCount; i++)
                {

                    try
                    {
                        
                        // Check for cancellation
                        if (ShouldCancel)
                        {
                            OnProcessingEnded();
                            transaction.Complete();
                            return;
                        }

                        // A null entry throws on the next line, and the per-entry catch records it
                        // as an error.
                        var boundaryLine = _splitInfos[i]; 

                        var edgeCurve = boundaryLine.EdgeWrapperBase;
                        // currentEdge is set before validation, so errors raised during validation
                        // are reported against this edge.
                        currentEdge = edgeCurve;

                        // The counter goes up before validation, so skipped and failed entries are
                        // also counted as processed.
                        processedCount++;

                        // Validate split information before processing
                        if (!boundaryLine.IsValid || !edgeCurve.ObjectId.IsValid)
                        {
                            skippedCount++;
                            _logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.Invalid", "Invalid split info during preparation check",
                                new()
                                {
                                    ["ProcessContext"] = "PreparationCheck",
                                    ["EdgeId"] = edgeCurve.ObjectId.Handle.Value,
                                    ["EdgeType"] = edgeCurve.GetType().Name,
                                    ["Reason"] = "Split info not valid"
                                });
                            
                            boundaryLine.SplitResultType = ActionResultType.None;
                            edgeCurve.Attributes.SplitResult.ActionResultType = ActionResultType.None;
                            stringBuilder.AppendLine($"Skipping invalid split info for {edgeCurve.GetType().Name} on layer {edgeCurve.LayerName}");
                            var isfinalloopiteration = i == totalCount - 1;

                            if (i % 50 == 0 | isfinalloopiteration)
                            {
                                GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                                stringBuilder.Clear();
                            }

                            // The original edge is still added to the output, so it stays in
                            // SubEdges unsplit.
                            subEdges.Add(edgeCurve);
                            continue;
                        }


                        var edgeType = edgeCurve.GetType().Name;
                        var edgeId = edgeCurve.ObjectId.Handle.ToString();

                        var isLastIteration = i == totalCount - 1;

                        // Progress is reported at every tenth index and on the last one. The
                        // message uses the zero-based index, so it shows "0 out of N" for the
                        // first entry.
                        if (i % 10 == 0 || isLastIteration)
                        {
                            string msg = $"{i} out of {_splitInfos.Count}. {_splitInfos.Count - i} remaining...\nConstructing Edge splits for: {edgeType} - {edgeId}";
                            OnProcessingProgressed(msg);
                        }

                        // ProcessSplitPoints returns the constructed edge through its out
                        // parameter, and _addToDb is passed on unchanged. A null result adds
                        // nothing to the output.
                        Splitter.ProcessSplitPoints(out var edge, edgeCurve, _addToDb);

                        if (edge != null)
                        {
                            subEdges.Add(edge);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One entry failing does not stop the loop. The failure is counted, logged
                        // with its index and recorded on the edge as Invalid.
                        errorCount++;
                        string message2 = $"Failed to construct and collect sub-edges for boundary line. FailedEdgeId: {currentEdge?.HandleId}";
                        _logger.LogError($"ConstructSubEdgesError_{i}",
                            message2,
                            ex, null);
                        stringBuilder.AppendLine($"Error splitting boundary line: {currentEdge?.HandleId} {ex.Message}");
                        var isLastIteration = i == totalCount - 1;

                        if (i % 50 == 0 | isLastIteration)
                        {
                            GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }

                        // Update attributes for failed edge
                        if (currentEdge != null && currentEdge.Attributes != null)
                        {
                            currentEdge.Attributes.SplitResult.Value = "Failed to construct sub-edges";
                            currentEdge.Attributes.SplitResult.Error = ex.Message;
                            currentEdge.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;

                        }

                    }
                }

                // The transaction is completed only when the loop finishes without cancelling and
                // without an escaping exception.
                transaction.Complete();
                if (stringBuilder.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(stringBuilder.ToString());
                }

                // The summary counts use the counters above, so the processed count already
                // includes the skipped and errored entries.
                GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {skippedCount} skipped, {errorCount} errors\n");
            }
            catch (Exception ex)
            {
                // The outer catch logs failures outside the per-entry try, such as starting the
                // transaction, and does not rethrow.
                string message2 = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
                _logger.LogError("ConstructSubEdgesError_",
                    message2,
                    ex, null);
                GradingFeatureLinesLogger.Debug($"Failed to collect splitting information at crossing objects: {currentEdge?.HandleId} {ex.Message}");
                OnProcessingEnded();
            }
            finally
            {
                // The finally block raises OnProcessingEnded on every exit path, including the
                // cancellation return.
                OnProcessingEnded();
            }

            // This is reached after normal completion or after the outer catch, so a run that
            // fails part-way keeps the sub-edges built so far.
            _subEdges = subEdges;

        }
    }

    /// <summary>
    /// Pre-file-check variant of <see cref="ConstructSubEdgesHandler"/>. Runs when pre-file-check edges
    /// were collected. Source SplitInfos come from <see cref="PreFileCheckCollectSplitDataHandler"/>.
    /// </summary>
    public sealed class PreFileCheckConstructSubEdgesHandler : ConstructSubEdgesHandler
    {
        /// <summary>
        /// The constructor fixes addToDb to false, so ProcessSplitPoints is always called with
        /// false for this variant.
        /// </summary>
        public PreFileCheckConstructSubEdgesHandler(BlockLotElements blockLotElements)
            : base(blockLotElements,
                   addToDb: false,
                   includeRoadEdgeSplits: true,
                   includeLotLinePropertyLineSplits: false)
        {
        }

        /// <summary>
        /// A request from the checks cancellation source also stops the loop.
        /// </summary>
        protected override bool ShouldCancel =>
            base.ShouldCancel || ChecksCancellation.IsCancellationRequested();

        public override bool CanRun()
        {
            // CanRun here looks at the collected pre-file-check edges rather than SplitInfos. With
            // an empty SplitInfos list the loop runs zero times and SubEdges ends up empty.
            return PreFileCheckCollectedEdges.All(_blockLotElements).Count > 0;
        }

        protected override List<GeometryWrapperBase> GetEdgesToSplit()
        {
            // Both edge sources return the same collected set, matching the pre-file-check collect
            // handler.
            return PreFileCheckCollectedEdges.All(_blockLotElements);
        }

        protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            return PreFileCheckCollectedEdges.All(_blockLotElements);
        }
    }
}
