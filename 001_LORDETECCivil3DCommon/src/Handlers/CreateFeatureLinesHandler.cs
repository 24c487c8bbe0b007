/*
 * Creates grading feature lines for the lot-line edges in BlockLotElements and places them on the
 * site passed to the constructor. Execute runs the creation pass and, even when the pass throws,
 * ends with FeatureLineUtils.Cleanup. The pass filters the edges, then handles each one in its own
 * transaction context. It writes success or failure into the edge's FeatureLineResult and stores
 * the returned wrapper back into the shared LotLines list. Counters drive throttled progress and
 * structured logs, and a final report groups the created lines by the site that actually owns
 * them.
 */
using Autodesk.Civil.DatabaseServices;

using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class CreateFeatureLinesHandler : BaseFeatureLineHandler, ICreateFeatureLinesHandler
    {
        /// <summary>
        /// Creation and the owning-site report both read this field rather than the Site property,
        /// so reassigning Site after construction does not change where lines are placed.
        /// </summary>
        private readonly Site _site;
        private readonly SiteManager _siteManager;
        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.CreateFeatureLine;
        public Site Site { get; set; }
        public CreateFeatureLinesHandler(BlockLotElements blockLotElements, Site selectedSite, SiteManager siteManager) : base(blockLotElements)
        {
            _site = selectedSite;
            _siteManager = siteManager;
            Site = selectedSite;
        }
        public override void Execute()
        {
            try
            {
                CreateFeatureLinesAction();
            }
            finally
            {
                FeatureLineUtils.Cleanup();
            }
        }
        public override bool CanRun()
        {
            // Only the presence of the LotLines tuple is checked, so an empty edge list passes and
            // gives a pass over zero edges.
            return _blockLotElements.LotLines.HasValue;
        }
        /// <summary>
        /// Counts edges per owning site name, with case-insensitive keys and null names counted as
        /// "&lt;siteless&gt;", and logs the result once. Errors are logged, not rethrown, so the
        /// report cannot fail the pass. Example: two edges on a site named "Lots" plus one edge
        /// without a feature line log OwningSites "Lots=2" and WithoutFeatureLine 1.
        /// </summary>
        private void ReportTrueOwningSites(List<GeometryWrapperBase> edges)
        {
            if (edges == null || edges.Count == 0) return;
            try
            {
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int withoutFeatureLine = 0;

                using (var ctx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ReportTrueOwningSites"))
                {
                    var ownerTx = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    var civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                    foreach (var e in edges)
                    {
                        // A missing id, or an element that is not an EdgeWrapperBase, becomes
                        // ObjectId.Null, which fails IsValid and is counted as having no feature
                        // line.
                        var flId = (e as EdgeWrapperBase)?.FeatureLineObjectId ?? Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                        if (!flId.IsValid || flId.IsErased)
                        {
                            withoutFeatureLine++;
                            continue;
                        }
                        var owner = FeatureLineSiteResolver.ResolveSiteName(flId, ownerTx, civilDoc) ?? "<siteless>";
                        counts[owner] = counts.TryGetValue(owner, out var c) ? c + 1 : 1;
                    }
                    ctx.Complete();
                }

                var detail = new Dictionary<string, object>
                {
                    ["SelectedSite"] = _site?.Name ?? "<none>",
                    ["EdgesInspected"] = edges.Count,
                    ["WithoutFeatureLine"] = withoutFeatureLine,
                    ["OwningSites"] = string.Join(", ", counts.Select(kv => $"{kv.Key}={kv.Value}"))
                };
                _logger.LogOperation("CreateFeatureLines_TrueOwningSites", "Site each created feature line actually belongs to", detail);
            }
            catch (Exception ex)
            {
                _logger.LogError("CreateFeatureLines_TrueOwningSites", "Could not resolve the owning site of the created feature lines", ex);
            }
        }
        private void CreateFeatureLinesAction()
        {
            // A run that cannot start or was cancelled never raises OnProcessingStarted but still
            // raises OnProcessingEnded.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var processingType = "Create grading feature lines";
            // This is the same list object as LotLines.Item1, so writing into LotLines.Value.Item1
            // below changes it too.
            var edges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();

            // The filter casts every element to EdgeWrapperBase and keeps only edges that are not
            // erased, report IsValid and are not FullyEnclosed.
            var validEdges = edges
                .Where(e => !((EdgeWrapperBase)e).ObjectId.IsErased 
                    && ((EdgeWrapperBase)e).IsValid 
                    && !((EdgeWrapperBase)e).FullyEnclosed
                    )
                .ToList();

            int totalEdges = validEdges.Count;
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdges} valid edges out of {edges.Count} total edges\n");

            OnProcessingStarted(processingType, totalEdges, true);
            
            _logger.LogOperation("CreateFeatureLines", "Starting feature line creation", 
                new Dictionary<string, object> {
                    { "TotalEdges", edges.Count },
                    { "ValidEdges", totalEdges }
                });

            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            var messageQueue = new StringBuilder();

            try
            {
                for (int i = 0; i < totalEdges; i++)
                {
                   
                    // Every path through the body calls Complete on this per-edge context; the
                    // erased, AutoCAD-exception and unexpected-exception paths call Abort first.
                    using (var context = TransactionContext.StartTransaction(
                        DocumentManager.ActiveDocument, "CreateFeatureLinesAction"))
                    {
                        // Declared outside the inner try so the general catch can mark the edge as
                        // failed; it is still null if the exception comes before the edge is
                        // picked.
                        EdgeWrapperBase currentEdge = null;
                        try
                        {
                            // Returning here skips the summary log and the owning-site report, but
                            // the finally still runs.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                context.Complete();
                                return;
                            }

                            var edge = (EdgeWrapperBase)validEdges[i];
                            currentEdge = edge;
                            processed++;

                            _logger.LogOperation($"CreateFeatureLine_{i}", "Processing edge", new Dictionary<string, object> {
                            { "EdgeId", edge.ObjectId.Handle.Value },
                            { "IsErased", edge.ObjectId.IsErased }
                        });

                            // The message queue is shared by skips and errors and is flushed
                            // whenever either counter reaches a multiple of 50, so a flush can
                            // hold both kinds.
                            if (edge.ObjectId.IsErased)
                            {
                                skipped++;
                                messageQueue.AppendLine($"Skipping erased edge with handle {edge.ObjectId.Handle}");
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                    messageQueue.Clear();
                                }
                                context.Abort();
                                context.Complete();
                                continue;
                            }

                            try
                            {
                                // The edge is passed by ref, so the wrapper may be replaced; every
                                // later line reads the id, reference and attributes from the
                                // returned edge.
                                FeatureLineUtils.CreateFeatureLine(ref edge, _site, _siteManager, true);
                                successful++;
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception acEx)
                            {
                                errors++;
                                messageQueue.AppendLine($"Error creating feature line for edge {edge.ObjectId.Handle.Value}: {acEx.Message}");
                                if (errors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                    messageQueue.Clear();
                                }
                                edge.Attributes.FeatureLineResult.Value = "Failed to create feature line";
                                edge.Attributes.FeatureLineResult.Error = acEx.Message;
                                edge.Attributes.FeatureLineResult.HandleId = "";
                                edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                                context.Abort();
                                context.Complete();
                                continue;
                            }

                            // A call that returns without throwing but leaves no usable id is
                            // counted as an error, and the success already counted is taken back.
                            // Error text set during creation is kept. This path calls Complete
                            // without Abort.
                            if (!edge.FeatureLineObjectId.HasValue || edge.FeatureLineObjectId.Value.IsNull ||
                                edge.FeatureLineObjectId.Value.IsErased)
                            {
                                successful--;
                                errors++;
                                var result = edge.Attributes.FeatureLineResult;
                                if (string.IsNullOrEmpty(result.Error))
                                {
                                    result.Error = "Feature line creation failed";
                                }
                                result.HandleId = "";
                                result.ActionResultType = ActionResultType.Invalid;
                                context.Complete();
                                continue;
                            }

                            edge.Attributes.FeatureLineResult.Value = edge.FeatureLineReference?.Name;
                            edge.Attributes.FeatureLineResult.HandleId = edge.FeatureLineObjectId.HasValue 
                                ? edge.FeatureLineObjectId.Value.Handle.ToString() 
                                : "";
                            edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;

                            // validEdges[i] still holds the pre-creation wrapper, so IndexOf finds
                            // its slot in the full list. Example: edges [A, B, C] with B filtered
                            // out gives validEdges [A, C]; for i = 1, IndexOf(C) is 2, so slot 2
                            // gets the new wrapper.
                            if (_blockLotElements.LotLines.HasValue)
                            {
                                _blockLotElements.LotLines.Value.Item1[edges.IndexOf(validEdges[i])] = edge;
                            }

                            // Progress is only reported after a success, because every other path
                            // continues first. Example: with 45 successful edges, updates come at
                            // 20, 40 and the last index.
                            if (processed % 20 == 0 || i == totalEdges - 1)
                            {
                                var message = $"Creating feature lines: {processed} of {totalEdges} processed";
                                UpdateProgressWithThrottling(message);

                                _logger.LogOperation($"CreateFeatureLine_Batch_{i}", "Feature line creation progress", 
                                    new Dictionary<string, object> {
                                        { "Processed", processed },
                                        { "Successful", successful },
                                        { "Skipped", skipped },
                                        { "Errors", errors },
                                        { "CurrentEdgeId", edge.ObjectId.Handle.Value }
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other per-edge exception is logged, queued and recorded on
                            // currentEdge when it is set, and the loop goes on to the next edge.
                            errors++;
                            var msg = $"Failed to create grading feature line. FailedEdgeId: {currentEdge?.HandleId}";
                            _logger.LogError($"CreateFeatureLine_{i}_Critical", msg, ex);
                            messageQueue.AppendLine($"Critical error creating feature line: {currentEdge?.HandleId} {ex.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(messageQueue.ToString());
                                messageQueue.Clear();
                            }
                            if (currentEdge != null)
                            {
                                currentEdge.Attributes.FeatureLineResult.Value = "Failed to create grading feature line";
                                currentEdge.Attributes.FeatureLineResult.Error = ex.Message;
                                currentEdge.Attributes.FeatureLineResult.HandleId = "";
                                currentEdge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                            }
                            context.Abort();
                            context.Complete();
                            continue;
                        }

                        context.Complete();
                    }
                }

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

                _logger.LogOperation("CreateFeatureLines_Complete", "Feature line creation completed", finalDetails);

                // Runs only after a pass that was not cancelled and did not throw.
                ReportTrueOwningSites(validEdges);

                GradingFeatureLinesLogger.Debug($"\nFeature lines creation complete: " +
                    $"{successful} feature lines created, {skipped} skipped, {errors} errors\n");
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-edge handling, such as starting a transaction
                // or the summary logging; they are logged and rethrown, and Execute still runs the
                // cleanup.
                var message = $"Failed to create feature lines, ErrorStatus: {ex.Source}";
                _logger.LogError("CreateFeatureLines_Creation", message, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line creation: {ex.Message}\n");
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
