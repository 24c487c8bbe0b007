/*
 * Runs a standalone overlap check for lot lines and right-of-ways, using the shared grading check
 * steps from the base class. After initialization and node adjacency, it highlights overlap errors
 * on LotLines and right-of-way overlap errors on RightOfAways. Each is copied into a local, passed
 * by ref and written back, and lot line events are then set up and results exported. Progress
 * moves through 0, 20, 30, 60 and 100, and any exception is logged, reported as failed at 100% and
 * rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using System;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    internal class CheckOverlapsGradingCommand : BaseGradingCheckCommand
    {
        private readonly Editor _commandEditor;

        public CheckOverlapsGradingCommand(Document doc)
        {
            _commandEditor = doc.Editor;
        }

        /// <summary>
        /// A new two-element array is built on every read.
        /// </summary>
        public override ProcessType[] ProcessTypes => new ProcessType[]
        {
            ProcessType.Overlaps,
            ProcessType.RightOfWaysOverlaps
        };

        public override void ExecuteAction()
        {
            try
            {
                SendProgress("Starting Overlap Check", 0);
                GradingFeatureLinesLogger.Debug("\n=== Initializing Block Lot Elements with Attributes ===\n");

                // Initialize BlockLotElements with attributes from Block Lot blocks
                var (blockLotElements, adjacentLotLineLookup, adjacentRightOfWayLookup, geoProcessor) = InitializeBlockLotElementsWithAttributes();

                // When initialization fails the command reports 100% and ends normally, without
                // throwing.
                if (blockLotElements == null || adjacentLotLineLookup == null)
                {
                    _commandEditor?.WriteMessage("\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");
                    GradingFeatureLinesLogger.Debug("\nFailed to initialize block lot elements. Cannot proceed with overlap check.\n");
                    SendProgress("Initialization Failed", 100);
                    return;
                }

                GradingFeatureLinesLogger.Debug($"\nInitialized {blockLotElements.LotLines?.Item1?.Count ?? 0} lot lines\n");

                SendProgress("Elements Initialized", 20);
                // No splits or feature line creation run before adjacency here; the returned graph
                // is used only for its logged node count, while ref lets the call replace the
                // elements.
                GradingFeatureLinesLogger.Debug("\n=== Computing Node Adjacency Graph Network ===\n");

                // Compute Node Adjacency
                var adjacencyGraph = ComputeNodeAdjacency(ref blockLotElements);

                GradingFeatureLinesLogger.Debug("\nGraph network computed successfully\n");
                GradingFeatureLinesLogger.Debug($"Adjacency list contains {adjacencyGraph?.AdjacencyList?.Count ?? 0} nodes\n");

                SendProgress("Node Adjacency Computed", 30);
                GradingFeatureLinesLogger.Debug("\n=== Checking for Overlap Errors ===\n");

                // Check for overlap errors
                var lotLinesElements = blockLotElements.LotLines.Value;
                HighlightErrors(ref lotLinesElements, ProcessType.Overlaps, true);            // show overlap errors
                blockLotElements.LotLines = lotLinesElements;

                // RightOfAways gets its own read, highlight and write-back cycle; without the
                // assignment, any replacement made by HighlightErrors would not reach
                // blockLotElements.
                var rightOfWaysElements = blockLotElements.RightOfAways.Value;
                HighlightErrors(ref rightOfWaysElements, ProcessType.RightOfWaysOverlaps, true); // show ROW overlap errors
                blockLotElements.RightOfAways = rightOfWaysElements;

                GradingFeatureLinesLogger.Debug("\nOverlap check completed successfully\n");
                SendProgress("Overlap Check Completed", 60);
                // Runs after both highlighting passes are written back, and is passed only the lot
                // line lookup from initialization.
                GradingFeatureLinesLogger.Debug("\n=== Setting Up Lot Lines Events and Exporting JSON ===\n");

                // Setup lot lines events and export to JSON
                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, adjacentLotLineLookup);

                // Output final results
                var totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                var totalRightOfWays = blockLotElements?.RightOfAways?.Item1?.Count ?? 0;
                GradingFeatureLinesLogger.Debug("\n=== Overlap Check Results ===\n");
                GradingFeatureLinesLogger.Debug($"Total lot lines processed: {totalLotLines}\n");
                GradingFeatureLinesLogger.Debug($"Total right of ways processed: {totalRightOfWays}\n");

                // One count above zero is enough for the success message; for example, 0 lot lines
                // and 3 right-of-ways still logs success.
                if (totalLotLines > 0 || totalRightOfWays > 0)
                {
                    GradingFeatureLinesLogger.Debug("\nOverlap check completed successfully!\n");
                    GradingFeatureLinesLogger.Debug("Lot lines events have been set up, dictionary updated, and JSON exported.\n");
                }
                else
                {
                    GradingFeatureLinesLogger.Debug("\nNo elements found to process.\n");
                }

                // The completion payload carries the status, both counts and the runtime class
                // name.
                SendProgress("Overlap Check Complete", 100, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "status", "Done" },
                    { "totalLotLines", totalLotLines },
                    { "totalRightOfWays", totalRightOfWays },
                    { "youAreIn", this.GetType().Name }
                });
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError during overlap check: {ex.Message}\n");
                SendProgress("Overlap Check Failed", 100);
                // throw; keeps the original stack trace, so the caller sees where the check
                // failed.
                throw;
            }
        }
    }
}
