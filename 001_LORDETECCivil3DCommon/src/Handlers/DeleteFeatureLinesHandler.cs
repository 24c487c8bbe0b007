/*
 * Erases the feature lines linked to the lot-line edges in BlockLotElements and clears each edge's
 * link and FeatureLineResult. Only edges whose FeatureLineObjectId holds a valid id are
 * considered. All of them are handled in one shared transaction context, which is completed at the
 * end or on cancellation. AutoCAD errors on an edge are only counted, other per-edge exceptions
 * are logged, and the queued messages are flushed in groups of 50.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class DeleteFeatureLinesHandler : BaseFeatureLineHandler, IDeleteFeatureLinesHandler
    {
        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.DeleteFeatureLines;
        public DeleteFeatureLinesHandler(BlockLotElements blockLotElements) : base(blockLotElements)
        {
        }
        public override void Execute()
        {
            DeleteFeatureLinesAction();
        }
        public override bool CanRun()
        {
            // Only the presence of the LotLines tuple is checked, so an empty edge list still
            // passes.
            return _blockLotElements.LotLines.HasValue;
        }
        private void DeleteFeatureLinesAction()
        {
            // A run that cannot start or was cancelled never raises OnProcessingStarted but still
            // raises OnProcessingEnded.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var processingType = "Deleting feature lines";
            _logger.LogOperation("DeleteFeatureLines", "Starting feature line deletion", null);

            var edges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
            // The as-cast drops elements that are not EdgeWrapperBase, and edges with no id or an
            // invalid id are dropped too. The kept wrappers are the same objects held in LotLines,
            // so clearing their fields updates the shared list.
            var filteredEdges = edges
                .Select(e => e as EdgeWrapperBase)
                .Where(e => e != null && e.FeatureLineObjectId.HasValue && e.FeatureLineObjectId.Value.IsValid)
                .ToList();

            int totalEdges = filteredEdges.Count;
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} edges with feature lines to delete out of {edges.Count} total edges\n");
            _logger.LogOperation("DeleteFeatureLines_Filtered", "Filtered edges for feature line deletion",
                new Dictionary<string, object> {
                    { "FilteredEdgeCount", totalEdges },
                    { "TotalEdges", edges.Count }
                });

            OnProcessingStarted(processingType, totalEdges, true);

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            var messageQueue = new StringBuilder();

            try
            {
                // Every erasure in the pass shares this one context; the top transaction is read
                // once, after the context starts, and each feature line is opened through it.
                using (var context = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument, "DeleteFeatureLinesAction"))
                {
                    var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                    // Cancellation is checked before the loop and again for each edge. Either way
                    // the shared context is completed before returning, and the summary log is
                    // skipped.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        context.Complete();
                        return;
                    }

                    for (int i = 0; i < totalEdges; i++)
                    {
                     
                        try
                        {
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                context.Complete();
                                return;
                            }

                            var edge = filteredEdges[i];
                            processed++;

                            var objId = edge.FeatureLineObjectId;

                            // Such an edge counts as skipped and nothing is opened for it.
                            if (!objId.HasValue || !objId.Value.IsValid)
                            {
                                skipped++;
                                messageQueue.AppendLine($"Skipping edge with invalid feature line ID: {edge.ObjectId.Handle}");
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                    messageQueue.Clear();
                                }
                                continue;
                            }

                            try
                            {
                                
                                // The edge's reference, id and result are cleared only after Erase
                                // returns, so an edge whose erase threw keeps its link.
                                var fl = transaction.GetObject(objId.Value, OpenMode.ForWrite);
                                fl.Erase();

                                successful++;

                                edge.FeatureLineReference = null;
                                edge.FeatureLineObjectId = ObjectId.Null;
                                edge.Attributes.FeatureLineResult.Value = null;
                                edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.None;
                                edge.Attributes.FeatureLineResult.HandleId = string.Empty;

                                // The handle is read from the erased object; the queue is flushed
                                // on every 50th successful deletion.
                                messageQueue.AppendLine($"Feature line deleted: {fl.ObjectId.Handle}");
                                if (successful % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                    messageQueue.Clear();
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // AutoCAD runtime errors only raise the error count: nothing is
                                // queued and the edge is left as it was.
                                errors++;
                                continue;
                            }

                            // Progress and batch logging run on every 20th processed edge or on
                            // the last index, and only after a successful erase, since skip and
                            // error paths continue first.
                            if (processed % 20 == 0 || i == totalEdges - 1)
                            {
                                var message = $"Deleting feature lines: {processed} of {totalEdges} processed";
                                UpdateProgressWithThrottling(message);

                                _logger.LogOperation($"DeleteFeatureLines_Batch_{i}", "Feature line deletion progress",
                                    new Dictionary<string, object> {
                                        { "Processed", processed },
                                        { "Successful", successful },
                                        { "Skipped", skipped },
                                        { "Errors", errors },
                                        { "CurrentEdge", edge.ObjectId.Handle.Value }
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is logged and queued with the loop index, and
                            // the loop moves on to the next edge.
                            errors++;
                            var message = $"Unexpected error during feature line deletion at index {i}";
                            _logger.LogError($"DeleteFeatureLines_{i}_Critical", message, ex);
                            messageQueue.AppendLine($"Critical error in feature line deletion at index {i}: {ex.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                messageQueue.Clear();
                            }
                        }
                    }
                    // Queued messages left below the flush threshold are written, then totals are
                    // logged before the shared context is completed.
                    if (messageQueue.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                    }

                    var finalDetails = new Dictionary<string, object>
                    {
                        { "TotalProcessed", processed },
                        { "Successful", successful },
                        { "Skipped", skipped },
                        { "Errors", errors },
                        { "TotalEdges", totalEdges }
                    };

                    _logger.LogOperation("DeleteFeatureLines_Complete", "Feature line deletion completed", finalDetails);

                    GradingFeatureLinesLogger.Debug($"\nFeature line deletion complete: " +
                        $"{successful} feature lines deleted, {skipped} skipped, {errors} errors\n");

                    context.Complete();
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-edge handling, such as starting the transaction
                // or the summary logging; they are logged and rethrown to the caller.
                var message = $"Critical failure in feature line deletion process";
                _logger.LogError($"DeleteFeatureLines_Critical", message, e);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line deletion: {e.Message}\n");
                OnProcessingEnded();
                throw;
            }
            finally
            {
                OnProcessingEnded();
            }
        }
    }
}
