using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Handles the collection of all existing feature lines in the drawing.
/// </summary>
/// <remarks>
/// This handler gathers feature lines from:
/// - The selected site, or every site in the drawing when no site is given
/// - Siteless feature lines
/// - Feature lines in the current space
/// 
/// The handler extends BaseFeatureLineHandler and implements the IGetFeatureLinesHandler interface,
/// exposing the collected feature line IDs and a name-based lookup of the collected feature lines.
/// </remarks>
public class GetAllFeatureLinesHandler : BaseFeatureLineHandler, IGetFeatureLinesHandler
{
    private readonly Site _site;
    private readonly List<string> _featureLineNamesToReuse;

    /// <summary>
    /// Gets the type of feature line process this controller handles.
    /// </summary>
    public override FeatureLineProcessType FeatureLineProcessType => FeatureLineProcessType.GetAllFeatureLines;

    /// <summary>
    /// Gets a read-only list of feature line IDs that have been collected and processed.
    /// </summary>
    /// <remarks>
    /// This collection is populated during the feature line gathering process and can be used
    /// to access all feature lines that were found in the drawing.
    /// </remarks>
    public List<ObjectId> FeatureLineIds => _featureLineIds;
    private List<ObjectId> _featureLineIds = new();

    /// <summary>
    /// Constructor for panel-builder driven feature line gathering.
    /// </summary>
    /// <param name="selectedSite">Optional site whose siteless / assigned feature lines should be gathered.</param>
    /// <param name="blockLotElements">Panel-builder graph data used to determine which edges require expanded fetch.</param>
    /// <remarks>
    /// This constructor initializes the handler with a site and block-lot geometry context.
    /// The block-lot context supplies the feature line names whose points are snapshotted
    /// during collection.
    /// </remarks>
    public GetAllFeatureLinesHandler(Site selectedSite = null, BlockLotElements blockLotElements = null) : base()
    {
        _site = selectedSite;
        // Collects the distinct names stored on the lot-line edges; only these names get their
        // points snapshotted later. Entries with no name or with the text of ActionResultType.None
        // are dropped, and a missing block-lot context gives an empty list.
        _featureLineNamesToReuse = blockLotElements?.LotLines?.Item1?
            .OfType<EdgeWrapperBase>()
            .Select(edge => edge.Attributes?.FeatureLineResult?.Value as string)
            .Where(name => !string.IsNullOrEmpty(name)
                           && !string.Equals(
                               name,
                               ActionResultType.None.ToString(),
                               StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList()
            ?? new List<string>();
    }


    /// <inheritdoc/>
    public override void Execute()
    {
        GetAllFeatureLinesAction();
    }


    /// <inheritdoc/>
    public override bool CanRun()
    {
        var cDoc = CivilApplication.ActiveDocument;
        // A site-specific check only runs when a site was given; with no site, sited lines are
        // left to the current-space and siteless checks, even though Execute would then read every
        // site.
        var hasSitedFeatureLines = _site != null && _site.GetFeatureLineIds().Count > 0;
        var sitelessIds = cDoc.GetSitelessFeatureLineIds();
        var hasCurrentSpaceLines = CurrentSpaceFeatureLinesCount > 0;
        var hasSitelessFeatureLines = sitelessIds.Count > 0;

        // Any one non-empty source is enough to run, so CanRun opens a transaction and walks the
        // whole current space each time it is called.
        return hasSitedFeatureLines || hasCurrentSpaceLines || hasSitelessFeatureLines;
    }


    /// <summary>
    /// Recomputed on every read, since it starts a new transaction and scans the current space each
    /// time.
    /// </summary>
    private int CurrentSpaceFeatureLinesCount => CountFeatureLinesInCurrentSpace();

    /// <summary>
    /// Counts feature lines in the current space of the AutoCAD drawing.
    /// </summary>
    /// <returns>The number of feature lines found in current space, or 0 if error occurs</returns>
    private int CountFeatureLinesInCurrentSpace()
    {
        using var transactionContext =
            TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CountFeatureLinesInCurrentSpace");
        // The top transaction is the one just started by TransactionContext, so the objects opened
        // below live inside it.
        var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager.TopTransaction;
        try
        {
            // Open current space block table record
            var currentSpace = (BlockTableRecord)trans.GetObject(
                DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead);

            // Iterate and count feature lines
            var featureLineIds = currentSpace
                .Cast<ObjectId>()
                .Where(id => id.ObjectClass.Name == "AeccDbFeatureLine")
                .ToList();

            transactionContext.Complete();

            return featureLineIds.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError("CountFeatureLinesInCurrentSpace", "Failed to count feature lines in current space", ex);
            GradingFeatureLinesLogger.Debug($"\nError counting feature lines: {ex.Message}\n");
            // The context is completed even on failure, so a failed count returns 0 and does not
            // abort CanRun.
            transactionContext.Complete();
            return 0;
        }
    }

    /// <summary>
    /// Collects feature lines from the sites, the siteless feature lines and the current space.
    /// </summary>
    /// <remarks>
    /// This method:
    /// - Gets the feature lines from the selected site, or from every site in the drawing
    /// - Adds the siteless feature lines and the feature lines in the current space
    /// - Removes invalid and duplicate IDs
    /// - Opens each feature line, updating the progress meter as it goes
    /// - Checks for user cancellation
    /// - Logs information about the number of feature lines found
    /// - Stores the collected IDs and the name-based lookup
    /// </remarks>
    private void GetAllFeatureLinesAction()
    {
        // _canRun calls CanRun again, which repeats the current-space scan before any collection
        // begins.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        _logger.LogOperation("GetAllFeatureLines", "Starting feature line collection");

        using var transactionContext =
            TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetAllFeatureLinesAction");
        var trans = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;
        var cDoc = CivilApplication.ActiveDocument;

        // Initialize collections we'll need
        List<ObjectId> tempFeatureLineIds = new();
        // This one variable is reused for each source in turn; its contents are copied into
        // tempFeatureLineIds right away, so overwriting it later loses nothing.
        ObjectIdCollection featureLineIds = new();

        // STEP 1: Collect feature lines from sites
        _logger.LogOperation("GetAllFeatureLines_Sites", "Collecting feature lines from sites");

        if (_site != null)
        {
            // Collect from specific site if provided
            featureLineIds = _site.GetFeatureLineIds();
            tempFeatureLineIds.AddRange(featureLineIds.Cast<ObjectId>().ToList());
        }
        else
        {
            // Collect from all sites in document
            foreach (ObjectId siteId in cDoc.GetSiteIds())
            {
                // An id that does not open as a Site gives null and is skipped instead of
                // throwing.
                Site openSite = trans.GetObject(siteId, OpenMode.ForRead) as Site;
                if (openSite != null)
                {
                    featureLineIds = openSite.GetFeatureLineIds();
                    tempFeatureLineIds.AddRange(featureLineIds.Cast<ObjectId>().ToList());
                }
            }
        }

        // STEP 2: Collect siteless feature lines
        featureLineIds = cDoc.GetSitelessFeatureLineIds();
        _logger.LogOperation("GetAllFeatureLines_Siteless", "Collecting siteless feature lines", new Dictionary<string, object>
        {
            ["SitelessCount"] = featureLineIds.Count,
        });
        tempFeatureLineIds.AddRange(featureLineIds.Cast<ObjectId>().ToList());

        // STEP 3: Collect feature lines from current space
        _logger.LogOperation("GetAllFeatureLines_CurrentSpace", "Collecting feature lines from current space");

        BlockTableRecord currentSpace = (BlockTableRecord)trans.GetObject(
            DocumentManager.DocumentDatabase.CurrentSpaceId, OpenMode.ForRead);

        // The current space can hold lines that were already gathered from a site or as siteless
        // lines, so the list may hold the same id more than once at this point.
        tempFeatureLineIds.AddRange(currentSpace.Cast<ObjectId>()
            .Where(id => id.ObjectClass.Name == "AeccDbFeatureLine"));

        // STEP 4: Remove duplicates and invalid IDs
        var validFeatureLineIds = tempFeatureLineIds
            .Where(id => id.IsValid)
            .Distinct()
            .ToList();

        GradingFeatureLinesLogger.Debug(
            $"\nValid feature line IDs: {validFeatureLineIds.Count} of {tempFeatureLineIds.Count}\n");

        // STEP 5: Process the valid feature lines
        var processedFeatureLines = new List<ObjectId>();
        var featureLinesByName = new List<(string name, ObjectId id, Point3d[] snapshotPoints)>();
        string progress_msg = "Getting all existing feature lines";

        // The total passed here is the deduplicated count, so the progress bar matches the number
        // of loop passes.
        OnProcessingStarted(progress_msg, validFeatureLineIds.Count, true);

        try
        {
            _logger.LogOperation("GetAllFeatureLines_Processing", "Processing collected feature lines",
                new Dictionary<string, object>
                {
                    ["TotalFeatureLines"] = validFeatureLineIds.Count,
                });

            int processedCount = 0;
            int skippedCount = 0;
            int errorCount = 0;

            // Use StringBuilder for efficient log accumulation
            StringBuilder errorLogBuilder = new();

            for (int i = 0; i < validFeatureLineIds.Count; i++)
            {
                ObjectId featureLineId = validFeatureLineIds[i];

                try
                {
                    // Check for cancellation
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transactionContext.Complete();
                        return;
                    }

                    // Get the feature line object
                    FeatureLine featureLine = trans.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;

                    // Skip if object is null
                    if (featureLine == null)
                    {
                        skippedCount++;
                        errorLogBuilder.AppendLine($"Skipping invalid feature line: {featureLineId.Handle.Value}");

                        // Skip messages are flushed every 50 skips so the log buffer does not grow
                        // without bound. Whatever is left is written after the loop.
                        if (skippedCount % 50 == 0)
                        {
                            GradingFeatureLinesLogger.Debug(errorLogBuilder.ToString());
                            errorLogBuilder.Clear();
                        }

                        continue;
                    }

                    // Store name -> ID mapping for name-based lookup
                    if (!string.IsNullOrEmpty(featureLine.Name))
                    {
                        // Points are snapshotted only for names the lot lines refer to, which
                        // keeps this copy cost off unrelated lines. All other lines store null.
                        var snapshotPoints = _featureLineNamesToReuse.Contains(featureLine.Name)
                            ? FeatureLineUtils.SnapshotFeatureLinePoints(
                                featureLine,
                                "feature-line-collection")
                            : null;
                        // A list is used rather than a dictionary, so two lines with the same name
                        // are both kept. "UniqueNames" therefore counts named entries, not
                        // distinct names.
                        featureLinesByName.Add((featureLine.Name, featureLineId, snapshotPoints));
                    }

                    // Add to processed list
                    processedFeatureLines.Add(featureLineId);
                    processedCount++;

                    // Update progress periodically
                    if (processedCount % 20 == 0 || i == validFeatureLineIds.Count - 1)
                    {
                        string message =
                            $"Processing {processedCount} of {validFeatureLineIds.Count} feature lines. {validFeatureLineIds.Count - i - 1} remaining...";
                        UpdateProgressWithThrottling(message);

                        _logger.LogOperation($"GetAllFeatureLines_Process_{i}", "Processing feature lines batch",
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
                    errorCount++;
                }
                catch (Exception ex)
                {
                    errorCount++;
                    string message = $"Unexpected error processing feature line. ObjectId: {featureLineId.Handle.Value}";
                    _logger.LogError($"GetAllFeatureLines_Process_{i}", message, ex);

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
                GradingFeatureLinesLogger.Debug(errorLogBuilder.ToString());
            }

            // Log the final results
            var resultDictionary = new Dictionary<string, object>
            {
                ["ProcessedFeatureLines"] = processedFeatureLines.Count,
                ["UniqueNames"] = featureLinesByName.Count,
                ["Skipped"] = skippedCount,
                ["Errors"] = errorCount,
                ["TotalAttempted"] = validFeatureLineIds.Count,
            };

            _logger.LogOperation("GetAllFeatureLines_Complete", "Feature line collection completed", resultDictionary);
            GradingFeatureLinesLogger.Debug(
                $"\nProcessing complete: {processedCount} feature lines processed, {skippedCount} skipped, {errorCount} errors\n");

            // Set the final collections
            _featureLineIds = processedFeatureLines;
            // This assigns a static shared lookup, so the most recent completed run replaces what
            // every other user of FeatureLineUtils sees.
            FeatureLineUtils.FeatureLinesByName = featureLinesByName;
        }
        catch (Exception ex)
        {
            string errorMessage = "Critical failure in feature line collection process";
            _logger.LogError("GetAllFeatureLines_Critical", errorMessage, ex);

            GradingFeatureLinesLogger.Debug($"\nCritical error in feature line collection: {ex.Message}\n");
            // OnProcessingEnded is raised here and then again by the finally block, so listeners
            // get two end events on a critical failure.
            OnProcessingEnded();
            throw; // Re-throw critical exceptions
        }
        finally
        {
            // This also runs after the cancel return inside the loop, which already raised the end
            // event, so ProcessingEnded can fire twice there as well.
            OnProcessingEnded();
        }
        // This line is reached only on normal completion; the rethrow skips it, and the context is
        // then disposed without being completed.
        transactionContext.Complete();
    }
}
