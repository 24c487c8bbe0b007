/*
 * Collects the feature line IDs assigned to one given site, opening each for read inside a single
 * transaction and reporting progress as it goes. Execute runs the collection, which first checks
 * CanRun and the inherited cancellation flag, then keeps the site's valid IDs, opens each as a
 * FeatureLine and records those that open. The kept IDs are published through FeatureLineIds only
 * after the whole loop finishes, so a cancelled or failed run leaves the earlier list, empty at
 * first, in place. Counts of processed, skipped and failed lines go to the logger and to debug
 * output.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Handles feature line collection when a site is explicitly selected in the UI.
/// </summary>
public class GetFeatureLinesFromSiteHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
{
    /// <summary>
    /// Set once by the constructor; when it is null, CanRun is false and no collection happens.
    /// </summary>
    private readonly Site _site;

    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.GetFeatureLinesFromSite;
    /// <summary>
    /// Returns the list itself, not a copy; a successful run replaces it with a new list.
    /// </summary>
    public List<ObjectId> FeatureLineIds => _featureLineIds;
    private List<ObjectId> _featureLineIds = new();


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="selectedSite">
    /// The site to collect feature lines from. Must not be <c>null</c>.
    /// </param>
    public GetFeatureLinesFromSiteHandler(Site selectedSite) : base()
    {
        _site = selectedSite;
    }


    /// <summary>
    /// Runs the whole collection synchronously, so FeatureLineIds holds the result when this
    /// returns.
    /// </summary>
    public override void Execute()
    {
        GetFeatureLinesFromSiteAction();
    }


    public override bool CanRun()
    {
        // For site-specific hygiene, we *require* a site.
        return _site != null;
    }


    /// <summary>
    /// Every exit path raises the ended notification, and every return after the transaction starts
    /// completes it; only a rethrown critical exception leaves without calling Complete.
    /// </summary>
    private void GetFeatureLinesFromSiteAction()
    {
        // Leaves before any transaction is opened when there is no site or the run was already
        // cancelled.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        _logger.LogOperation("GetFeatureLinesFromSite", "Starting site-only feature line collection");

        using var transactionContext =
            TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetFeatureLinesFromSiteAction");
        var trans = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

        // Logs the missing-site case by name, then ends processing and completes the transaction
        // as the other return paths do.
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

        // STEP 1: Collect feature lines ONLY from the provided site

        _logger.LogOperation("GetFeatureLinesFromSite_Site",
                             "Collecting feature lines from site: " + _site.Name);

        // Only validity is filtered here, and the IDs come straight from the site, so feature
        // lines from other sites or the current space are never included.
        var siteFeatureLineCollection = _site.GetFeatureLineIds();
        var tempFeatureLineIds =
            siteFeatureLineCollection
                .Cast<ObjectId>()
                .Where(id => id.IsValid)
                .ToList();

        GradingFeatureLinesLogger.Debug(
            $"\nValid feature line IDs in site '{_site.Name}': {tempFeatureLineIds.Count} of {siteFeatureLineCollection.Count}\n");

        // STEP 2: Process the valid feature lines

        List<ObjectId> processedFeatureLines = new List<ObjectId>();
        int featureLinesByNameCount = 0;
        string progress_msg = $"Getting existing feature lines from site '{_site.Name}'";

        // The total passed here is the number of valid IDs, which the progress messages below
        // count against, and the run is marked as cancellable.
        OnProcessingStarted(progress_msg, tempFeatureLineIds.Count, true);

        try
        {
            _logger.LogOperation("GetFeatureLinesFromSite_Processing", "Processing collected feature lines",
                                  new Dictionary<string, object>
                                  {
                                      ["TotalFeatureLines"] = tempFeatureLineIds.Count,
                                  });

            int processedCount = 0;
            int skippedCount = 0;
            int errorCount = 0;

            // Use StringBuilder for efficient log accumulation
            StringBuilder errorLogBuilder = new StringBuilder();

            for (int i = 0; i < tempFeatureLineIds.Count; i++)
            {
                ObjectId featureLineId = tempFeatureLineIds[i];

                try
                {
                    // Check for cancellation
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transactionContext.Complete();
                        return;
                    }

                    // The as cast yields null for an ID that opens as some other object type, and
                    // that case is counted as skipped, not as an error.
                    FeatureLine featureLine = trans.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;

                    // Skip if object is null
                    if (featureLine == null)
                    {
                        skippedCount++;
                        errorLogBuilder.AppendLine($"Skipping invalid feature line: {featureLineId.Handle.Value}");

                        // The builder is flushed to debug output every 50 skips; it is shared with
                        // the error path, so one flush may contain both kinds of entry.
                        if (skippedCount % 50 == 0)
                        {
                            GradingFeatureLinesLogger.Debug(errorLogBuilder.ToString());
                            errorLogBuilder.Clear();
                        }

                        continue;
                    }

                    // Count named feature lines
                    if (!string.IsNullOrEmpty(featureLine.Name))
                    {
                        // Each named line adds one, so two lines with the same name add two,
                        // although the total is logged under UniqueNames.
                        featureLinesByNameCount++;
                    }

                    // Add to processed list
                    processedFeatureLines.Add(featureLineId);
                    processedCount++;

                    // Update progress periodically
                    if (processedCount % 20 == 0 || i == tempFeatureLineIds.Count - 1)
                    {
                        string message =
                            $"Processing {processedCount} of {tempFeatureLineIds.Count} feature lines. {tempFeatureLineIds.Count - i - 1} remaining...";
                        UpdateProgressWithThrottling(message);

                        _logger.LogOperation($"GetFeatureLinesFromSite_Process_{i}",
                                              "Processing feature lines batch",
                                              new Dictionary<string, object>
                                              {
                                                  ["Processed"] = processedCount,
                                                  ["Skipped"] = skippedCount,
                                                  ["Errors"] = errorCount,
                                                  ["CurrentFeatureLineId"] = featureLineId.Handle.Value,
                                                  ["CurrentFeatureLineName"] = featureLine.Name,
                                              });
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // AutoCAD runtime errors only raise the counter and add nothing to the log;
                    // this catch has to come before the general one because that exception type
                    // derives from System.Exception.
                    errorCount++;
                }
                catch (Exception ex)
                {
                    errorCount++;
                    string message =
                        $"Unexpected error processing feature line. ObjectId: {featureLineId.Handle.Value}";
                    _logger.LogError($"GetFeatureLinesFromSite_Process_{i}", message, ex);

                    errorLogBuilder.AppendLine($"Unexpected error processing feature line {featureLineId.Handle.Value}: {ex.Message}");

                    // Log in larger batches for better performance
                    if (errorCount % 50 == 0)
                    {
                        GradingFeatureLinesLogger.Debug(errorLogBuilder.ToString());
                        errorLogBuilder.Clear();
                    }
                }
            }

            // Final log of any remaining errors
            if (errorLogBuilder.Length > 0)
            {
                // Flushes whatever fewer than 50 entries are still buffered after the loop.
                GradingFeatureLinesLogger.Debug(errorLogBuilder.ToString());
            }

            // Log the final results
            var resultDictionary = new Dictionary<string, object>
            {
                ["ProcessedFeatureLines"] = processedFeatureLines.Count,
                ["UniqueNames"] = featureLinesByNameCount,
                ["Skipped"] = skippedCount,
                ["Errors"] = errorCount,
                ["TotalAttempted"] = tempFeatureLineIds.Count,
            };

            _logger.LogOperation("GetFeatureLinesFromSite_Complete", "Site feature line collection completed",
                                 resultDictionary);
            GradingFeatureLinesLogger.Debug(
                $"\nProcessing complete: {processedCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

            // The result is assigned only here, after the loop completes without cancellation or a
            // critical failure.
            _featureLineIds = processedFeatureLines;
        }
        catch (Exception ex)
        {
            string msg = "Critical failure in site-only feature line collection process";
            _logger.LogError("GetFeatureLinesFromSite_Critical", msg, ex);
            GradingFeatureLinesLogger.Debug($"\nCritical error in site feature line collection: {ex.Message}\n");
            // The finally block raises the ended notification a second time before the exception
            // propagates.
            OnProcessingEnded();
            throw; // Re-throw critical exceptions
        }
        finally
        {
            OnProcessingEnded();
        }

        // Reached only when no exception escapes the try; the ended notification has already been
        // raised by the finally block at this point.
        transactionContext.Complete();
    }
}
