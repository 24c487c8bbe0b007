/*
 * Runs a 2D split-and-node check on the block lot elements of the active drawing and exposes the
 * split step for reuse. ExecuteAction initializes the elements and splits lot lines without
 * writing to the database. It then recomputes node adjacency from the split edges, extends naked
 * nodes, highlights split errors and then node errors, and sets up lot-line events, logging and
 * reporting progress at each stage. ProcessSplits chains two handlers, feeding the split infos
 * from the collecting handler into the sub-edge handler. ApplySplitResults writes the resulting
 * edges back into the lot-line and, optionally, property-line collections.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Commands.Standalone;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Commands.Standalone
{
    /// <summary>
    /// Command for checking and processing splits (2D), extending naked nodes, and checking nodes (2D).
    /// </summary>
    internal class CheckNodesGradingCommand : BaseGradingCheckCommand
    {
        private readonly Editor _commandEditor;

        /// <summary>
        /// Only the document's editor is kept; the document itself is not stored.
        /// </summary>
        public CheckNodesGradingCommand(Document doc)
        {
            _commandEditor = doc.Editor;
        }

        /// <summary>
        /// Gets the process types to perform.
        /// Performs Nodes (2D), Naked Nodes Extension, and Splits validation.
        /// </summary>
        public override ProcessType[] ProcessTypes => new ProcessType[]
        {
            ProcessType.Nodes,
            ProcessType.Splits
        };

        /// <summary>
        /// Executes the split and node checking process.
        /// Processes splits (2D), extends naked nodes, and checks nodes (2D) in the active document.
        /// </summary>
        public override void ExecuteAction()
        {
            // Any exception from the steps below is logged, reported as a failed 100% progress,
            // and rethrown with its original stack.
            try
            {
                SendProgress("Starting Split & Node Check", 0);
                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.Start",
                    "Starting Split & Node Check",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "Start" },
                        { "ValidationTypes", "Splits (2D), Naked Nodes Extension, Nodes (2D)" }
                    });

                // Initialize block lot elements with current attributes
                var (blockLotElements, sortedBlockLotObjects, processedBlockLotObjects, geometryObjectsProcessor) = InitializeBlockLotElementsWithAttributes();

                // If initialization yields a null element structure or a null sorted object list,
                // the command stops here. It reports 100% progress and returns without throwing.
                if (blockLotElements == null || sortedBlockLotObjects == null)
                {
                    _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.InitializationFailed",
                        "Failed to initialize block lot elements",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                            { "Step", "InitializationFailed" },
                            { "Reason", "Cannot proceed with split and node check" }
                        });
                    SendProgress("Initialization Failed", 100);
                    return;
                }

                // Counts use null-conditional access, so a missing LotLines or list logs 0 instead
                // of throwing.
                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.ElementsInitialized",
                    "Block lot elements initialized successfully",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "ElementsInitialized" },
                        { "LotLinesCount", blockLotElements.LotLines?.Item1?.Count ?? 0 },
                        { "BlockLotObjectsCount", sortedBlockLotObjects?.Count ?? 0 }
                    });
                SendProgress("Elements Initialized", 15);

                // Step 1: Process splits (2D)
                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.ProcessSplits",
                    "Processing 2D splits",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "ProcessSplits" },
                        { "ValidationType", "2D" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // Process split and generate the split edges (2D only - addToDb = false, includeRoadEdgeSplits = false)
                ProcessSplits(ref blockLotElements, false, false);
                // The call above leaves addToDb and includeRoadEdgeSplits false and property-line
                // splitting at its default of false. All generated edges therefore go to LotLines
                // in memory only. If no edges were produced, LotLines keeps its original geometry.
                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.ProcessSplits.Complete",
                    "2D split processing completed",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "ProcessSplits" },
                        { "UpdatedLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });
                SendProgress("2D Split Processing Completed", 40);

                // Recompute node adjacency after splits have been applied
                GradingFeatureLinesLogger.Debug("\n=== Recomputing Node Adjacency After Splits ===\n");
                // Adjacency is computed after splitting so that nodes created at split points are
                // part of the graph. In this method the wrapper is then read only for node counts
                // in logs and progress.
                var graphWrapper = ComputeNodeAdjacency(ref blockLotElements);
                GradingFeatureLinesLogger.Debug("\nNode adjacency recomputed successfully\n");
                GradingFeatureLinesLogger.Debug($"Updated adjacency list contains {graphWrapper?.AdjacencyList?.Count ?? 0} nodes\n");
                SendProgress("Node Adjacency Recomputed", 60);

                // Step 2: Extend naked nodes
                GradingFeatureLinesLogger.Debug("\n=== Extending Naked Nodes ===\n");
                // Uses the static helper of the extension/elevation command on the same structure
                // by ref, so its changes are seen by the checks that follow.
                CheckExtensionsElevationsGradingCommand.ExtendNakedNodesHelper(ref blockLotElements);
                GradingFeatureLinesLogger.Debug("\nNaked nodes extension completed successfully\n");
                SendProgress("Naked Nodes Extension Completed", 50);

                // Step 3: Check nodes for splits (2D)
                GradingFeatureLinesLogger.Debug("\n=== Checking for Split Errors ===\n");
                // LotLines is copied out through Value, highlighted by ref, then assigned back.
                // Value of a nullable value type yields a copy, so the assignment is what stores
                // the result. Value throws if LotLines is null.
                var splitCheckLotLines = blockLotElements.LotLines.Value;
                // Split errors are highlighted before node errors, and both passes read the
                // geometry produced by the split and extension steps.
                HighlightErrors(ref splitCheckLotLines, ProcessType.Splits, true);
                blockLotElements.LotLines = splitCheckLotLines;
                GradingFeatureLinesLogger.Debug("\nSplit error check completed successfully\n");
                SendProgress("Split Error Check Completed", 75);

                // Step 4: Check nodes for naked nodes (2D)
                GradingFeatureLinesLogger.Debug("\n=== Checking for Naked Nodes (2D) ===\n");
                // LotLines is re-read after the split pass so the node check works on the value
                // that pass wrote back.
                var nodeCheckLotLines = blockLotElements.LotLines.Value;
                HighlightErrors(ref nodeCheckLotLines, ProcessType.Nodes, true);
                blockLotElements.LotLines = nodeCheckLotLines;
                GradingFeatureLinesLogger.Debug("\n2D node check completed successfully\n");
                SendProgress("2D Node Check Completed", 90);

                // Step 5: Call SetupLotLinesEventsAndUpdateDictionary
                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.SetupEventsAndExport",
                    "Setting up lot lines events and exporting JSON",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "SetupEventsAndExport" },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 },
                        { "TotalNodes", graphWrapper?.AdjacencyList?.Count ?? 0 }
                    });
                // Combines the sorted block lot objects from initialization with the split and
                // highlighted lot lines.
                SetupLotLinesEventsAndUpdateDictionary(ref blockLotElements, sortedBlockLotObjects);

                // Totals are taken after event setup. Zero lot lines is not treated as an error;
                // it only selects the NoElements log below.
                int totalLotLines = blockLotElements?.LotLines?.Item1?.Count ?? 0;
                int totalNodes = graphWrapper?.AdjacencyList?.Count ?? 0;

                _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.Results",
                    "Split & Node Check Results",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "Step", "Results" },
                        { "TotalLotLines", totalLotLines },
                        { "TotalNodes", totalNodes },
                        { "ValidationTypes", "Splits (2D), Naked Nodes Extension, Nodes (2D)" },
                        { "Success", totalLotLines > 0 }
                    });

                // For example, 0 lot lines logs NoElements and Success false, yet the command
                // still ends with a Done progress of 100.
                if (totalLotLines > 0)
                {
                    _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.Success",
                        "Split and node check completed successfully",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                            { "Step", "Success" },
                            { "Message", "2D split validation completed" },
                            { "Details", "Naked nodes extension completed" },
                            { "ValidationDetails", "Node validation completed based on split-generated points" },
                            { "ExportStatus", "Lot lines events have been set up, dictionary updated, and JSON exported" }
                        });
                }
                else
                {
                    _logger.LogOperation("CheckNodesGradingCommand.ExecuteAction.NoElements",
                        "No lot lines found to process",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                            { "Step", "NoElements" },
                            { "TotalLotLines", totalLotLines }
                        });
                }

                // The final progress carries a summary payload. youAreIn is the runtime class
                // name, so a derived class would report its own name.
                SendProgress("Split & Node Check Complete", 100, new Dictionary<string, object>
                {
                    { "status", "Done" },
                    { "totalLotLines", totalLotLines },
                    { "totalNodes", totalNodes },
                    { "validationTypes", "Splits (2D), Naked Nodes Extension, Nodes (2D)" },
                    { "youAreIn", GetType().Name }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("CheckNodesGradingCommand.ExecuteAction.Error",
                    "Error during split and node check",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ExecuteAction" },
                        { "ErrorType", ex.GetType().Name },
                        { "ErrorMessage", ex.Message }
                    });
                SendProgress("Split & Node Check Failed", 100);
                // throw; keeps the original stack for the caller of ExecuteAction.
                throw;
            }
        }

        /// <summary>
        /// Processes split elements by collecting split data and constructing sub-edges.
        /// This method coordinates both operations and applies the results to update the original geometry.
        /// </summary>
        /// <param name="blockLotElements">Block lot elements structure to process splits for</param>
        /// <param name="addToDb">Whether to add the results to the database. Default is false</param>
        /// <param name="includeRoadEdgeSplits">Whether to include road edge splits in processing</param>
        /// <param name="includeLotLinePropertyLineSplits">Whether to include lot line / property line splits in processing</param>
        public static void ProcessSplits(ref BlockLotElements blockLotElements, bool addToDb = false, bool includeRoadEdgeSplits = false, bool includeLotLinePropertyLineSplits = false)
        {
            // Static so that other commands can call it. The structure is passed by ref and
            // updated through ApplySplitResults, and failures are logged with the flag values and
            // rethrown.
            try
            {
                var logger = GradingFeatureLinesLogger.Instance;
                logger.LogOperation("CheckNodesGradingCommand.ProcessSplits.Start",
                    "Starting split processing (collect data + construct sub-edges)",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ProcessSplits" },
                        { "AddToDb", addToDb },
                        { "IncludeRoadEdgeSplits", includeRoadEdgeSplits },
                        { "IncludeLotLinePropertyLineSplits", includeLotLinePropertyLineSplits },
                        { "TotalLotLines", blockLotElements?.LotLines?.Item1?.Count ?? 0 }
                    });

                // Step 1: Collect split data using CollectSplitDataHandler
                var spHandler = new CollectSplitDataHandler(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits);
                // The collecting handler must run first, because its SplitInfos are the input that
                // the sub-edge handler reads.
                spHandler.ExecuteAction();
                List<SplitInfo> splitInfos = spHandler.SplitInfos;

                // Step 2: Construct sub-edges using ConstructSubEdgesHandler
                var scHandler = new ConstructSubEdgesHandler(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
                {
                    SplitInfos = splitInfos
                };
                // Both handlers receive the same structure and flags, and the sub-edge handler
                // builds edges from the split infos set just above.
                scHandler.ExecuteAction();
                // May be null or empty, in which case ApplySplitResults leaves the structure
                // unchanged.
                List<GeometryWrapperBase> polyEdgesSplits = scHandler.SubEdges;

                // Step 3: Apply split results to update the block lot elements
                ApplySplitResults(ref blockLotElements, polyEdgesSplits, includeLotLinePropertyLineSplits);

                logger.LogOperation("CheckNodesGradingCommand.ProcessSplits.Complete",
                    "Split processing completed successfully",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ProcessSplits" },
                        { "GeneratedSplitEdges", polyEdgesSplits?.Count ?? 0 },
                        { "AddToDb", addToDb },
                        { "IncludeRoadEdgeSplits", includeRoadEdgeSplits },
                        { "IncludeLotLinePropertyLineSplits", includeLotLinePropertyLineSplits }
                    });
            }
            catch (Exception ex)
            {
                // When called from ExecuteAction, the rethrow below also reaches that method's
                // catch, so the error is logged there a second time and reported as a failed
                // progress.
                GradingFeatureLinesLogger.Instance.LogError("CheckNodesGradingCommand.ProcessSplits.Error",
                    "Error during split processing",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ProcessSplits" },
                        { "AddToDb", addToDb },
                        { "IncludeRoadEdgeSplits", includeRoadEdgeSplits },
                        { "IncludeLotLinePropertyLineSplits", includeLotLinePropertyLineSplits }
                    });
                throw;
            }
        }

        /// <summary>
        /// Applies split results to update the block lot elements with new split edges.
        /// When <paramref name="includeLotLinePropertyLineSplits"/> is true, splits are partitioned by
        /// JsonLayerName: property-line splits (layer name equal to PROPERTY_LINE_JSON_NAME) go to PropertyLines,
        /// all other splits go to LotLines.
        /// </summary>
        /// <param name="blockLotElements">Block lot elements structure to update</param>
        /// <param name="polyEdgesSplits">List of polyline edge wrappers from split operations</param>
        /// <param name="includeLotLinePropertyLineSplits">Whether the splits include property lines and must be partitioned</param>
        private static void ApplySplitResults(ref BlockLotElements blockLotElements, List<GeometryWrapperBase> polyEdgesSplits, bool includeLotLinePropertyLineSplits = false)
        {
            var logger = GradingFeatureLinesLogger.Instance;

            // Null or empty output returns before any write, so the existing lot and property
            // lines keep their geometry.
            if (polyEdgesSplits == null || !polyEdgesSplits.Any())
            {
                logger.LogOperation("CheckNodesGradingCommand.ApplySplitResults.NoSplits",
                    "No splits found to apply",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ApplySplitResults" },
                        { "HasBlockLotElements", blockLotElements != null },
                        { "HasLotLines", blockLotElements?.LotLines != null }
                    });
                return;
            }

            // Example: with 5 split edges, 2 of which are EdgeWrapperBase with a JsonLayerName
            // matching the property-line name in any case, LotLines gets the other 3 and
            // PropertyLines gets 2.
            if (includeLotLinePropertyLineSplits)
            {
                // Partition the combined split output back into their respective structure elements
                // using JsonLayerName as the discriminator, keeping property-line edges in PropertyLines.
                var lotLineEdges = new List<GeometryWrapperBase>();
                var propertyLineEdges = new List<GeometryWrapperBase>();

                foreach (var geom in polyEdgesSplits)
                {
                    // Wrappers that are not EdgeWrapperBase have no layer name to test and go to
                    // the lot-line list.
                    if (geom is EdgeWrapperBase edge &&
                        string.Equals(edge.JsonLayerName, LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        propertyLineEdges.Add(geom);
                    }
                    else
                    {
                        lotLineEdges.Add(geom);
                    }
                }

                // A null collection is skipped, and the edges partitioned for it are not stored
                // anywhere.
                if (blockLotElements.LotLines != null)
                {
                    // This is the same copy, set and assign-back step as in ExecuteAction; without
                    // the assignment the new geometry would not reach blockLotElements.
                    var lotLines = blockLotElements.LotLines.Value;
                    lotLines.SetGeometry(lotLineEdges);
                    blockLotElements.LotLines = lotLines;
                }

                // PropertyLines receives its list even when that list is empty.
                if (blockLotElements.PropertyLines != null)
                {
                    var propertyLines = blockLotElements.PropertyLines.Value;
                    propertyLines.SetGeometry(propertyLineEdges);
                    blockLotElements.PropertyLines = propertyLines;
                }

                logger.LogOperation("CheckNodesGradingCommand.ApplySplitResults.Success",
                    "Split results applied successfully (partitioned by layer)",
                    new Dictionary<string, object>
                    {
                        { "ProcessContext", "CheckNodesGradingCommand.ApplySplitResults" },
                        { "SplitEdgesCount", polyEdgesSplits.Count },
                        { "LotLineEdgesCount", lotLineEdges.Count },
                        { "PropertyLineEdgesCount", propertyLineEdges.Count },
                        { "LotLinesUpdated", true }
                    });
            }
            else
            {
                // Without partitioning, every edge goes to LotLines, property-line edges included.
                // If LotLines is null, nothing is written and nothing is logged.
                if (blockLotElements.LotLines != null)
                {
                    var lotLines = blockLotElements.LotLines.Value;
                    lotLines.SetGeometry(polyEdgesSplits);
                    blockLotElements.LotLines = lotLines;

                    logger.LogOperation("CheckNodesGradingCommand.ApplySplitResults.Success",
                        "Split results applied successfully",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "CheckNodesGradingCommand.ApplySplitResults" },
                            { "SplitEdgesCount", polyEdgesSplits.Count },
                            { "LotLinesUpdated", true }
                        });
                }
            }
        }
    }
}
