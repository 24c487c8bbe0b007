/*
 * Runs a feature line grading check as a fixed pipeline from the base grading command. It
 * initializes block lot elements, splits them at crossing objects, creates feature lines in the
 * selected site, builds the node adjacency graph and adds PI points. It then highlights feature
 * line, PI point and site errors and sets up lot line events. blockLotElements is passed by ref
 * through every stage, so each stage starts from what the previous one produced. The order matters
 * because PI points are added to feature lines created earlier. Progress rises from 0 to 100
 * through SendProgress, and a missing site does not stop the run.
 */
using System;
using System.Collections.Generic;

using Autodesk.Civil.DatabaseServices;

using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

using Dtos;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    /// <summary>
    /// Command for feature line grading checks.
    /// </summary>
    internal class CheckFeatureLinesGradingCommand : BaseGradingCheckCommand
    {
        /// <summary>
        /// Taken from the document at construction. Every message sent through it uses ?., so the
        /// messages are skipped when the document's Editor is null.
        /// </summary>
        private readonly Autodesk.AutoCAD.EditorInput.Editor _commandEditor;

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckFeatureLinesGradingCommand"/> class.
        /// </summary>
        /// <param name="doc">The AutoCAD document.</param>
        public CheckFeatureLinesGradingCommand(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            _commandEditor = doc.Editor;
        }

        /// <inheritdoc />
        public override ProcessType[] ProcessTypes => [ProcessType.FeatureLines, ProcessType.Site, ProcessType.PiPoints];

        /// <inheritdoc />
        public override void ExecuteAction()
        {
            try
            {
                SendProgress("Starting Feature Line Check", 0);

                GradingFeatureLinesLogger.Debug("\n=== Initializing Block Lot Elements with Attributes ===\n");
                // Only the first two tuple elements are used here; the other two are discarded.
                var (blockLotElements, groupedByUPN, _, _) = InitializeBlockLotElementsWithAttributes();

                // If either result is null, the failure is reported to the editor and the log and
                // progress is closed at 100. The method then returns without throwing, so the
                // caller sees no exception.
                if (blockLotElements == null || groupedByUPN == null)
                {
                    _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");

                    GradingFeatureLinesLogger.Debug("\nFailed to initialize block lot elements. Cannot proceed with feature line check.\n");
                    SendProgress("Initialization Failed", 100);

                    return;
                }

                GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count ?? 0} lot lines\n");
                SendProgress("Elements Initialized", 20);

                GradingFeatureLinesLogger.Debug("\n=== Processing Splits at Crossing Objects ===\n");
                // Splitting runs before feature line creation, and the split result reaches
                // ProcessFeatureLines through the same ref variable. The three boolean flags are
                // positional options of ProcessSplits.
                CheckNodesGradingCommand.ProcessSplits(ref blockLotElements, false, true, false);

                GradingFeatureLinesLogger.Debug("\nSplits processed successfully\n");
                SendProgress("Splits Processed", 30);

                GradingFeatureLinesLogger.Debug("\n=== Getting Site Model and Creating Feature Lines ===\n");
                // May be null. Both later steps pass selectedSiteModel?.Name, so a null model
                // becomes a null site name for _siteManager.GetSite.
                var selectedSiteModel = GetSiteModel();
                ProcessFeatureLines(ref blockLotElements, selectedSiteModel);

                GradingFeatureLinesLogger.Debug("\nFeature lines created successfully\n");
                SendProgress("Feature Lines Created", 45);

                GradingFeatureLinesLogger.Debug("\n=== Computing Node Adjacency Graph Network ===\n");
                // The returned graph is only read here for its node count in the log.
                // ComputeNodeAdjacency also takes blockLotElements by ref, so it can change it.
                var graphWrapper = ComputeNodeAdjacency(ref blockLotElements);
                GradingFeatureLinesLogger.Debug("\nGraph network computed successfully\n");

                GradingFeatureLinesLogger.Debug($"Adjacency list contains {graphWrapper?.AdjacencyList?.Count ?? 0} nodes\n");
                SendProgress("Node Adjacency Computed", 50);

                GradingFeatureLinesLogger.Debug("\n=== Adding PI Points to Feature Lines ===\n");
                ProcessPiPoints(ref blockLotElements, selectedSiteModel);

                GradingFeatureLinesLogger.Debug("\nPI points added successfully\n");
                SendProgress("PI Points Added", 60);

                GradingFeatureLinesLogger.Debug("\n=== Highlighting Feature Line, PI Point, and Site Errors ===\n");
                // LotLines is a nullable value, so .Value copies it and throws
                // InvalidOperationException when it is null; the catch below logs and rethrows
                // that. HighlightErrors edits the copy by ref, and the copy must be assigned back
                // or the highlights are lost.
                var blockLotElementsStructure = blockLotElements.LotLines!.Value;
                HighlightErrors(ref blockLotElementsStructure, ProcessType.FeatureLines, true);
                blockLotElements.LotLines = blockLotElementsStructure;

                // Each pass reads the value written back by the previous pass. This way the
                // FeatureLines, PiPoints and Site highlights pile up in that order instead of
                // overwriting each other.
                var blockLotElementsStructurePiPoints = blockLotElements.LotLines!.Value;
                HighlightErrors(ref blockLotElementsStructurePiPoints, ProcessType.PiPoints, true);
                blockLotElements.LotLines = blockLotElementsStructurePiPoints;

                var blockLotElementsStructureSite = blockLotElements.LotLines!.Value;
                HighlightErrors(ref blockLotElementsStructureSite, ProcessType.Site, true);
                blockLotElements.LotLines = blockLotElementsStructureSite;

                GradingFeatureLinesLogger.Debug("\nError highlighting completed successfully\n");
                SendProgress("Error Highlighting Completed", 90);

                GradingFeatureLinesLogger.Debug("\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");

                // This must run after highlighting so the events and the grouped-by-UPN dictionary
                // work on the final lot lines.
                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, groupedByUPN);

                // The null-conditionals give 0 if the ref call left blockLotElements or its
                // LotLines null.
                var totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;

                GradingFeatureLinesLogger.Debug("\n=== Feature Line Check Results ===\n");

                GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalLotLines}\n");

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

                // The final progress message carries a payload with the status, the lot line count
                // and the runtime type name.
                SendProgress("Feature Line Check Complete", 100, new Dictionary<string, object>
                {
                    ["status"] = "Done",
                    ["totalLotLines"] = totalLotLines,
                    ["youAreIn"] = GetType().Name
                });
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as a finished but failed check at 100. It is
                // then rethrown with throw; so the original stack trace is kept.
                GradingFeatureLinesLogger.Debug($"\nError during feature line check: {ex.Message}\n");

                SendProgress("Feature Line Check Failed", 100);

                throw;
            }
        }
        /// <summary>
        /// Builds a SiteModel holding only the Name and ObjectId of the site manager's selected
        /// site. It returns null, with null! silencing the nullable warning, when there is no
        /// manager, no selection, or an exception. Exceptions are reported to the editor and the
        /// log and not propagated.
        /// </summary>
        private SiteModel GetSiteModel()
        {
            try
            {
                var selectedSite = _siteManager?.SelectedSite;

                if (selectedSite != null)
                {
                    var selectedSiteModel = new SiteModel();

                    selectedSiteModel.Name = selectedSite.Name;

                    selectedSiteModel.ObjectId = selectedSite.ObjectId;

                    GradingFeatureLinesLogger.Debug($"\nUsing selected site: {selectedSite.Name}\n");

                    return selectedSiteModel;
                }

                GradingFeatureLinesLogger.Debug("\nWarning: No site selected. Feature lines will be created without site context.\n");

                return null!;
            }
            catch (System.Exception ex)
            {
                _commandEditor?.WriteMessage($"\nWarning: Could not get site model: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nWarning: Could not get site model: {ex.Message}\n");
                return null!;
            }
        }

        /// <summary>
        /// Processes feature lines for the block lot elements.
        /// </summary>
        /// <param name="blockLotElements">The block lot elements wrapper.</param>
        /// <param name="selectedSiteModel">The selected site model.</param>
        private void ProcessFeatureLines(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
        {
            try
            {
                GradingFeatureLinesLogger.Debug("\nCreating feature lines...\n");

                var site = _siteManager?.GetSite(selectedSiteModel?.Name);
                // The handler gets the current blockLotElements, the site (which may be null) and
                // the site manager. Its results are read back from its BlockLotElements property.
                var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);

                // First, get all feature lines from the current context
                featureLinesHandler.Handle(FeatureLineProcessType.GetAllFeatureLines);
                // Handle only chooses the operation and ExecuteAction runs it, so each Handle must
                // come before its ExecuteAction. Existing feature lines are gathered before new
                // ones are created, on the same handler.
                featureLinesHandler.ExecuteAction();

                // Then, create feature lines for lot lines
                featureLinesHandler.Handle(FeatureLineProcessType.CreateFeatureLine);
                featureLinesHandler.ExecuteAction();

                // Update blockLotElements with the processed results
                blockLotElements = featureLinesHandler.BlockLotElements;

                GradingFeatureLinesLogger.Debug("Feature lines processing completed.\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nError during feature lines processing: " + ex.Message + "\n");
                // Rethrown so that the catch in ExecuteAction reports the check as failed.
                throw;
            }
        }

        /// <summary>
        /// Processes PI points for the feature lines.
        /// </summary>
        /// <param name="blockLotElements">The block lot elements wrapper.</param>
        /// <param name="selectedSiteModel">The selected site model.</param>
        private void ProcessPiPoints(ref BlockLotElements blockLotElements, SiteModel selectedSiteModel)
        {
            try
            {
                GradingFeatureLinesLogger.Debug("\nAdding PI points to feature lines...\n");
                // The site is looked up again by name. A new handler is built from the
                // blockLotElements returned by ProcessFeatureLines, so it sees the feature lines
                // created there.
                var site = _siteManager?.GetSite(selectedSiteModel?.Name);
                var featureLinesHandler = new FeatureLinesHandler(blockLotElements, site, _siteManager);
                // The PI point operation runs on a single Handle/ExecuteAction pair, and the
                // updated elements are copied back through the ref parameter.
                featureLinesHandler.Handle(FeatureLineProcessType.AddPiPoints);
                featureLinesHandler.ExecuteAction();

                // Update blockLotElements with the processed results
                blockLotElements = featureLinesHandler.BlockLotElements;

                GradingFeatureLinesLogger.Debug("PI points processing completed.\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("\nError during PI points processing: " + ex.Message + "\n");
                throw;
            }
        }
    }
}
