/*
 * Erases the feature lines recorded on the lot-line edges of the shared BlockLotElements and
 * resets each edge's feature line reference, id and result. Only edges holding a valid feature
 * line id are processed. Unlike creation, every erasure runs inside one transaction that is
 * committed once after the loop. Cancellation also commits, keeping deletions made so far.
 * Progress and diagnostic logging follow the same pattern as creation: periodic progress events,
 * and a buffered log flushed in batches of 50.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler for deleting feature lines
    /// </summary>
    public class DeleteFeatureLinesHandler : BaseFeatureLineHandler, IDeleteFeatureLinesHandler
    {
        #region Properties

        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.DeleteFeatureLines;

        #endregion

        #region Constructor

        public DeleteFeatureLinesHandler(BlockLotElements blockLotElements)
            : base(blockLotElements)
        {
        }

        #endregion

        #region Public Methods

        public override void Execute()
        {
            DeleteFeatureLinesAction();
        }

        public override bool CanRun()
        {
            // Same precondition as creation: the LotLines tuple must be present; an empty list is
            // allowed.
            return _blockLotElements.LotLines.HasValue;
        }

        #endregion

        #region Private Implementation Methods

        private void DeleteFeatureLinesAction()
        {
            // Early exit still raises OnProcessingEnded so listeners see the run end.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            string operationName = "Deleting feature lines";
            _logger.LogOperation("DeleteFeatureLines", "Starting feature line deletion");

            List<GeometryWrapperBase> edges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
            // The as-cast silently drops items that are not EdgeWrapperBase, and the id check
            // drops edges never given a feature line or already reset to ObjectId.Null.
            List<EdgeWrapperBase> edgesToProcess = edges
                .Select(e => e as EdgeWrapperBase)
                .Where(e => e != null && e.FeatureLineObjectId.HasValue && e.FeatureLineObjectId.Value.IsValid)
                .ToList();

            int totalEdges = edgesToProcess.Count;
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} edges with feature lines to delete out of {edges.Count} total edges\n");

            _logger.LogOperation("DeleteFeatureLines_Filtered", "Filtered edges for feature line deletion", new Dictionary<string, object>
            {
                { "FilteredEdgeCount", totalEdges },
                { "TotalEdges", edges.Count }
            });

            // The total passed here is the filtered count, so progress runs from 0 to totalEdges,
            // not to the full edge count.
            OnProcessingStarted(operationName, totalEdges, true);

            // Track statistics
            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            var diagnosticLog = new StringBuilder();

            try
            {
                using (TransactionContext tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "DeleteFeatureLinesAction"))
                {
                    // Objects below are opened through the document's top transaction rather than
                    // through the tx wrapper.
                    var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                    // A cancel raised before the loop commits an empty transaction and stops.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        tx.Complete();
                        return;
                    }

                    for (int i = 0; i < totalEdges; i++)
                    {
                        try
                        {
                            // Mid-loop cancellation completes the shared transaction, so erasures
                            // already made in this run are kept.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            var edge = edgesToProcess[i];
                            processed++;

                            // Verify feature line ID is valid
                            if (edge.FeatureLineObjectId == null || !edge.FeatureLineObjectId.Value.IsValid)
                            {
                                skipped++;
                                diagnosticLog.AppendLine($"Skipping edge with invalid feature line ID: {edge.ObjectId.Handle}");
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                    diagnosticLog.Clear();
                                }
                                continue;
                            }

                            // Delete the feature line
                            try
                            {
                                // The object is opened for write and erased; an AutoCAD error here
                                // leaves the edge's feature line fields untouched.
                                var featureLineDbObj = transaction.GetObject(edge.FeatureLineObjectId.Value, OpenMode.ForWrite);
                                featureLineDbObj.Erase();
                                successful++;

                                // Clear feature line references
                                edge.FeatureLineReference = null;
                                // Set to ObjectId.Null rather than null; HasValue stays true but
                                // IsValid is false, so a later run's filter skips this edge.
                                edge.FeatureLineObjectId = new ObjectId?(ObjectId.Null);

                                // Update the edge attributes
                                edge.Attributes.FeatureLineResult.Value = null;
                                edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.None;
                                edge.Attributes.FeatureLineResult.HandleId = string.Empty;

                                diagnosticLog.AppendLine($"Feature line deleted: {featureLineDbObj.ObjectId.Handle}");

                                // Flushes the buffered log on every 50th successful deletion.
                                if (successful % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                    diagnosticLog.Clear();
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // AutoCAD errors only raise the error count; no message is logged
                                // and progress is not updated for this edge.
                                errors++;
                                continue;
                            }

                            // Update progress periodically
                            if (processed % 20 == 0 || i == totalEdges - 1)
                            {
                                string progressMessage = $"Deleting feature lines: {processed} of {totalEdges} processed";
                                UpdateProgressWithThrottling(progressMessage);

                                _logger.LogOperation($"DeleteFeatureLines_Batch_{i}", "Feature line deletion progress", new Dictionary<string, object>
                                {
                                    { "Processed", processed },
                                    { "Successful", successful },
                                    { "Skipped", skipped },
                                    { "Errors", errors },
                                    { "CurrentEdge", edge.ObjectId.Handle.Value }
                                });
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // Any other exception is logged with its loop index and the loop moves
                            // on to the next edge in the same transaction.
                            errors++;
                            string errorMsg = $"Unexpected error during feature line deletion at index {i}";
                            _logger.LogError($"DeleteFeatureLines_{i}_Critical", errorMsg, innerEx);
                            diagnosticLog.AppendLine($"Critical error in feature line deletion at index {i}: {innerEx.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                diagnosticLog.Clear();
                            }
                        }
                    }

                    // Flushes entries left below the 50-entry threshold.
                    if (diagnosticLog.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                    }

                    var completionDetails = new Dictionary<string, object>
                    {
                        { "TotalProcessed", processed },
                        { "Successful", successful },
                        { "Skipped", skipped },
                        { "Errors", errors },
                        { "TotalEdges", totalEdges }
                    };

                    _logger.LogOperation("DeleteFeatureLines_Complete", "Feature line deletion completed", completionDetails);
                    GradingFeatureLinesLogger.Debug($"\nFeature line deletion complete: {successful} feature lines deleted, {skipped} skipped, {errors} errors\n");

                    // Single commit for every erasure and edge reset made in the loop.
                    tx.Complete();
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"Critical failure in feature line deletion process";
                _logger.LogError("DeleteFeatureLines_Critical", errorMessage, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line deletion: {ex.Message}\n");
                OnProcessingEnded();
                // Rethrown after logging; the finally below still raises OnProcessingEnded.
                throw;
            }
            finally
            {
                OnProcessingEnded();
            }
        }

        #endregion
    }
}
