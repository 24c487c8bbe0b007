/*
 * Runs a standalone feature line grading check as a fixed pipeline over one shared
 * BlockLotElements value. Base-class initialization reads the lot data, then splits are applied,
 * feature lines are created, node adjacency is computed, PI points are added, and errors are
 * highlighted for three process types before lot line events are set up and results exported. Each
 * stage takes the elements by ref and may replace them, so later stages see earlier results and
 * the call order matters. Any exception is logged, reported as a failed step at 100% and rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    internal class CheckFeatureLinesGradingCommand : BaseGradingCheckCommand
    {
        /// <summary>
        /// Taken from the document at construction and used only for user-facing messages; every
        /// use goes through ?. so a null editor just skips the message.
        /// </summary>
        private readonly Editor _commandEditor;

        public CheckFeatureLinesGradingCommand(Document doc)
        {
            _commandEditor = doc.Editor;
        }

        /// <summary>
        /// Expression-bodied, so every read builds a new three-element array and changes a caller
        /// makes to it never reach later reads.
        /// </summary>
        public override ProcessType[] ProcessTypes => new ProcessType[]
        {
            ProcessType.FeatureLines,
            ProcessType.Site,
            ProcessType.PiPoints
        };

        /// <summary>
        /// Progress is sent after each stage finishes: 20 after initialization, 30 after splits, 45
        /// after feature lines, 50 after adjacency, 60 after PI points, 90 after highlighting, and
        /// 100 on completion, early exit or failure.
        /// </summary>
        public override void ExecuteAction()
        {
            try
            {
                SendProgress("Starting Feature Line Check", 0);
                GradingFeatureLinesLogger.Debug("\n=== Initializing Block Lot Elements with Attributes ===\n");

                // Initialize BlockLotElements with attributes from Block Lot blocks
                var (blockLotElements, adjacentLotLineLookup, adjacentRightOfWayLookup, geoProcessor) = InitializeBlockLotElementsWithAttributes();

                // Only these two results are checked; if either is null the command reports 100%
                // and returns normally instead of throwing.
                if (blockLotElements == null || adjacentLotLineLookup == null)
                {
                    _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");
                    GradingFeatureLinesLogger.Debug("\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");
                    SendProgress("Initialization Failed", 100);
                    return;
                }

                // The null-conditional chain logs 0 instead of throwing when LotLines or its first
                // item is null.
                GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count ?? 0} lot lines\n");

                SendProgress("Elements Initialized", 20);
                // Splits run before feature line creation, so the feature line handler receives
                // the split elements; ProcessSplits may replace blockLotElements through ref.
                GradingFeatureLinesLogger.Debug("\n=== Processing Splits at Crossing Objects ===\n");

                // Use ProcessSplits with the specific parameters
                CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, false, true, false);

                GradingFeatureLinesLogger.Debug("\nSplits processed successfully\n");
                SendProgress("Splits Processed", 30);
                // The site model is fetched once and shared by feature line creation and PI point
                // addition, so both stages use the same site, or both get a null site model when
                // none is selected.
                GradingFeatureLinesLogger.Debug("\n=== Getting Site Model and Creating Feature Lines ===\n");

                // Get site model
                var selectedSiteModel = GetSiteModel();

                // Process Feature Lines using the FeatureLinesHandler
                ProcessFeatureLines(ref blockLotElements, selectedSiteModel);

                GradingFeatureLinesLogger.Debug("\nFeature lines created successfully\n");
                SendProgress("Feature Lines Created", 45);

                // Adjacency is computed after feature line creation; the returned graph is read
                // here only for its node count, while the ref parameter lets ComputeNodeAdjacency
                // replace the elements that the PI point stage then receives.
                GradingFeatureLinesLogger.Debug("\n=== Computing Node Adjacency Graph Network ===\n");

                // Compute Node Adjacency
                var adjacencyGraph = ComputeNodeAdjacency(ref blockLotElements);

                GradingFeatureLinesLogger.Debug("\nGraph network computed successfully\n");
                GradingFeatureLinesLogger.Debug($"Adjacency list contains {adjacencyGraph?.AdjacencyList?.Count ?? 0} nodes\n");

                SendProgress("Node Adjacency Computed", 50);
                GradingFeatureLinesLogger.Debug("\n=== Adding PI Points to Feature Lines ===\n");

                // Add PI Points using the FeatureLinesHandler
                ProcessPiPoints(ref blockLotElements, selectedSiteModel);

                GradingFeatureLinesLogger.Debug("\nPI points added successfully\n");
                SendProgress("PI Points Added", 60);
                GradingFeatureLinesLogger.Debug("\n=== Highlighting Feature Line, PI Point, and Site Errors ===\n");

                // Highlight errors after feature lines, PI points, and site processing
                var lotLinesElements = blockLotElements.LotLines.Value;
                // LotLines is copied into a local that is passed by ref; writing the local back
                // afterwards is what makes any replacement done by HighlightErrors visible on
                // blockLotElements.
                HighlightErrors(ref lotLinesElements, ProcessType.FeatureLines, true);               // show feature line errors
                blockLotElements.LotLines = lotLinesElements;

                // Each pass rereads LotLines so it works on the result of the previous
                // highlighting pass rather than an older copy.
                var lotLinesElementsPiPointsTrue = blockLotElements.LotLines.Value;
                HighlightErrors(ref lotLinesElementsPiPointsTrue, ProcessType.PiPoints, true);      // show PI point errors
                blockLotElements.LotLines = lotLinesElementsPiPointsTrue;

                var lotLinesElementsSiteTrue = blockLotElements.LotLines.Value;
                HighlightErrors(ref lotLinesElementsSiteTrue, ProcessType.Site, true);               // show site errors
                blockLotElements.LotLines = lotLinesElementsSiteTrue;

                GradingFeatureLinesLogger.Debug("\nError highlighting completed successfully\n");
                SendProgress("Error Highlighting Completed", 90);
                // Runs only after all three highlighting passes have written LotLines back; the
                // adjacent lot line lookup from initialization is passed along.
                GradingFeatureLinesLogger.Debug("\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");

                // Setup lot lines events and export to JSON
                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, adjacentLotLineLookup);

                // Output final results
                var totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                GradingFeatureLinesLogger.Debug("\n=== Feature Line Check Results ===\n");
                GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalLotLines}\n");

                // A zero count still completes and sends the Done status; it only changes which
                // message is logged.
                if (totalLotLines > 0)
                {
                    GradingFeatureLinesLogger.Debug("\nComprehensive feature line validation completed successfully!\n");
                    GradingFeatureLinesLogger.Debug("Pipeline completed: Splits → Feature Lines → Node Adjacency → PI Points → Error Highlighting\n");
                    GradingFeatureLinesLogger.Debug("Lot lines events have been set up, dictionary updated, and JSON exported.\n");
                }
                else
                {
                    GradingFeatureLinesLogger.Debug("\nNo elements found to process.\n");
                }

                // Only the success path sends this payload: the status, the lot line count, and
                // the runtime class name.
                SendProgress("Feature Line Check Complete", 100, new Dictionary<string, object>
                {
                    { "status", "Done" },
                    { "totalLotLines", totalLotLines },
                    { "youAreIn", this.GetType().Name }
                });
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError during feature line check: {ex.Message}\n");
                SendProgress("Feature Line Check Failed", 100);
                // throw; rethrows the original exception with its stack trace after the failure
                // has been logged and reported at 100%.
                throw;
            }
        }

        /// <summary>
        /// Gets the site model from the selected site or returns null if none selected
        /// </summary>
        private SiteModel GetSiteModel()
        {
            try
            {
                var site = _siteManager?.SelectedSite;
                if (site != null)
                {
                    var siteModel = new SiteModel
                    {
                        Name = site.Name,
                        ObjectId = site.ObjectId
                    };
                    GradingFeatureLinesLogger.Debug($"\nUsing selected site: {site.Name}\n");
                    return siteModel;
                }
                
                // Returning null is not an error here; the later stages then pass a null site name
                // to GetSite.
                GradingFeatureLinesLogger.Debug("\nWarning: No site selected. Feature lines will be created without site context.\n");
                return null;
            }
            catch (Exception ex)
            {
                // Any failure while reading the site is turned into a warning and a null result,
                // so the check continues without a site instead of aborting.
                _commandEditor?.WriteMessage($"\nWarning: Could not get site model: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not get site model: {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// Creates feature lines using the FeatureLinesHandler
        /// </summary>
        private void ProcessFeatureLines(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
        {
            try
            {
                GradingFeatureLinesLogger.Debug("\nCreating feature lines...\n");

                // With no site model the name passed is null; what GetSite returns then depends on
                // the site manager.
                var site = _siteManager?.GetSite(selectedSiteModel?.Name);
                
                // Use the FeatureLinesHandler
                var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);
                // Both operations run on the same handler instance: the existing feature lines are
                // gathered first and feature lines are created second, with each Handle call
                // followed by ExecuteAction to run it.
                featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                featureLinesHandler.ExecuteAction();
                
                featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                featureLinesHandler.ExecuteAction();
                
                // Update the blockLotElements with the results
                blockLotElements = featureLinesHandler.BlockLotElements;
                
                GradingFeatureLinesLogger.Debug("Feature lines processing completed.\n");
            }
            catch (Exception ex)
            {
                // Unlike GetSiteModel, failures here are logged and rethrown, so the catch in
                // ExecuteAction reports the whole check as failed.
                GradingFeatureLinesLogger.Debug($"\nError during feature lines processing: {ex.Message}\n");
                throw;
            }
        }

        /// <summary>
        /// Adds PI points using the FeatureLinesHandler
        /// </summary>
        private void ProcessPiPoints(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
        {
            try
            {
                GradingFeatureLinesLogger.Debug("\nAdding PI points to feature lines...\n");

                // A new handler is built from the elements returned by the feature line and
                // adjacency stages, so PI points are added to that updated data.
                var site = _siteManager?.GetSite(selectedSiteModel?.Name);
                
                // Use the FeatureLinesHandler
                var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);
                featureLinesHandler.Handle(FeatureLineProcessType.AddPiPoints);
                featureLinesHandler.ExecuteAction();
                
                // Update the blockLotElements with the results
                blockLotElements = featureLinesHandler.BlockLotElements;
                
                GradingFeatureLinesLogger.Debug("PI points processing completed.\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError during PI points processing: {ex.Message}\n");
                throw;
            }
        }
    }
}
