/*
 * Collects the feature-line ids owned by one site and stores them as FeatureLineIds when the run
 * completes. It keeps only valid ids that open as feature lines inside a single transaction. It
 * does not merge siteless or current-space lines, does not remove duplicate ids, and writes no
 * names or points to shared state. Named lines are only counted for the completion log. Each item
 * gets a cancel check, progress is reported every 20 processed lines, and skips and errors are
 * tallied separately.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Uow;
using LORDETEC.Civil3D.Common.Uows;
using LORDETEC.Civil3D.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AeccDb = Autodesk.Civil.DatabaseServices;
using DbEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DbFeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Handler for retrieving feature lines that belong to a specific site (not siteless or loose).
    /// This provides better performance when only site-owned feature lines are needed.
    /// </summary>
    public class GetFeatureLinesFromSiteHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
    {
        /// <summary>
        /// Required; CanRun fails when it is null.
        /// </summary>
        private readonly AeccDb.Site _site;

        public override FeatureLineProcessType FeatureLineProcessType => 
            FeatureLineProcessType.GetFeatureLinesFromSite;
            
        /// <summary>
        /// Gets the collection of FeatureLine IDs that were retrieved from the active drawing.
        /// </summary>
        public List<ObjectId> FeatureLineIds => _featureLineIds;

        /// <summary>
        /// Left unchanged by cancelled or failed runs.
        /// </summary>
        private List<ObjectId> _featureLineIds = new List<ObjectId>();

        /// <summary>
        /// Initializes a new instance to process feature lines from the active drawing.
        /// </summary>
        /// <param name="selectedSite">The site to retrieve feature lines from.</param>
        public GetFeatureLinesFromSiteHandler(AeccDb.Site selectedSite) 
            : base(null)
        {
            _site = selectedSite;
        }

        /// <summary>
        /// Executes the process to retrieve feature lines from the site.
        /// </summary>
        public override void Execute()
        {
            GetFeatureLinesFromSiteAction();
        }

        /// <summary>
        /// Determines if the handler can run based on available feature lines in the site.
        /// </summary>
        public override bool CanRun()
        {
            // Only check if site exists, it can have feature lines or not
            return _site != null;
        }

        /// <summary>
        /// Core action to find and list feature lines from the specified site only.
        /// </summary>
        private void GetFeatureLinesFromSiteAction()
        {
            // CanRun only checks that a site is set, so a site with no feature lines still runs
            // and reports zero.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            _logger.LogOperation("GetFeatureLinesFromSite", "Starting site-only feature line collection");

            using (TransactionContext transactionContext = 
                TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetFeatureLinesFromSiteAction"))
            {
                Autodesk.AutoCAD.DatabaseServices.Transaction
                   tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                // Ends processing and completes the transaction before returning, so the progress
                // UI and transaction are both closed on this exit.
                if (_site == null || _cancel)
                {
                    if (_site == null)
                    {
                        _logger.LogOperation("GetFeatureLinesFromSite_NoSite", "No site is specified; cannot retrieve feature lines.");
                    }
                    OnProcessingEnded();
                    transactionContext.Complete();
                    return;
                }

                _logger.LogOperation("GetFeatureLinesFromSite_Site", "Collecting feature lines from site: " + _site.Name);

                // Get feature lines from the specified site only
                ObjectIdCollection siteFeatureLines = _site.GetFeatureLineIds();
                
                // Get valid feature lines
                List<ObjectId> allValidFeatureLines = siteFeatureLines.Cast<ObjectId>().Where(id => id.IsValid).ToList();

                // Ids are not passed through Distinct here, so this compares valid ids with the
                // site's raw total.
                GradingFeatureLinesLogger.Debug(
                    $"\nValid feature line IDs in site '{_site.Name}': {allValidFeatureLines.Count} of {siteFeatureLines.Count}\n");

                // Process feature lines with error handling
                var featureLineIds = new List<ObjectId>();
                // Counts every named line, so two lines sharing a name add two; the value feeds
                // only the completion log.
                int totalUniqueNames = 0;
                
                string message = $"Getting existing feature lines from site '{_site.Name}'";
                // The loop count given to the progress UI is the number of valid ids, and true
                // lets the user stop the run.
                OnProcessingStarted(message, allValidFeatureLines.Count, true);

                try
                {
                    _logger.LogOperation("GetFeatureLinesFromSite_Processing", "Processing collected feature lines", 
                        new System.Collections.Generic.Dictionary<string, object> { { "TotalFeatureLines", allValidFeatureLines.Count } });
                    
                    int processedFeatureLines = 0;
                    int skippedFeatureLines = 0;
                    int errorCount = 0;
                    
                    StringBuilder skippedItemsLog = new StringBuilder();

                    for (int i = 0; i < allValidFeatureLines.Count; i++)
                    {
                        ObjectId featureLineId = allValidFeatureLines[i];
                        
                        try
                        {
                            // Checked once per item before it is opened; this early return skips
                            // storing results and completes the transaction itself.
                            if (_cancel)
                            {
                                OnProcessingEnded();
                                transactionContext.Complete();
                                return;
                            }

                            // An id that opens as something other than a feature line casts to
                            // null and is counted as skipped, not as an error.
                            DbFeatureLine featureLine = tr.GetObject(featureLineId, OpenMode.ForRead) as DbFeatureLine;
                            if (featureLine == null)
                            {
                                skippedFeatureLines++;
                                skippedItemsLog.AppendLine($"Skipping invalid feature line: {featureLineId.Handle.Value}");
                                // The skip log is flushed every 50 skips so the builder does not
                                // grow unbounded.
                                if (skippedFeatureLines % 50 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(skippedItemsLog.ToString());
                                    skippedItemsLog.Clear();
                                }
                                continue;
                            }

                            if (!string.IsNullOrEmpty(featureLine.Name))
                            {
                                totalUniqueNames++;
                            }

                            featureLineIds.Add(featureLineId);
                            processedFeatureLines++;
                            
                            // With 7 ids where the third is skipped, processed reaches 6 at index
                            // 6, and a single report fires there reading 6 of 7 with 0 remaining,
                            // provided 150 ms have passed since the last update.
                            if (processedFeatureLines % 20 == 0 || i == allValidFeatureLines.Count - 1)
                            {
                                string progressMessage = $"Processing {processedFeatureLines} of {allValidFeatureLines.Count} feature lines. {allValidFeatureLines.Count - i - 1} remaining...";
                                UpdateProgressWithThrottling(progressMessage);
                                
                                _logger.LogOperation($"GetFeatureLinesFromSite_Process_{i}", "Processing feature lines batch", 
                                    new System.Collections.Generic.Dictionary<string, object> { 
                                        { "Processed", processedFeatureLines }, 
                                        { "Skipped", skippedFeatureLines }, 
                                        { "Errors", errorCount }, 
                                        { "CurrentFeatureLineId", featureLineId.Handle.Value }, 
                                        { "CurrentFeatureLineName", featureLine.Name } 
                                    });
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // AutoCAD runtime exceptions are counted without any log entry.
                            errorCount++;
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            string errorMessage = $"Unexpected error processing feature line. ObjectId: {featureLineId.Handle.Value}";
                            _logger.LogError($"GetFeatureLinesFromSite_Process_{i}", errorMessage, ex);
                            skippedItemsLog.AppendLine($"Unexpected error processing feature line {featureLineId.Handle.Value}: {ex.Message}");
                            
                            // errorCount covers both catch branches, so this flush every 50 errors
                            // also counts the silent AutoCAD failures.
                            if (errorCount % 50 == 0)
                            {
                                GradingFeatureLinesLogger.Debug(skippedItemsLog.ToString());
                                skippedItemsLog.Clear();
                            }
                        }
                    }

                    // Writes out whatever the periodic flushes left behind.
                    if (skippedItemsLog.Length > 0)
                    {
                        GradingFeatureLinesLogger.Debug(skippedItemsLog.ToString());
                    }

                    var resultDetails = new System.Collections.Generic.Dictionary<string, object> {
                        { "ProcessedFeatureLines", featureLineIds.Count },
                        { "UniqueNames", totalUniqueNames },
                        { "Skipped", skippedFeatureLines },
                        { "Errors", errorCount },
                        { "TotalAttempted", allValidFeatureLines.Count }
                    };
                    
                    _logger.LogOperation("GetFeatureLinesFromSite_Complete", "Site feature line collection completed", resultDetails);
                    
                    GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedFeatureLines} feature lines processed, {skippedFeatureLines} skipped, {errorCount} errors\n");

                    // Only a completed loop replaces the stored ids; nothing is written to
                    // FeatureLineUtils here.
                    _featureLineIds = featureLineIds;
                }
                catch (Exception ex)
                {
                    string failureMessage = "Critical failure in site-only feature line collection process";
                    _logger.LogError("GetFeatureLinesFromSite_Critical", failureMessage, ex);
                    GradingFeatureLinesLogger.Debug($"\nCritical error in site feature line collection: {ex.Message}\n");
                    OnProcessingEnded();
                    // ProcessingEnded is raised here and again by finally before the exception
                    // propagates; the Complete call below is not reached on this path.
                    throw;
                }
                finally
                {
                    // Runs on normal completion as well as after the critical catch.
                    OnProcessingEnded();
                }

                // Reached only when the loop finishes without cancellation or a rethrown
                // exception.
                transactionContext.Complete();
            }
        }
    }
}
