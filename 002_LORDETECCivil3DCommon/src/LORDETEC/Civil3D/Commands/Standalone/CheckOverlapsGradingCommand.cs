/*
 * Runs an overlap grading check through the shared base command flow. It initializes block lot
 * elements, builds the node adjacency graph, and highlights Overlaps errors on lot lines and
 * RightOfWaysOverlaps errors on right-of-ways. It then sets up lot line events and reports counts.
 * There are no split, feature line or PI point stages, so progress goes 0, 20, 30, 60, 100, and
 * blockLotElements is passed by ref between stages.
 */
using System;
using System.Collections.Generic;

using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    /// <summary>
    /// Command for overlap grading checks.
    /// </summary>
    internal class CheckOverlapsGradingCommand : BaseGradingCheckCommand
    {
        /// <summary>
        /// Captured from the document at construction. Messages sent through it use ?., so they are
        /// skipped when Editor is null.
        /// </summary>
        private readonly Autodesk.AutoCAD.EditorInput.Editor _commandEditor;

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckOverlapsGradingCommand"/> class.
        /// </summary>
        /// <param name="doc">The AutoCAD document.</param>
        public CheckOverlapsGradingCommand(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            _commandEditor = doc.Editor;
        }

        /// <inheritdoc />
        public override ProcessType[] ProcessTypes => [ProcessType.Overlaps, ProcessType.RightOfWaysOverlaps];

        /// <inheritdoc />
        public override void ExecuteAction()
        {
            try
            {
                SendProgress("Starting Overlap Check", 0);

                GradingFeatureLinesLogger.Debug("\n=== Initializing Block Lot Elements with Attributes ===\n");
                // Only the elements and the grouped-by-UPN dictionary are used; the last two tuple
                // values are discarded.
                var (blockLotElements, groupedByUPN, _, _) = InitializeBlockLotElementsWithAttributes();

                // With either value null, the check reports failure, sends 100 and returns without
                // an exception.
                if (blockLotElements == null || groupedByUPN == null)
                {
                    _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");

                    GradingFeatureLinesLogger.Debug("\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");
                    SendProgress("Initialization Failed", 100);

                    return;
                }

                GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count ?? 0} lot lines\n");
                SendProgress("Elements Initialized", 20);

                GradingFeatureLinesLogger.Debug("\n=== Computing Node Adjacency Graph Network ===\n");
                // The graph is only logged by node count here, but the call may update
                // blockLotElements through ref.
                var graphWrapper = ComputeNodeAdjacency(ref blockLotElements);
                GradingFeatureLinesLogger.Debug("\nGraph network computed successfully\n");

                GradingFeatureLinesLogger.Debug($"Adjacency list contains {graphWrapper?.AdjacencyList?.Count ?? 0} nodes\n");
                SendProgress("Node Adjacency Computed", 30);

                GradingFeatureLinesLogger.Debug("\n=== Checking for Overlap Errors ===\n");
                var blockLotElementsStructure = blockLotElements.LotLines!.Value;
                // .Value copies the nullable LotLines and throws if it is null, which the catch
                // logs and rethrows. The edited copy has to be written back for the highlights to
                // persist.
                HighlightErrors(ref blockLotElementsStructure, ProcessType.Overlaps, true);
                blockLotElements.LotLines = blockLotElementsStructure;

                // Also highlight RightOfWaysOverlaps
                var rightOfWaysOverlapsData = blockLotElements.RightOfAways!.Value;
                // Right-of-ways follow the same copy, highlight, write-back pattern on their own
                // structure. A null RightOfAways makes .Value throw, which ends the whole check
                // through the catch.
                HighlightErrors(ref rightOfWaysOverlapsData, ProcessType.RightOfWaysOverlaps, true);
                blockLotElements.RightOfAways = rightOfWaysOverlapsData;

                GradingFeatureLinesLogger.Debug("\nOverlap check completed successfully\n");
                SendProgress("Overlap Check Completed", 60);

                GradingFeatureLinesLogger.Debug("\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");

                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, groupedByUPN);

                var totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                // Both counts fall back to 0 when the containers are null after the ref call.
                var totalRightOfWays = blockLotElements?.RightOfAways?.Item1?.Count ?? 0;

                GradingFeatureLinesLogger.Debug("\n=== Overlap Check Results ===\n");
                GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalLotLines}\n");
                GradingFeatureLinesLogger.Debug($"Total right of ways processed: {totalRightOfWays}\n");

                // Success is logged if either collection has items, so zero lot lines with some
                // right-of-ways still counts as processed.
                if (totalLotLines > 0 || totalRightOfWays > 0)
                {
                    GradingFeatureLinesLogger.Debug("\nOverlap check completed successfully!\n");
                    GradingFeatureLinesLogger.Debug("Lot lines events have been set up, dictionary updated, and JSON exported.\n");
                }
                else
                {
                    GradingFeatureLinesLogger.Debug("\nNo elements found to process.\n");
                }

                // The completion payload adds totalRightOfWays next to the fields sent by the
                // feature line check.
                SendProgress("Overlap Check Complete", 100, new Dictionary<string, object>
                {
                    ["status"] = "Done",
                    ["totalLotLines"] = totalLotLines,
                    ["totalRightOfWays"] = totalRightOfWays,
                    ["youAreIn"] = GetType().Name
                });
            }
            catch (Exception ex)
            {
                // Failures are logged, reported at 100 as failed, and rethrown with the stack
                // trace intact.
                GradingFeatureLinesLogger.Debug($"\nError during overlap check: {ex.Message}\n");

                SendProgress("Overlap Check Failed", 100);

                throw;
            }
        }
    }
}
