/*
 * Adds PI points to the feature line of each lot edge of a block inside one document transaction.
 * When asked, it also assigns elevations from a road surface, and it records a result for each
 * edge on the edge's attributes. The base class supplies the start, progress and end events and
 * the cancel flag that the loop checks. Edges without a live feature line are skipped, and a
 * failure on one edge is recorded before the loop moves on. Only a failure outside the per-edge
 * handling is rethrown. Debug text is buffered and written in batches.
 */
using LORDETEC.Civil3D.Common.Handlers.Interface;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.FeatureLine;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class AddPiPointsToFeatureLinesHandler
        : BaseFeatureLineHandler, IAddPiPointsHandler
    {
        /// <summary>
        /// Surface that elevations are sampled from; when it is null, no elevation is assigned even
        /// if _computeElevations is true.
        /// </summary>
        private readonly SurfaceWrapper _roadSurface;
        private bool _computeElevations;

        public override FeatureLineProcessType FeatureLineProcessType =>
            FeatureLineProcessType.AddPiPoints;

        /// <summary>
        /// Can be changed after construction; it is read for each edge, so a change takes effect on
        /// the next edge processed.
        /// </summary>
        public bool ComputeElevations
        {
            get => _computeElevations;
            set => _computeElevations = value;
        }

        public AddPiPointsToFeatureLinesHandler(
            BlockLotElements blockLotElements,
            SurfaceWrapper roadSurface = null,
            bool computeElevations = false)
            : base(blockLotElements)
        {
            _roadSurface = roadSurface;
            _computeElevations = computeElevations;
        }

        public override void Execute()
        {
            AddPiPointsAction();
        }

        /// <summary>
        /// Lot lines must be present; AddPiPointsAction checks this again through _canRun and ends
        /// at once when it is false.
        /// </summary>
        public override bool CanRun()
        {
            return _blockLotElements.LotLines.HasValue;
        }

        private void AddPiPointsAction()
        {
            // This early return raises ProcessingEnded without ProcessingStarted having been
            // raised.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var setMessage = "Adding pi and elevation points for each grading feature line";

            _logger.LogOperation("AddPiPoints", "Starting PI point addition");

            // Only valid edges that are not fully enclosed are taken; a missing Item1 gives an
            // empty list, so the run processes zero edges but still opens and completes a
            // transaction.
            var allEdges = _blockLotElements.LotLines?.Item1?
                .Where(e => e.IsValid && !e.FullyEnclosed)
                .Select(ed => ed as EdgeWrapperBase)
                .ToList() ?? new List<EdgeWrapperBase>();

            var edgesNeedingPiPoints = allEdges;

            GradingFeatureLinesLogger.Debug($"\nProcessing {edgesNeedingPiPoints.Count} edges needing PI points out of {allEdges.Count} total edges\n");

            _logger.LogOperation("AddPiPoints_Filtered", "Filtered edges for PI point addition", new Dictionary<string, object>
            {
                { "FilteredEdgeCount", edgesNeedingPiPoints.Count },
                { "TotalEdges", allEdges.Count }
            });

            // The count passed is the number of loop iterations; cancellation arrives later,
            // through OnProcessingProgressed setting _cancel.
            OnProcessingStarted(setMessage, edgesNeedingPiPoints.Count, true);

            var processedCount = 0;
            var successCount = 0;
            var skippedCount = 0;
            var errorCount = 0;

            // Collects skip and error lines and is written to the debug log every LOG_FREQUENCY
            // (50) skips or errors; whatever remains is written after the loop.
            var debugBuilder = new StringBuilder();

            try
            {
                // One transaction covers every edge; Complete is called on a normal finish and on
                // cancel, keeping the edges done so far, while a rethrown exception leaves the
                // block without calling it.
                using (var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddPiPointsAction"))
                {
                    for (var i = 0; i < edgesNeedingPiPoints.Count; i++)
                    {
                        EdgeWrapperBase ed = null;
                        try
                        {
                            // _cancel is only set when a progress event comes back with Cancel, so
                            // a request takes effect at the start of the next edge.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            ed = edgesNeedingPiPoints[i];
                            // Counted before the skip check, so processedCount includes skipped
                            // and failed edges and always equals i + 1 at this point.
                            processedCount++;

                            // Erased edges and edges with no feature line count as skipped and get
                            // no PiPointsResult update.
                            if (ed.ObjectId.IsErased || ed.FeatureLineReference == null)
                            {
                                skippedCount++;
                                debugBuilder.AppendLine($"Skipping edge without feature line: {ed.ObjectId.Handle.Value}");
                                if (skippedCount % LOG_FREQUENCY == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                    debugBuilder.Clear();
                                }
                                continue;
                            }

                            try
                            {
                                PiPointsPopulator.AddPiPointsToFeatureLine(ed);

                                // Elevation is assigned only after the PI points are added without
                                // error; an AutoCAD exception from either call goes to the catch
                                // below and marks the edge Invalid.
                                if (_computeElevations && _roadSurface != null)
                                {
                                    PiPointsPopulator.AssignElevationFromSurface(ed, _roadSurface, false, true);
                                }

                                successCount++;
                                ed.Attributes.PiPointsResult.ActionResultType = ActionResultType.Valid;
                                // The stored value is the edge's node count after insertion, or 0
                                // when Nodes is null.
                                ed.Attributes.PiPointsResult.Value = ed.Nodes?.Count ?? 0;
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex)
                            {
                                errorCount++;
                                debugBuilder.AppendLine($"Error adding PI points to feature line {ed.ObjectId.Handle.Value}: {ex.Message}");

                                if (errorCount % LOG_FREQUENCY == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                    debugBuilder.Clear();
                                }

                                ed.Attributes.PiPointsResult.Value = "Failed to add PI points";
                                ed.Attributes.PiPointsResult.Error = ex.Message;
                                ed.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                                // continue skips the progress check, just as the skip path does.
                                continue;
                            }

                            // Reports at processedCount 20, 40, ... and at the last index; with 45
                            // edges that gives 20, 40 and 45. If the last edge is skipped or
                            // fails, that final report is not made, and any report can still be
                            // dropped by the 150 ms throttle.
                            if (processedCount % PROGRESS_UPDATE_FREQUENCY == 0 || i == edgesNeedingPiPoints.Count - 1)
                            {
                                var progressMessage = $"Adding PI points: {processedCount} of {edgesNeedingPiPoints.Count} processed";
                                UpdateProgressWithThrottling(progressMessage);

                                // The loop index is part of the key, so each batch entry has its
                                // own name.
                                _logger.LogOperation($"AddPiPoints_Batch_{i}", "PI point addition progress", new Dictionary<string, object>
                                {
                                    { "Processed", processedCount },
                                    { "Successful", successCount },
                                    { "Skipped", skippedCount },
                                    { "Errors", errorCount },
                                    { "CurrentEdge", ed.ObjectId.Handle.Value },
                                    { "PointsAdded", ed.Nodes?.Count ?? 0 }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches every other failure on this edge, including failures in
                            // progress reporting or logging, and the loop goes on; ed is null only
                            // if the failure came before it was assigned.
                            errorCount++;

                            var errMessage = $"Failed to process PI points for edge. EdgeId: {ed?.ObjectId.Handle.Value}";

                            _logger.LogError($"AddPiPoints_{i}_Process", errMessage, ex);

                            debugBuilder.AppendLine($"Critical error adding PI points to edge: {ed?.ObjectId.Handle.Value} {ex.Message}");

                            if (errorCount % LOG_FREQUENCY == 0)
                            {
                                GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                                debugBuilder.Clear();
                            }

                            if (ed != null)
                            {
                                ed.Attributes.PiPointsResult.Value = "Failed to process PI points";
                                ed.Attributes.PiPointsResult.Error = ex.Message;
                                ed.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }

                    // Writes the lines that stayed below the flush threshold.
                    if (debugBuilder.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
                    }

                    var summary = new Dictionary<string, object>
                    {
                        { "TotalProcessed", processedCount },
                        { "Successful", successCount },
                        { "Skipped", skippedCount },
                        { "Errors", errorCount },
                        { "TotalEdges", edgesNeedingPiPoints.Count }
                    };

                    _logger.LogOperation("AddPiPoints_Complete", "PI point addition completed", summary);

                    GradingFeatureLinesLogger.Debug($"\nPI points addition complete: {successCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

                    tx.Complete();
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-edge catch, such as starting the
                // transaction or logging the summary; processing is ended and the exception is
                // rethrown.
                var criticalMsg = "Critical failure in PI points addition process";
                _logger.LogError("AddPiPoints_Critical", criticalMsg, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in PI points addition: {ex.Message}\n");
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
