/*
 * Gathers the object ids of every feature line reachable in the active drawing, from one chosen
 * site or from all sites, from the siteless collection and from the current space, and drops
 * duplicate and invalid ids. It then opens each id inside a single transaction and keeps the ones
 * that resolve to feature lines. Named lines are paired with their id, and also with a snapshot of
 * their points when the name appears among the feature-line results recorded on the lot-line edges
 * passed in at construction. A run reports progress and honours cancellation between items. When
 * it completes, it replaces both FeatureLineIds and the static
 * FeatureLineUtils.FeatureLinesByName.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Uow;
using LORDETEC.Civil3D.Common.Uows;
using LORDETEC.Civil3D.Common.Utilities;
using LORDETEC.Civil3D.Common.Wrappers;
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
    /// Handler for retrieving all existing feature lines from the current drawing.
    /// This includes feature lines from sites, siteless feature lines, and feature lines in the current space.
    /// </summary>
    public class GetAllFeatureLinesHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
    {
        /// <summary>
        /// When null, collection walks every site in the document instead of one.
        /// </summary>
        private readonly AeccDb.Site _site;
        /// <summary>
        /// Names of feature lines whose points are snapshotted during collection; all other named
        /// lines are recorded with null points.
        /// </summary>
        private readonly List<string> _featureLineNamesToReuse;

        public override FeatureLineProcessType FeatureLineProcessType => 
            FeatureLineProcessType.GetAllFeatureLines;
            
        /// <summary>
        /// Gets the collection of FeatureLine IDs that were retrieved from the active drawing.
        /// </summary>
        public List<ObjectId> FeatureLineIds => _featureLineIds;

        /// <summary>
        /// Stays an empty list until a run completes; cancelled or failed runs leave the previous
        /// value in place.
        /// </summary>
        private List<ObjectId> _featureLineIds = new List<ObjectId>();

        /// <summary>
        /// Initializes a new instance to process feature lines from the active drawing.
        /// </summary>
        /// <param name="selectedSite">Optional site that constrains the search scope. If null, all sites and siteless features are processed.</param>
        /// <param name="blockLotElements">Context containing block lot elements for naming logic.</param>
        public GetAllFeatureLinesHandler(AeccDb.Site selectedSite = null, BlockLotElements blockLotElements = null) 
            : base(null)
        {
            _site = selectedSite;
            // Only EdgeWrapperBase items count. A FeatureLineResult value that is not a string
            // becomes null and is dropped, as are empty names and the text of
            // ActionResultType.None, compared ordinally. A missing BlockLotElements, LotLines or
            // first item yields an empty list, so no points are snapshotted.
            _featureLineNamesToReuse = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>()
                .Select(edge => edge.Attributes?.FeatureLineResult?.Value as string)
                .Where(name => !string.IsNullOrEmpty(name) && 
                              !string.Equals(name, ActionResultType.None.ToString(), StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Executes the process to retrieve all feature lines from the drawing.
        /// </summary>
        public override void Execute()
        {
            GetAllFeatureLinesAction();
        }

        /// <summary>
        /// Determines if the handler can run based on available feature lines in the document.
        /// </summary>
        public override bool CanRun()
        {
            var activeDocument = CivilApplication.ActiveDocument;

            // All three sources are queried before the result is combined, so every call opens a
            // transaction for the current-space count even when the site already has feature
            // lines.
            bool hasSiteFeatureLines = _site != null && _site.GetFeatureLineIds().Count > 0;
            ObjectIdCollection silecessFeatureLineCollection = activeDocument.GetSitelessFeatureLineIds();
            bool hasCurrentSpaceFeatureLines = CurrentSpaceFeatureLinesCount > 0;
            bool hasSitelessFeatureLines = silecessFeatureLineCollection.Count > 0;

            return hasSiteFeatureLines || hasCurrentSpaceFeatureLines || hasSitelessFeatureLines;
        }

        /// <summary>
        /// Gets the count of feature lines in the current database space.
        /// </summary>
        private int CurrentSpaceFeatureLinesCount
        {
            get { return CountFeatureLinesInCurrentSpace(); }
        }

        /// <summary>
        /// Counts found feature lines in the current space.
        /// </summary>
        private int CountFeatureLinesInCurrentSpace()
        {
            using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CountFeatureLinesInCurrentSpace"))
            {
                // Works through the database's top transaction rather than any handle from the
                // context; with no active document the null-conditional chain leaves tr null, and
                // the exception from using it lands in the catch.
                Autodesk.AutoCAD.DatabaseServices.Transaction
                    tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

                try
                {
                    // Entities are classed by the DXF name of the id's runtime class, so no entity
                    // is opened here; only the length of the list is used.
                    List<ObjectId> featureLinesInCurrentSpace = ((BlockTableRecord)tr
                        .GetObject(DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead))
                        .Cast<ObjectId>()
                        .Where(id => id.ObjectClass.DxfName == "AeccDbFeatureLine")
                        .ToList();

                    transactionContext.Complete();
                    return featureLinesInCurrentSpace.Count;
                }
                catch (Exception ex)
                {
                    // Any failure is logged and counted as zero, so CanRun then relies on the
                    // other two sources.
                    _logger.LogError("CountFeatureLinesInCurrentSpace", "Failed to count feature lines in current space", ex);
                    GradingFeatureLinesLogger.Debug($"\nError counting feature lines: {ex.Message}\n");
                    transactionContext.Complete();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Core action to find and list every feature line within the active CAD session.
        /// </summary>
        private void GetAllFeatureLinesAction()
        {
            // _canRun re-runs CanRun, including its current-space count transaction, before any
            // work starts.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            _logger.LogOperation("GetAllFeatureLines", "Starting feature line collection");

            using (TransactionContext transactionContext = 
                TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetAllFeatureLinesAction"))
            {
                Autodesk.AutoCAD.DatabaseServices.Transaction
                   tr = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

                CivilDocument civilDocument = CivilApplication.ActiveDocument;

                List<ObjectId> allFeatureLines = new List<ObjectId>();
                ObjectIdCollection currentFeatureLines = new ObjectIdCollection();

                // Collect feature lines from sites
                _logger.LogOperation("GetAllFeatureLines_Sites", "Collecting feature lines from sites");
                
                // With a chosen site, only its feature lines are taken; otherwise each site id is
                // opened, and any object that is not a Site is passed over.
                if (_site != null)
                {
                    currentFeatureLines = _site.GetFeatureLineIds();
                    allFeatureLines.AddRange(currentFeatureLines.Cast<ObjectId>().ToList());
                }
                else
                {
                    foreach (ObjectId siteId in civilDocument.GetSiteIds())
                    {
                        if (tr.GetObject(siteId, OpenMode.ForRead) is AeccDb.Site site)
                        {
                            currentFeatureLines = site.GetFeatureLineIds();
                            allFeatureLines.AddRange(currentFeatureLines.Cast<ObjectId>().ToList());
                        }
                    }
                }

                // Collect siteless feature lines
                currentFeatureLines = civilDocument.GetSitelessFeatureLineIds();
                _logger.LogOperation("GetAllFeatureLines_Siteless", "Collecting siteless feature lines", 
                    new System.Collections.Generic.Dictionary<string, object> { { "SitelessCount", currentFeatureLines.Count } });
                allFeatureLines.AddRange(currentFeatureLines.Cast<ObjectId>().ToList());
                
                // Collect feature lines from current space
                _logger.LogOperation("GetAllFeatureLines_CurrentSpace", "Collecting feature lines from current space");
                BlockTableRecord currentSpace = (BlockTableRecord)tr.GetObject(
                    DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead);

                // The same id can arrive from more than one source; duplicates are removed in the
                // next step.
                allFeatureLines.AddRange(
                    currentSpace.Cast<ObjectId>()
                        .Where(id => id.ObjectClass.DxfName == "AeccDbFeatureLine"));

                // Get distinct valid feature lines
                List<ObjectId> allValidFeatureLines = allFeatureLines.Where(id => id.IsValid).Distinct().ToList();

                // Compares distinct valid ids with the raw total: a site supplying ids A and B,
                // plus a current space holding A, B and C, gives 3 of 5.
                GradingFeatureLinesLogger.Debug(
                    $"\nValid feature line IDs: {allValidFeatureLines.Count} of {allFeatureLines.Count}\n");

                // Process feature lines with error handling
                var featureLineIds = new List<ObjectId>();
                // Each entry carries the name, the id, and a point snapshot or null; only named
                // lines are added, while unnamed ones still go into featureLineIds.
                var featureLinesByName = new List<(string Name, ObjectId Id, Point3d[] Points)>();
                
                const string message = "Getting all existing feature lines";
                // The loop count given to the progress UI is the number of distinct valid ids, and
                // true lets the user stop the run.
                OnProcessingStarted(message, allValidFeatureLines.Count, true);

                try
                {
                    _logger.LogOperation("GetAllFeatureLines_Processing", "Processing collected feature lines", 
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
                            // Cancellation is checked once per item before it is opened; this
                            // early return skips publishing results and completes the transaction
                            // itself.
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
                                // Points are snapshotted only for names in the reuse list built by
                                // the constructor.
                                var featureLinePoints = _featureLineNamesToReuse.Contains(featureLine.Name)
                                    ? FeatureLineUtils.SnapshotFeatureLinePoints(
                                        featureLine,
                                        "feature-line-collection")
                                    : null;

                                featureLinesByName.Add((featureLine.Name, featureLineId, featureLinePoints));
                            }

                            featureLineIds.Add(featureLineId);
                            processedFeatureLines++;
                            
                            // Progress fires every 20 processed lines or at the last index, then
                            // also passes the 150 ms throttle. With 45 lines and none skipped,
                            // reports fall at 20, 40 and index 44 with 0 remaining. Because
                            // processed excludes skips, a skipped last id means that final report
                            // never fires.
                            if (processedFeatureLines % 20 == 0 || i == allValidFeatureLines.Count - 1)
                            {
                                string progressMessage = $"Processing {processedFeatureLines} of {allValidFeatureLines.Count} feature lines. {allValidFeatureLines.Count - i - 1} remaining...";
                                UpdateProgressWithThrottling(progressMessage);
                                
                                _logger.LogOperation($"GetAllFeatureLines_Process_{i}", "Processing feature lines batch", 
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
                            _logger.LogError($"GetAllFeatureLines_Process_{i}", errorMessage, ex);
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

                    // UniqueNames is the number of named entries recorded, not a count of distinct
                    // names.
                    var resultDetails = new System.Collections.Generic.Dictionary<string, object> {
                        { "ProcessedFeatureLines", featureLineIds.Count },
                        { "UniqueNames", featureLinesByName.Count },
                        { "Skipped", skippedFeatureLines },
                        { "Errors", errorCount },
                        { "TotalAttempted", allValidFeatureLines.Count }
                    };
                    
                    _logger.LogOperation("GetAllFeatureLines_Complete", "Feature line collection completed", resultDetails);
                    
                    GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedFeatureLines} feature lines processed, {skippedFeatureLines} skipped, {errorCount} errors\n");

                    _featureLineIds = featureLineIds;
                    // Replaces a static list shared through FeatureLineUtils, so the latest
                    // completed run overwrites whatever an earlier handler stored.
                    FeatureLineUtils.FeatureLinesByName = featureLinesByName;
                }
                catch (Exception ex)
                {
                    const string failureMessage = "Critical failure in feature line collection process";
                    _logger.LogError("GetAllFeatureLines_Critical", failureMessage, ex);
                    GradingFeatureLinesLogger.Debug($"\nCritical error in feature line collection: {ex.Message}\n");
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
