/*
 * Computes, for each lot-line edge, where it meets each kind of surrounding boundary and stores
 * the results on that edge's wrapper for later steps. Execute picks a 2D or 3D pass from the flag
 * given to the constructor. Both passes read the element lists held by the base class, open one
 * transaction on the active document, and walk the lot lines in batches of 100 with throttled
 * progress updates and cancellation checks. Road center lines are searched first, and when either
 * of their two results is valid that list becomes the fallback for most other boundary searches;
 * the 3D pass adds a second tier in which edge-of-pavement results take over that role. A failure
 * on one edge is logged and recorded on that edge, and the remaining edges are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Collects extension data for all edges to extend them to the nearest layer.
    /// </summary>
    public class CollectExtensionDataHandler : BaseExtensionHandler, ICollectExtensionDataHandler
    {
        /// <summary>
        /// Callers receive this same list instance through GlobalExtensions; the field itself is
        /// never reassigned.
        /// </summary>
        private readonly List<ExtensionInfo> _globalExtensions = new List<ExtensionInfo>();
        /// <summary>
        /// Set once in the constructor; Execute reads it to choose the pass, so a given handler
        /// instance always runs the same pass.
        /// </summary>
        private readonly bool _is2D;
        /// <summary>
        /// Passed as the last argument to every ExtendToShortest and
        /// SupplementWithNearestLayerPoints call in both passes; it stays at double.MaxValue unless
        /// a caller sets ExtensionAverageLimit before Execute runs.
        /// </summary>
        private double _extensionAverageLimit = double.MaxValue;

        public List<ExtensionInfo> GlobalExtensions => _globalExtensions;
        /// <summary>
        /// Plain read/write over the backing field with no range check, so zero, negative or NaN
        /// values are passed on to the searches unchanged.
        /// </summary>
        public double ExtensionAverageLimit
        {
            get => _extensionAverageLimit;
            set => _extensionAverageLimit = value;
        }

        /// <summary>
        /// The element lists go to the base constructor, and both passes then read them through
        /// _blockLotElements; is2D defaults to false, so callers that omit it get the 3D pass.
        /// </summary>
        public CollectExtensionDataHandler(
            BlockLotElements blockLotElements,
            SurfaceElements projectionElements = null,
            bool is2D = false) : base(blockLotElements, projectionElements)
        {
            _is2D = is2D;
        }

        /// <summary>
        /// Dispatch only; progress reporting, the transaction and all error handling live in the
        /// selected pass.
        /// </summary>
        public override void Execute()
        {
            if (_is2D)
            {
                CollectExtensionsDataAction2d();
            }
            else
            {
                CollectExtensionsDataAction3d();
            }
        }

        /// <summary>
        /// Decides whether an edge should be skipped because at least one end has both IsMissed and IsNaked.
        /// These nodes should be excluded from center-line extension processing.
        /// </summary>
        private static bool ShouldSkipForMissedNodes(EdgeWrapperBase edgeWrapper)
        {
            // Both flags must hold on the same node: an edge whose start is only missed and whose
            // end is only naked still passes this test and is processed.
            return (edgeWrapper.StartNode.IsMissed && edgeWrapper.StartNode.IsNaked) ||
                   (edgeWrapper.EndNode.IsMissed && edgeWrapper.EndNode.IsNaked);
        }

        public override bool CanRun()
        {
            // The ?. chain yields null when LotLines or its Item1 is null, and null == true is
            // false, so the result is true only for a non-empty lot-line collection.
            return _blockLotElements.LotLines?.Item1?.Any() == true;
        }

        /// <summary>
        /// The 2D pass reads eight collections. Right-of-way and property-line results get a
        /// nearest-layer top-up. Pond, grade-limit, exclusion-limit and basin searches take the
        /// center-line fallback directly. Center-line hits are included in the valid count.
        /// </summary>
        private void CollectExtensionsDataAction2d()
        {
            // Start detailed logging
            _logger.LogOperation("CollectExtensionsData", "Starting 2D extension data collection");
            int processedCount = 0;
            int totalExtensionsFound = 0;
            int errorCount = 0;
            
            // Create StringBuilder for log messages
            StringBuilder logBuilder = new StringBuilder();

            // Each collection is the Item1 of a pair on the block elements, and a missing pair
            // gives null here; the per-kind checks below treat null and empty alike for every kind
            // except right-of-ways, which are passed on as they are.
            var lotLines = _blockLotElements.LotLines?.Item1;
            var rightOfWays = _blockLotElements.RightOfAways?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;
            var propertyLines = _blockLotElements.PropertyLines?.Item1;
            var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
            var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
            var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
            var basins = _blockLotElements.Basins?.Item1;
            
            // Log collected elements
            _logger.LogOperation("GeometryCollection", "Collected geometry elements", new Dictionary<string, object>
            {
                { "LotLines", lotLines?.Count ?? 0 },
                { "RightOfWays", rightOfWays?.Count ?? 0 },
                { "RoadCenterLines", roadCenterLines?.Count ?? 0 },
                { "PropertyLines", propertyLines?.Count ?? 0 },
                { "PondTopOfBanks", pondTopOfBanks?.Count ?? 0 },
                { "LimitOfGrades", limitOfGrades?.Count ?? 0 },
                { "LimitOfExclusions", limitOfExclusions?.Count ?? 0 },
                { "Basins", basins?.Count ?? 0 }
            });

            // Exits before progress starts and before any transaction is opened; OnProcessingEnded
            // is still called on this path, just as the finally block calls it on every other
            // exit.
            if (!_canRun || lotLines == null)
            {
                OnProcessingEnded();
                return;
            }

            // Check whether any roadCenterLines were collected
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                // Only writes a log entry. The run continues, and each edge gets the two-entry
                // default list in place of a center-line search.
                _logger.LogOperation("CollectExtensionsDataAction2d.NoRoadCenterLines", 
                    "Road center lines not found - will use fallback extensions to RW/property/pond/basin", 
                    new Dictionary<string, object>
                    {
                        {"WillUseFallback", true}
                    });
            }

            // No filtering - process all elements temporarily
            var lotLinesList = lotLines.ToList();
            // The lot lines are copied to a list first so each batch can reach its edges by index.
            int totalCount = lotLinesList.Count;
            logBuilder.AppendLine($"\nProcessing {totalCount} lot lines (filtering temporarily disabled)");
            // The opening message is flushed at once and the builder is cleared, so it can then
            // gather per-edge messages.
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Use consistent progress reporting
            OnProcessingStarted(_collectProcessMessage, totalCount, true);
            _lastProgressUpdate = DateTime.Now;

            // Declared outside the loop so the per-edge catch can name and mark the edge being
            // worked on; it keeps the last assigned edge until the next assignment.
            EdgeWrapperBase currentEdge = null;
            try
            {
                // One transaction covers the whole pass. Complete is reached only when the batches
                // finish or on cancellation; an exception that escapes to the outer catch leaves
                // it uncompleted when the using statement disposes it.
                using var transaction = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument, 
                    "CollectExtensionsDataAction2d"
                );

                // Update progress at consistent intervals - process in larger batches
                int batchSize = 100;
                // Ceiling division: 250 lot lines give (250 + 99) / 100 = 3 batches, covering
                // indexes 0-99, 100-199 and 200-249. Zero lot lines give zero batches, so only the
                // summary is logged and the transaction is completed.
                int totalBatches = (totalCount + batchSize - 1) / batchSize;
                
                // The cancel flag is checked here between batches and again for each edge;
                // stopping here falls through to the summary and Complete, while the per-edge
                // check returns at once.
                for (int batch = 0; batch < totalBatches && !_cancel; batch++)
                {
                    int startIndex = batch * batchSize;
                    // Math.Min trims the last batch to the real count, e.g. 200-249 rather than
                    // 200-299 for 250 lines.
                    int endIndex = Math.Min(startIndex + batchSize, totalCount);
                    
                    // Update progress at batch start
                    UpdateProgressWithThrottling($"Processing batch {batch + 1}/{totalBatches} (lines {startIndex + 1}-{endIndex})");

                    // i is a global index into lotLinesList, not an offset within the batch.
                    for (int i = startIndex; i < endIndex; i++)
                    {
                        // Incremented before any work, so edges that are skipped or that throw are
                        // still included in processedCount.
                        processedCount++;
                        try
                        {
                            var edgeWrapper = (EdgeWrapperBase)lotLinesList[i];
                            currentEdge = edgeWrapper;

                            // Check if processing should be canceled
                            if (_cancel)
                            {
                                // Cancellation in mid-batch keeps the work done so far: the
                                // transaction is completed before returning, and the return still
                                // passes through the finally block.
                                OnProcessingEnded();
                                transaction.Complete();
                                return;
                            }

                            // Update progress more frequently and consistently
                            if (i % 15 == 0 || i == endIndex - 1)
                            {
                                // Uses the global index, so updates fall on indexes 0, 15, 30 and
                                // so on, plus the last index of each batch. For i = 49 of 200
                                // lines the text shows edge 50/200 and (50 / 200) * 100 = 25%.
                                UpdateProgressWithThrottling($"Processing edge {i + 1}/{totalCount}: {edgeWrapper.GetType().Name} ({Math.Round((double)(i + 1) / totalCount * 100)}%)");
                            }

                            // The operation name carries the index, so each edge's entry is
                            // distinct within a run. The center-line search comes next with a null
                            // fallback, since it is the first tier. With no center lines, the
                            // two-entry default list stands in, so later reads of [0] and [1] and
                            // the Count calls work the same way.
                            _logger.LogOperation($"ProcessEdge_{i}", "Processing edge for extensions", new Dictionary<string, object>
                            {
                                { "EdgeId", edgeWrapper.ObjectId.Handle.Value },
                                { "EdgeType", edgeWrapper.GetType().Name }
                            });

                            // Always process center lines first to determine if we'll use fallbacks
                            var centerLineExtensions = 
                                (roadCenterLines == null || !roadCenterLines.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(roadCenterLines, null, _extensionAverageLimit);
                                    
                            // Check if we have valid center line extensions
                            bool hasValidCenterLineExt = centerLineExtensions[0].IsValid || centerLineExtensions[1].IsValid;
                            
                            // Skip center-line extension logic in 2D when at least one node is both Missed and Naked
                            if (ShouldSkipForMissedNodes(edgeWrapper))
                            {
                                // Reached after the center-line search has already run. A skipped
                                // edge receives no assignment at all, so any extension lists it
                                // held before stay in place, and it adds nothing to
                                // totalExtensionsFound.
                                _logger.LogOperation($"CenterLineExtension_{i}_Skip", "Skipping edge with missed nodes", new Dictionary<string, object>
                                {
                                    { "StartMissed", edgeWrapper.StartNode.IsMissed },
                                    { "EndMissed", edgeWrapper.EndNode.IsMissed },
                                    { "StartNaked", edgeWrapper.StartNode.IsNaked },
                                    { "EndNaked", edgeWrapper.EndNode.IsNaked },
                                    { "Pass", _is2D ? "2D" : "3D" }
                                });
                                // Do not compute extensions for this edge
                                continue;
                            }
                            
                            // If no valid center line extensions, pass null to other edge types for fallback
                            var fallbackExtensions = hasValidCenterLineExt ? centerLineExtensions : null;

                            // Process each type of edge with the fallback extensions if needed
                            var rightOfWaysExtensions = 
                                Extender.SupplementWithNearestLayerPoints(
                                    edgeWrapper,
                                    edgeWrapper.ExtendToShortest(rightOfWays, null, _extensionAverageLimit),
                                    rightOfWays,
                                    _extensionAverageLimit
                                );
                            
                            // Right-of-way results above are searched with no fallback and then
                            // topped up by SupplementWithNearestLayerPoints against the same
                            // lines. Property lines get the same top-up but take the center-line
                            // fallback, which is the center-line list only when one of its two
                            // entries is valid and null otherwise.
                            var propertyLineExtensions = 
                                (propertyLines == null || !propertyLines.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : Extender.SupplementWithNearestLayerPoints(
                                        edgeWrapper,
                                        edgeWrapper.ExtendToShortest(propertyLines, fallbackExtensions, _extensionAverageLimit),
                                        propertyLines,
                                        _extensionAverageLimit
                                    );
                            
                            // Pond, grade-limit, exclusion-limit and basin searches take the same
                            // fallback without the top-up. An empty or missing collection returns
                            // the two-entry default list without calling ExtendToShortest.
                            var pondTopOfBankExtensions = 
                                (pondTopOfBanks == null || !pondTopOfBanks.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(pondTopOfBanks, fallbackExtensions, _extensionAverageLimit);
                            
                            var limitOfGradeExtensions = 
                                (limitOfGrades == null || !limitOfGrades.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(limitOfGrades, fallbackExtensions, _extensionAverageLimit);
                            
                            var limitOfExclusionExtensions = 
                                (limitOfExclusions == null || !limitOfExclusions.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(limitOfExclusions, fallbackExtensions, _extensionAverageLimit);
                            
                            // Each of these four searches gets the same fallbackExtensions on its
                            // own, so none of their results feeds another and their order does not
                            // change the outcome.
                            var basinExtensions = 
                                (basins == null || !basins.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(basins, fallbackExtensions, _extensionAverageLimit);

                            // Count valid extensions for logging
                            int validExtensions = 
                                centerLineExtensions.Count(e => e.IsValid) +
                                rightOfWaysExtensions.Count(e => e.IsValid) +
                                propertyLineExtensions.Count(e => e.IsValid) +
                                pondTopOfBankExtensions.Count(e => e.IsValid) +
                                limitOfGradeExtensions.Count(e => e.IsValid) +
                                limitOfExclusionExtensions.Count(e => e.IsValid) +
                                basinExtensions.Count(e => e.IsValid);
                                
                            // Sums the IsValid entries over all seven lists, center lines
                            // included; e.g. one valid center-line entry plus two valid
                            // right-of-way entries adds 3.
                            totalExtensionsFound += validExtensions;

                            // Set extension info on the edge
                            edgeWrapper.CLExtensionInfo = centerLineExtensions;
                            // All seven lists are written together only after every search has
                            // returned. An exception in any search goes to the catch and leaves
                            // the edge's earlier lists untouched.
                            edgeWrapper.RightOfWaysExtensionInfo = rightOfWaysExtensions;
                            edgeWrapper.PropertyLineExtensionInfo = propertyLineExtensions;
                            edgeWrapper.PondTopOfBankExtensionInfo = pondTopOfBankExtensions;
                            edgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
                            edgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
                            edgeWrapper.BasinExtensionInfo = basinExtensions;
                            
                            // Log extension results for key edges or periodically
                            if (processedCount % 50 == 0 || validExtensions > 0)
                            {
                                // Runs on every 50th processed edge or whenever this edge found
                                // anything. Because processedCount also counts skipped and failed
                                // edges, the 50th edge reaching this point is not always the 50th
                                // success; with no hits, it logs a row of zeros.
                                _logger.LogOperation($"ExtensionResults_{i}", "Extension results", new Dictionary<string, object>
                                {
                                    { "CL_Valid", centerLineExtensions.Count(e => e.IsValid) },
                                    { "RW_Valid", rightOfWaysExtensions.Count(e => e.IsValid) },
                                    { "PropertyLine_Valid", propertyLineExtensions.Count(e => e.IsValid) },
                                    { "PondTopOfBank_Valid", pondTopOfBankExtensions.Count(e => e.IsValid) },
                                    { "LimitOfGrade_Valid", limitOfGradeExtensions.Count(e => e.IsValid) },
                                    { "LimitOfExclusion_Valid", limitOfExclusionExtensions.Count(e => e.IsValid) },
                                    { "Basin_Valid", basinExtensions.Count(e => e.IsValid) }
                                });
                                
                                if (validExtensions > 0)
                                {
                                    // The builder is shared with the catch block, so this flush
                                    // also writes any error lines still waiting below the 25-error
                                    // threshold.
                                    logBuilder.AppendLine($"Found {validExtensions} valid extensions for edge {edgeWrapper.ObjectId.Handle.Value}");
                                    if (logBuilder.Length > 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handles a failure on one edge only; the loop then goes on with the
                            // next index.
                            errorCount++;
                            string errorMsg = $"Failure in extension collection for edge: {currentEdge?.HandleId}";
                            _logger.LogError($"CollectExtensionError_{i}", errorMsg, ex);
                            logBuilder.AppendLine($"Error processing edge {currentEdge?.HandleId}: {ex.Message}");
                            
                            // Flush the log every 25 errors
                            if (errorCount % 25 == 0)
                            {
                                // Flushes at 25, 50, 75 errors and so on. Lines left over go out
                                // with the next valid-extension flush or with the final summary,
                                // which appends to the same builder.
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                            
                            // Mark the edge with the error
                            if (currentEdge != null)
                            {
                                // Records the failure on the edge's own ExtendResult as Invalid
                                // with the exception message; the extension lists are not assigned
                                // for this edge.
                                currentEdge.Attributes.ExtendResult.Error = ex.Message;
                                currentEdge.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }
                    
                    // Update progress at batch end
                    UpdateProgressWithThrottling($"Completed batch {batch + 1}/{totalBatches}");
                }
                
                // Log final summary
                logBuilder.AppendLine($"\nExtension collection complete: {processedCount} lines processed");
                // processedCount includes skipped and failed edges, while totalExtensionsFound
                // only sums edges that reached the assignment step.
                logBuilder.AppendLine($"Found {totalExtensionsFound} valid extensions across all edges");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                
                // Reached when the batch loop ends normally or stops between batches because of
                // cancellation.
                transaction.Complete();
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-edge try, such as starting the transaction.
                // Edges not yet processed are left alone, and the transaction is not completed.
                string errorMsg = "Critical failure in extension collection process";
                _logger.LogError("CollectExtensionError_Critical", errorMsg, ex);
                GradingFeatureLinesLogger.Debug("\nCritical error in extension collection: " + ex.Message + "\n");
            }
            finally
            {
                // Runs on every exit from the try, including the cancellation return and the
                // critical-error path.
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Follows the same batch, cancel, logging and error flow as the 2D pass, over eleven
        /// collections. Edge-of-pavement results are computed right after center lines and, when
        /// valid, replace them as the fallback for sidewalk, curb, property, pond, grade-limit,
        /// exclusion-limit and basin searches. Property lines get no nearest-layer top-up here, and
        /// center-line hits are stored but not counted.
        /// </summary>
        private void CollectExtensionsDataAction3d()
        {
            // Start detailed logging
            _logger.LogOperation("CollectExtensionsData", "Starting 3D extension data collection");
            int processedCount = 0;
            int totalExtensionsFound = 0;
            int errorCount = 0;
            
            // Create StringBuilder for log messages
            StringBuilder logBuilder = new StringBuilder();

            var lotLines = _blockLotElements.LotLines?.Item1;
            var rightOfWays = _blockLotElements.RightOfAways?.Item1;
            // Sidewalk, curb and edge-of-pavement collections are read only in this pass.
            var sidewalks = _blockLotElements.Sidewalks?.Item1;
            var curbs = _blockLotElements.Curbs?.Item1;
            var edgeOfPavements = _blockLotElements.EdgeOfPavements?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;
            var propertyLines = _blockLotElements.PropertyLines?.Item1;
            var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
            var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
            var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
            var basins = _blockLotElements.Basins?.Item1;
            
            // Log collected elements
            _logger.LogOperation("GeometryCollection", "Collected geometry elements", new Dictionary<string, object>
            {
                { "LotLines", lotLines?.Count ?? 0 },
                { "RightOfWays", rightOfWays?.Count ?? 0 },
                { "Sidewalks", sidewalks?.Count ?? 0 },
                { "Curbs", curbs?.Count ?? 0 },
                { "EdgeOfPavements", edgeOfPavements?.Count ?? 0 },
                { "RoadCenterLines", roadCenterLines?.Count ?? 0 },
                { "PropertyLines", propertyLines?.Count ?? 0 },
                { "PondTopOfBanks", pondTopOfBanks?.Count ?? 0 },
                { "LimitOfGrades", limitOfGrades?.Count ?? 0 },
                { "LimitOfExclusions", limitOfExclusions?.Count ?? 0 },
                { "Basins", basins?.Count ?? 0 }
            });

            // Same early exit as the 2D pass: no transaction is opened, and OnProcessingEnded is
            // still called.
            if (!_canRun || lotLines == null)
            {
                OnProcessingEnded();
                return;
            }
            
            // Check whether any roadCenterLines were collected
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                // Only writes a log entry. Even without center lines, the edge-of-pavement tier
                // below can still supply a fallback.
                _logger.LogOperation("CollectExtensionsDataAction3d.NoRoadCenterLines", 
                    "Road center lines not found - will use fallback extensions to EOP/RW/curb/property/pond/basin", 
                    new Dictionary<string, object>
                    {
                        {"WillUseFallback", true}
                    });
            }

            // No filtering - process all elements temporarily
            var lotLinesList = lotLines.ToList();
            // The lot lines are copied to a list so batches can index them.
            int totalCount = lotLinesList.Count;
            logBuilder.AppendLine($"\nProcessing {totalCount} lot lines (filtering temporarily disabled)");
            GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            logBuilder.Clear();

            // Use consistent progress reporting
            OnProcessingStarted(_collectProcessMessage, totalCount, true);
            _lastProgressUpdate = DateTime.Now;

            EdgeWrapperBase currentEdge = null;
            try
            {
                // One transaction covers the whole 3D pass, and Complete is called only on a
                // normal finish or on cancellation.
                using var transaction = TransactionContext.StartTransaction(
                    DocumentManager.ActiveDocument, 
                    "CollectExtensionsDataAction3d"
                );

                // Update progress at consistent intervals - process in larger batches
                int batchSize = 100;
                // E.g. 100 lines give (100 + 99) / 100 = 1 batch with indexes 0-99, while 101
                // lines give 2 batches, the second holding only index 100.
                int totalBatches = (totalCount + batchSize - 1) / batchSize;
                
                for (int batch = 0; batch < totalBatches && !_cancel; batch++)
                {
                    int startIndex = batch * batchSize;
                    int endIndex = Math.Min(startIndex + batchSize, totalCount);
                    
                    // Update progress at batch start
                    UpdateProgressWithThrottling($"Processing batch {batch + 1}/{totalBatches} (lines {startIndex + 1}-{endIndex})");

                    for (int i = startIndex; i < endIndex; i++)
                    {
                        // Counted before the skip test and before any search, just as in the 2D
                        // pass.
                        processedCount++;
                        try
                        {
                            var edgeWrapper = (EdgeWrapperBase)lotLinesList[i];
                            currentEdge = edgeWrapper;

                            // Check if processing should be canceled
                            if (_cancel)
                            {
                                // Completes the transaction to keep the finished edges, then
                                // returns through the finally block.
                                OnProcessingEnded();
                                transaction.Complete();
                                return;
                            }

                            // Update progress more frequently and consistently
                            if (i % 15 == 0 || i == endIndex - 1)
                            {
                                // Same cadence as the 2D pass: global indexes divisible by 15 and
                                // the last index of each batch.
                                UpdateProgressWithThrottling($"Processing edge {i + 1}/{totalCount}: {edgeWrapper.GetType().Name} ({Math.Round((double)(i + 1) / totalCount * 100)}%)");
                            }

                            _logger.LogOperation($"ProcessEdge_{i}", "Processing edge for extensions", new Dictionary<string, object>
                            {
                                { "EdgeId", edgeWrapper.ObjectId.Handle.Value },
                                { "EdgeType", edgeWrapper.GetType().Name }
                            });

                            // Always process center lines first to determine if we'll use fallbacks
                            var centerLineExtensions = 
                                (roadCenterLines == null || !roadCenterLines.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(roadCenterLines, null, _extensionAverageLimit);

                            // Check if we have valid center line extensions
                            bool hasValidCenterLineExt = centerLineExtensions[0].IsValid || centerLineExtensions[1].IsValid;

                            // Skip center-line extension logic (and any downstream extension processing) when at least one node is both Missed and Naked
                            if (ShouldSkipForMissedNodes(edgeWrapper))
                            {
                                // As in the 2D pass, the center-line search has already run when
                                // this test fires; the skipped edge keeps whatever lists it held
                                // and adds nothing to the totals.
                                _logger.LogOperation($"CenterLineExtension_{i}_Skip", "Skipping edge with missed nodes", new Dictionary<string, object>
                                {
                                    { "StartMissed", edgeWrapper.StartNode.IsMissed },
                                    { "EndMissed", edgeWrapper.EndNode.IsMissed },
                                    { "StartNaked", edgeWrapper.StartNode.IsNaked },
                                    { "EndNaked", edgeWrapper.EndNode.IsNaked },
                                    { "Pass", _is2D ? "2D" : "3D" }
                                });
                                // Skip all extension computation and result assignment for this edge
                                continue;
                            }

                            // If no valid center line extensions, pass null to other edge types for fallback
                            var fallbackExtensions = hasValidCenterLineExt ? centerLineExtensions : null;

                            // Process EOP
                            var edgeOfPavementExtensions = 
                                edgeWrapper.ExtendToShortest(
                                    edgeOfPavements,
                                    fallbackExtensions,
                                    _extensionAverageLimit
                                ) ?? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() };
                                
                            // Check if EOP provided valid extensions
                            bool hasValidEopExt = edgeOfPavementExtensions != null && 
                                (edgeOfPavementExtensions[0].IsValid || edgeOfPavementExtensions[1].IsValid);
                                
                            // Determine fallback for subsequent processing
                            var primaryFallback = hasValidEopExt ? edgeOfPavementExtensions : fallbackExtensions;
                            
                            // Process RW without a fallback
                            var rightOfWaysExtensions = 
                                Extender.SupplementWithNearestLayerPoints(
                                    edgeWrapper,
                                    edgeWrapper.ExtendToShortest(
                                        rightOfWays, 
                                        null,
                                        _extensionAverageLimit
                                    ),
                                    rightOfWays,
                                    _extensionAverageLimit
                                );
                            
                            // Edge-of-pavement results come from a search given the center-line
                            // fallback, and a null return is replaced by the two-entry default
                            // list. primaryFallback is the edge-of-pavement list when either of
                            // its first two entries is valid, and otherwise the center-line
                            // fallback, which may itself be null. Example: edge-of-pavement
                            // results invalid at both entries and one valid center-line entry give
                            // the center-line list to every search below.
                            var sidewalkExtensions = 
                                (sidewalks == null || !sidewalks.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        sidewalks,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                            
                            // The right-of-way search above ignores both fallback tiers and is
                            // topped up from the same lines. Curb, like edge of pavement, is
                            // searched without first checking its collection for null or empty.
                            var curbExtensions = 
                                edgeWrapper.ExtendToShortest(
                                    curbs,
                                    primaryFallback,
                                    _extensionAverageLimit
                                );
                            
                            // Property lines here take primaryFallback and skip
                            // SupplementWithNearestLayerPoints, unlike the 2D pass.
                            var propertyLineExtensions = 
                                (propertyLines == null || !propertyLines.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        propertyLines,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                            
                            var pondTopOfBankExtensions = 
                                (pondTopOfBanks == null || !pondTopOfBanks.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        pondTopOfBanks,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                            
                            var limitOfGradeExtensions = 
                                (limitOfGrades == null || !limitOfGrades.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        limitOfGrades,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                            
                            var limitOfExclusionExtensions = 
                                (limitOfExclusions == null || !limitOfExclusions.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        limitOfExclusions,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                            
                            // Sidewalk, property, pond, grade-limit, exclusion-limit and basin
                            // searches each take primaryFallback on their own; none feeds its
                            // results to another.
                            var basinExtensions = 
                                (basins == null || !basins.Any())
                                    ? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
                                    : edgeWrapper.ExtendToShortest(
                                        basins,
                                        primaryFallback,
                                        _extensionAverageLimit
                                    );
                                            
                            // Count valid extensions for logging
                            int validExtensions = 
                                edgeOfPavementExtensions.Count(e => e.IsValid) +
                                rightOfWaysExtensions.Count(e => e.IsValid) +
                                sidewalkExtensions.Count(e => e.IsValid) +
                                curbExtensions.Count(e => e.IsValid) +
                                propertyLineExtensions.Count(e => e.IsValid) +
                                pondTopOfBankExtensions.Count(e => e.IsValid) +
                                limitOfGradeExtensions.Count(e => e.IsValid) +
                                limitOfExclusionExtensions.Count(e => e.IsValid) +
                                basinExtensions.Count(e => e.IsValid);
                                
                            // The sum covers nine lists and leaves out center-line hits, which are
                            // still stored below. E.g. an edge whose only valid result is one
                            // center-line entry adds 0 here and does not trigger the results log.
                            totalExtensionsFound += validExtensions;

                            // Set extension info on the edge
                            edgeWrapper.CLExtensionInfo = centerLineExtensions;
                            // All ten lists are written together only after every search has
                            // returned; an exception leaves the edge's earlier lists in place.
                            edgeWrapper.EdgeOfPavementExtensionInfo = edgeOfPavementExtensions;
                            edgeWrapper.RightOfWaysExtensionInfo = rightOfWaysExtensions;
                            edgeWrapper.SidewalkExtensionInfo = sidewalkExtensions;
                            edgeWrapper.CurbExtensionInfo = curbExtensions;
                            edgeWrapper.PropertyLineExtensionInfo = propertyLineExtensions;
                            edgeWrapper.PondTopOfBankExtensionInfo = pondTopOfBankExtensions;
                            edgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
                            edgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
                            edgeWrapper.BasinExtensionInfo = basinExtensions;
                            
                            // Log extension results for key edges or periodically
                            if (processedCount % 50 == 0 || validExtensions > 0)
                            {
                                // The condition is the same as in the 2D pass, but this row has no
                                // center-line column, matching the count above.
                                _logger.LogOperation($"ExtensionResults_{i}", "Extension results", new Dictionary<string, object>
                                {
                                    { "EOP_Valid", edgeOfPavementExtensions.Count(e => e.IsValid) },
                                    { "RW_Valid", rightOfWaysExtensions.Count(e => e.IsValid) },
                                    { "Sidewalk_Valid", sidewalkExtensions.Count(e => e.IsValid) },
                                    { "Curb_Valid", curbExtensions.Count(e => e.IsValid) },
                                    { "PropertyLine_Valid", propertyLineExtensions.Count(e => e.IsValid) },
                                    { "PondTopOfBank_Valid", pondTopOfBankExtensions.Count(e => e.IsValid) },
                                    { "LimitOfGrade_Valid", limitOfGradeExtensions.Count(e => e.IsValid) },
                                    { "LimitOfExclusion_Valid", limitOfExclusionExtensions.Count(e => e.IsValid) },
                                    { "Basin_Valid", basinExtensions.Count(e => e.IsValid) }
                                });
                                
                                if (validExtensions > 0)
                                {
                                    // Shares the builder with the catch block, so pending error
                                    // lines are flushed here too.
                                    logBuilder.AppendLine($"Found {validExtensions} valid extensions for edge {edgeWrapper.ObjectId.Handle.Value}");
                                    if (logBuilder.Length > 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                        logBuilder.Clear();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handles a failure on one edge only; the next index is processed.
                            errorCount++;
                            string errorMsg = $"Failure in extension collection for edge: {currentEdge?.HandleId}";
                            _logger.LogError($"CollectExtensionError_{i}", errorMsg, ex);
                            logBuilder.AppendLine($"Error processing edge {currentEdge?.HandleId}: {ex.Message}");
                            
                            // Flush the log every 25 errors
                            if (errorCount % 25 == 0)
                            {
                                // Flushes every 25 errors, and leftovers go out with a later flush
                                // or the summary.
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                            
                            // Mark the edge with the error
                            if (currentEdge != null)
                            {
                                // Marks the edge Invalid with the exception message; no extension
                                // lists are written for it.
                                currentEdge.Attributes.ExtendResult.Error = ex.Message;
                                currentEdge.Attributes.ExtendResult.ActionResultType = ActionResultType.Invalid;
                            }
                        }
                    }
                    
                    // Update progress at batch end
                    UpdateProgressWithThrottling($"Completed batch {batch + 1}/{totalBatches}");
                }
                
                // Log final summary
                logBuilder.AppendLine($"\nExtension collection complete: {processedCount} lines processed");
                // The processed count includes skipped and failed edges, and the extension total
                // leaves out center-line hits.
                logBuilder.AppendLine($"Found {totalExtensionsFound} valid extensions across all edges");
                logBuilder.AppendLine($"Encountered {errorCount} errors during processing\n");
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                
                // Reached on a normal finish or when cancellation stops the loop between batches.
                transaction.Complete();
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-edge try; the transaction is left uncompleted
                // and the remaining edges are not visited.
                string errorMsg = "Critical failure in extension collection process";
                _logger.LogError("CollectExtensionError_Critical", errorMsg, ex);
                GradingFeatureLinesLogger.Debug("\nCritical error in extension collection: " + ex.Message + "\n");
            }
            finally
            {
                // Runs on every exit from the try, including the cancellation return.
                OnProcessingEnded();
            }
        }
    }
}
