/*
 * Creates a Civil 3D feature line for each usable lot-line edge in the shared BlockLotElements,
 * records the outcome on each edge's attributes, and then logs which site each new feature line
 * belongs to. Execute runs the creation pass and then FeatureLineUtils.Cleanup in a finally block,
 * so cleanup runs even when creation throws. Each edge is handled in its own transaction, so a
 * failed edge is aborted without undoing edges that were already committed. Progress goes through
 * the base class's OnProcessingStarted, UpdateProgressWithThrottling and OnProcessingEnded.
 * Diagnostic messages are buffered in a StringBuilder and written out in batches.
 */
using System.Text;
using LORDETEC.Civil3D.Common.Services;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DataShortcuts;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Loggers;


using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler for creating feature lines from lot line edges
    /// </summary>
    public class CreateFeatureLinesHandler : BaseFeatureLineHandler, ICreateFeatureLinesHandler
    {
        #region Fields

        /// <summary>
        /// Site passed to every CreateFeatureLine call and reported as the selected site in the
        /// owning-site summary.
        /// </summary>
        private readonly Site _site;
        private readonly SiteManager _siteManager;

        #endregion
        #region Properties

        public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.CreateFeatureLine;
        /// <summary>
        /// Settable, but creation and reporting read _site, so assigning Site after construction
        /// does not change the site that new feature lines are created in.
        /// </summary>
        public Site Site { get; set; }

        #endregion

        #region Constructor

        public CreateFeatureLinesHandler(BlockLotElements blockLotElements, Site selectedSite, SiteManager siteManager)
            : base(blockLotElements)
        {
            _site = selectedSite;
            _siteManager = siteManager;
            Site = selectedSite;
        }

        #endregion

        #region Public Methods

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
            // True whenever the LotLines tuple is present, even if its edge list is empty; an
            // empty list simply yields zero iterations.
            return _blockLotElements.LotLines.HasValue;
        }

        #endregion

        #region Private Implementation Methods
        /// <summary>
        /// After the feature lines are created, resolves and reports the site owning each one.
        /// Read-only: resolves the owning site, logs one line, changes nothing.
        /// </summary>
        private void ReportTrueOwningSites(List<GeometryWrapperBase> edges)
        {
            // Nothing to report when creation had no edges, so no transaction is opened.
            if (edges == null || edges.Count == 0)
            {
                return;
            }

            try
            {
                // Counts feature lines per owning site name; the case-insensitive comparer merges
                // names that differ only in case, such as "Lots" and "lots", under the spelling
                // seen first.
                Dictionary<string, int> ownerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Edges whose feature line id is null, invalid or erased are only counted here,
                // never resolved.
                int withoutFeatureLine = 0;

                // A separate transaction is opened here because the per-edge transactions of the
                // creation pass have all ended by now.
                using (TransactionContext tx = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument, "ReportTrueOwningSites"))
                {
                    // Resolve with the active top transaction
                    Transaction tx0 = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    CivilDocument d0 = CivilApplication.ActiveDocument;

                    foreach (GeometryWrapperBase edge in edges)
                    {
                        // An item that is not an EdgeWrapperBase, or has no feature line id, falls
                        // through to ObjectId.Null and is counted as having no feature line.
                        ObjectId flId = (edge as EdgeWrapperBase)?.FeatureLineObjectId ?? ObjectId.Null;
                        if (!flId.IsValid || flId.IsErased)
                        {
                            withoutFeatureLine++;
                            continue;
                        }

                        string owner = FeatureLineSiteResolver.ResolveSiteName(flId, tx0, d0);
                        if (string.IsNullOrEmpty(owner))
                        {
                            // Feature lines with no resolvable site are grouped under one
                            // placeholder key instead of being dropped from the summary.
                            owner = "<siteless>";
                        }

                        // Adds one to the existing count or starts at 1; for example, three lines
                        // in "Lots" and one unresolved line give Lots=3 and <siteless>=1.
                        ownerCounts[owner] = ownerCounts.TryGetValue(owner, out int seen) ? seen + 1 : 1;
                    }

                    tx.Complete();
                }

                // OwningSites is flattened to one string such as "Lots=3, <siteless>=1" so the
                // whole summary fits in a single log entry.
                Dictionary<string, object> details = new Dictionary<string, object>
                {
                    { "SelectedSite", (_site as Autodesk.Civil.DatabaseServices.Entity)?.Name ?? "<none>" },
                    { "EdgesInspected", edges.Count },
                    { "WithoutFeatureLine", withoutFeatureLine },
                    { "OwningSites", string.Join(", ", ownerCounts.Select(entry => entry.Key + "=" + entry.Value.ToString())) }
                };

                _logger.LogOperation(
                    "CreateFeatureLines_TrueOwningSites",
                    "Site each created feature line actually belongs to",
                    details);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed, so the report can never fail the creation run
                // that calls it.
                _logger.LogError(
                    "CreateFeatureLines_TrueOwningSites",
                    "Could not resolve the owning site of the created feature lines",
                    ex);
            }
        }

        private void CreateFeatureLinesAction()
        {
            // _canRun and _cancel come from the base class; the early exit still raises
            // OnProcessingEnded so listeners see the run end.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            string operationName = "Create grading feature lines";
            // A missing LotLines tuple becomes an empty list, so the filter and loop below run
            // with zero edges.
            List<GeometryWrapperBase> edges = _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();

            // Filter valid, non-erased edges that are not fully enclosed
            List<GeometryWrapperBase> edgesToProcess = edges
                .Where(e => !((EdgeWrapperBase)e).ObjectId.IsErased && ((EdgeWrapperBase)e).IsValid && !((EdgeWrapperBase)e).FullyEnclosed)
                .ToList();

            // The filter casts every item to EdgeWrapperBase, so any other item type in Item1
            // throws before OnProcessingStarted is raised.
            int totalEdgesToProcess = edgesToProcess.Count;
            GradingFeatureLinesLogger.Debug($"\nProcessing {totalEdgesToProcess} valid edges out of {edges.Count} total edges\n");

            OnProcessingStarted(operationName, totalEdgesToProcess, true);

            _logger.LogOperation("CreateFeatureLines", "Starting feature line creation", new Dictionary<string, object>
            {
                { "TotalEdges", edges.Count },
                { "ValidEdges", totalEdgesToProcess }
            });

            // Track statistics
            int processed = 0;
            int successful = 0;
            int skipped = 0;
            int errors = 0;

            var diagnosticLog = new StringBuilder();

            try
            {
                // One transaction per edge means one edge failing does not roll back feature lines
                // already created for earlier edges.
                for (int i = 0; i < totalEdgesToProcess; i++)
                {
                    using (TransactionContext tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CreateFeatureLinesAction"))
                    {
                        EdgeWrapperBase currentEdge = null;

                        try
                        {
                            // Cancellation is checked once per edge; the empty transaction is
                            // completed and the loop stops, keeping edges already committed.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                tx.Complete();
                                return;
                            }

                            var edge = (EdgeWrapperBase)edgesToProcess[i];
                            currentEdge = edge;
                            processed++;

                            _logger.LogOperation($"CreateFeatureLine_{i}", "Processing edge", new Dictionary<string, object>
                            {
                                { "EdgeId", edge.ObjectId.Handle.Value },
                                { "IsErased", edge.ObjectId.IsErased }
                            });

                            // Edges can still be erased after filtering; they are counted as
                            // skipped and get no FeatureLineResult change.
                            if (edge.ObjectId.IsErased)
                            {
                                skipped++;
                                diagnosticLog.AppendLine($"Skipping erased edge with handle {edge.ObjectId.Handle}");
                                // The buffered log is flushed on every 50th skip, for example at
                                // skipped 50 and 100, to bound its size.
                                if (skipped % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                    diagnosticLog.Clear();
                                }
                                // On this path and on each failure path, the transaction is
                                // aborted before Complete is called.
                                tx.Abort();
                                tx.Complete();
                                continue;
                            }

                            // Create the feature line
                            try
                            {
                                // edge is passed by ref, so the call can replace the wrapper; the
                                // replacement is what gets its result recorded and written back
                                // below.
                                FeatureLineUtils.CreateFeatureLine(ref edge, _site, _siteManager, true);
                                successful++;
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex)
                            {
                                errors++;
                                diagnosticLog.AppendLine($"Error creating feature line for edge {edge.ObjectId.Handle.Value}: {ex.Message}");
                                if (errors % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                    diagnosticLog.Clear();
                                }
                                // Set operation result as failed
                                edge.Attributes.FeatureLineResult.Value = "Failed to create feature line";
                                edge.Attributes.FeatureLineResult.Error = ex.Message;
                                edge.Attributes.FeatureLineResult.HandleId = "";
                                edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                                tx.Abort();
                                tx.Complete();
                                continue;
                            }

                            // Verify that a valid feature line was created
                            if (edge.FeatureLineObjectId == null ||
                                edge.FeatureLineObjectId.Value.IsNull ||
                                edge.FeatureLineObjectId.Value.IsErased)
                            {
                                successful--; // Adjust count since this was counted as successful earlier
                                errors++;
                                // Reached when the call returned without throwing but left no
                                // usable feature line id; an error message already set by the call
                                // is kept, and only an empty one is filled in.
                                var result = edge.Attributes.FeatureLineResult;
                                if (string.IsNullOrEmpty(result.Error))
                                    result.Error = "Feature line creation failed";
                                result.HandleId = "";
                                result.ActionResultType = ActionResultType.Invalid;
                                tx.Complete();

                                continue;
                            }

                            // Only update success information after confirming valid FL
                            edge.Attributes.FeatureLineResult.Value = edge.FeatureLineReference?.Name;
                            // The handle is stored as a string so the result can refer to the
                            // feature line independently of the ObjectId.
                            edge.Attributes.FeatureLineResult.HandleId = edge.FeatureLineObjectId.HasValue ? edge.FeatureLineObjectId.Value.Handle.ToString() : "";
                            edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;

                            // Update original collection
                            if (_blockLotElements.LotLines.HasValue)
                            {
                                // IndexOf finds the edge's position in the unfiltered list; for
                                // example, if the third usable edge is at index 7 of Item1, index
                                // 7 now holds the possibly replaced wrapper.
                                _blockLotElements.LotLines.Value.Item1[edges.IndexOf(edgesToProcess[i])] = edge;
                            }

                            // Update progress periodically
                            if (processed % 20 == 0 || i == totalEdgesToProcess - 1)
                            {
                                string progressMessage = $"Creating feature lines: {processed} of {totalEdgesToProcess} processed";
                                UpdateProgressWithThrottling(progressMessage);

                                _logger.LogOperation($"CreateFeatureLine_Batch_{i}", "Feature line creation progress", new Dictionary<string, object>
                                {
                                    { "Processed", processed },
                                    { "Successful", successful },
                                    { "Skipped", skipped },
                                    { "Errors", errors },
                                    { "CurrentEdgeId", edge.ObjectId.Handle.Value }
                                });
                            }
                        }
                        catch (System.Exception innerEx)
                        {
                            // currentEdge is still null if the failure happened before it was
                            // assigned, such as in the cast, so no result is written in that case.
                            errors++;
                            string failedEdgeId = $"Failed to create grading feature line. FailedEdgeId: {currentEdge?.HandleId}";
                            _logger.LogError($"CreateFeatureLine_{i}_Critical", failedEdgeId, innerEx);
                            diagnosticLog.AppendLine($"Critical error creating feature line: {currentEdge?.HandleId} {innerEx.Message}");
                            if (errors % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(diagnosticLog.ToString());
                                diagnosticLog.Clear();
                                
                            }
                            if (currentEdge != null)
                            {
                                currentEdge.Attributes.FeatureLineResult.Value = $"Failed to create grading feature line";
                                currentEdge.Attributes.FeatureLineResult.Error = innerEx.Message;
                                currentEdge.Attributes.FeatureLineResult.HandleId = "";
                                currentEdge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Invalid;
                            }

                            tx.Abort();
                            tx.Complete();
                            continue;
                        }

                        // Normal path: the feature line and the edge's recorded result are
                        // committed for this edge alone.
                        tx.Complete();
                    }
                }

                // Flushes whatever is left below the 50-entry batch threshold.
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
                { "TotalEdges", totalEdgesToProcess }
            };

                // Counts here include skipped and failed edges, so Successful plus Skipped plus
                // Errors should equal TotalProcessed.
                _logger.LogOperation("CreateFeatureLines_Complete", "Feature line creation completed", completionDetails);

                // Report the sites that own the feature lines just created
                ReportTrueOwningSites(edgesToProcess);

                // The owning-site report above catches its own exceptions, so it cannot prevent
                // this summary line.
                GradingFeatureLinesLogger.Debug($"\nFeature lines creation complete: {successful} feature lines created, {skipped} skipped, {errors} errors\n");
            }
            catch (System.Exception ex)
            {
                // Only ex.Source goes into the message text; the exception itself goes to the
                // logger.
                string errorMessage = $"Failed to create feature lines, ErrorStatus: {ex.Source}";
                _logger.LogError("CreateFeatureLines_Creation", errorMessage, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in feature line creation: {ex.Message}\n");
                OnProcessingEnded();
                // Rethrown after logging; Execute's finally still runs FeatureLineUtils.Cleanup.
                throw; // Re-throw to allow the caller to handle the exception
            }
            finally
            {
                OnProcessingEnded();
            }
        }
        #endregion
    }
}
