using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Utils;

using Dtos;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
	/// <summary>
	/// Handles the collection of extension data for edge elements across the grading process.
	/// Supports both 2D and 3D processing with configurable extension limits.
	/// </summary>
	public class CollectExtensionDataHandler : BaseExtensionHandler, ICollectExtensionDataHandler
	{
		private readonly List<ExtensionInfo> _globalExtensions = new List<ExtensionInfo>();
		/// <summary>
		/// Starts at double.MaxValue, which puts no practical cap on extension length until a
		/// caller sets a limit.
		/// </summary>
		private double _extensionAverageLimit = double.MaxValue;
		private readonly bool _is2D;

		/// <summary>
		/// Gets the global extensions list.
		/// </summary>
		public List<ExtensionInfo> GlobalExtensions => _globalExtensions;

		/// <summary>
		/// Gets or sets the maximum allowed extension length for average calculations.
		/// </summary>
		public double ExtensionAverageLimit
		{
			get => _extensionAverageLimit;
			set => _extensionAverageLimit = value;
		}

		/// <summary>
		/// Initializes a new instance of the CollectExtensionDataHandler.
		/// </summary>
		/// <param name="blockLotElements">Collection of block/lot geometry elements used as extension targets</param>
		/// <param name="projectionElements">Optional surface elements for 3D elevation projection</param>
		/// <param name="is2D">True for 2D planar processing, false for 3D surface-based processing</param>
		public CollectExtensionDataHandler(
			BlockLotElements blockLotElements,
			SurfaceElements projectionElements = null,
			bool is2D = false)
			: base(blockLotElements, projectionElements)
		{
			_is2D = is2D;
		}

		/// <summary>
		/// Executes the extension data collection process, dispatching to 2D or 3D-specific logic.
		/// </summary>
		public override void Execute()
		{
			// The flag is fixed at construction, so one handler instance always runs the same
			// mode.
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
		/// Checks whether an edge should be skipped because one of its nodes is both missed
		/// and naked.
		/// </summary>
		private static bool ShouldSkipForMissedNodes(EdgeWrapperBase edgeWrapper)
		{
			// An edge is skipped when either end is both missed and naked; a node that is only one
			// of the two does not trigger the skip.
			return (edgeWrapper.StartNode.IsMissed && edgeWrapper.StartNode.IsNaked) ||
				   (edgeWrapper.EndNode.IsMissed && edgeWrapper.EndNode.IsNaked);
		}


		/// <summary>
		/// Checks if this handler can run based on whether lot lines are available.
		/// </summary>
		/// <returns>True if lot lines are available for processing</returns>
		public override bool CanRun()
		{
			// Only the first item of the LotLines pair is checked; a null pair, a null list or an
			// empty list all give false.
			return _blockLotElements.LotLines?.Item1?.Any() == true;
		}

		/// <summary>
		/// Collects extension data for 2D processing, targeting center lines, right of ways, property lines, 
		/// pond elements, basins, and limit geometries.
		/// </summary>
		private void CollectExtensionsDataAction2d()
		{
			_logger.LogOperation("CollectExtensionsData", "Starting 2D extension data collection");

			// Tracking metrics throughout processing
			int totalLines = 0;
			int totalValidExtensions = 0;
			int totalErrors = 0;

			// Prepare diagnostics log
			StringBuilder extensionsLog = new StringBuilder();

			// Get available geometry collections
			var lotLines = _blockLotElements.LotLines?.Item1;
			var rightOfWays = _blockLotElements.RightOfAways?.Item1;
			var roadCL = _blockLotElements.RoadCL?.Item1;
			var propertyLines = _blockLotElements.PropertyLines?.Item1;
			var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
			var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
			var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
			var basins = _blockLotElements.Basins?.Item1;

			// Log the geometry collections we're using
			_logger.LogOperation("GeometryCollection", "Collected geometry elements", new Dictionary<string, object>
			{
				["LotLines"] = lotLines?.Count ?? 0,
				["RightOfWays"] = rightOfWays?.Count ?? 0,
				["RoadCenterLines"] = roadCL?.Count ?? 0,
				["PropertyLines"] = propertyLines?.Count ?? 0,
				["PondTopOfBanks"] = pondTopOfBanks?.Count ?? 0,
				["LimitOfGrades"] = limitOfGrades?.Count ?? 0,
				["LimitOfExclusions"] = limitOfExclusions?.Count ?? 0,
				["Basins"] = basins?.Count ?? 0
			});

			// Skip processing if not allowed
			if (!_canRun || lotLines == null)
			{
				// This early exit is outside the try, so the finally below does not run and the
				// end is signalled here.
				OnProcessingEnded();
				return;
			}

			// Log when road center lines are missing
			if (roadCL == null || !roadCL.Any())
			{
				_logger.LogOperation("CollectExtensionsDataAction2d.NoRoadCenterLines",
					"Road center lines not found - will use fallback extensions to RW/property/pond/basin",
					new Dictionary<string, object> { ["WillUseFallback"] = true });
			}

			// Convert lot lines to list 
			var potentialBlockLotLines = lotLines.ToList();

			int totalNumLots = potentialBlockLotLines.Count;

			// Log processing start information
			extensionsLog.AppendLine($"\nProcessing {totalNumLots} lot lines (filtering temporarily disabled)");
			GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
			extensionsLog.Clear();

			// Initialize progress tracking
			OnProcessingStarted(_collectProcessMessage, totalNumLots, true);
			// Resets the throttle clock so progress updates are spaced from the start of this run.
			_lastProgressUpdate = DateTime.Now;

			// Initialize EdgeWrapperBase variable outside try block
			EdgeWrapperBase currentEdge = null;

			try
			{
				// Use a transaction for the entire batch operation
				using (TransactionContext transactionContext = TransactionContext.StartTransaction(
					DocumentManager.ActiveDocument, "CollectExtensionsDataAction2d"))
				{
					// For large datasets, process in batches
					int batchSize = 100; // Adjust based on performance needs
					// Ceiling division: 250 lines with a batch size of 100 give (250 + 99) / 100 =
					// 3 batches, the last one covering lines 201 to 250. Zero lines gives zero
					// batches.
					int numBatches = (totalNumLots + batchSize - 1) / batchSize;

					// Cancellation is checked here between batches and again per edge inside the
					// batch, so a cancel stops within one edge rather than waiting for the batch
					// to finish.
					for (int batchIndex = 0; batchIndex < numBatches && !_cancel; batchIndex++)
					{
						int startIdx = batchIndex * batchSize;
						int endIdx = Math.Min(startIdx + batchSize, totalNumLots);

						UpdateProgressWithThrottling($"Processing batch {batchIndex + 1}/{numBatches} (lines {startIdx + 1}-{endIdx})");

						// Process each item in the batch
						for (int lotIndex = startIdx; lotIndex < endIdx; lotIndex++)
						{
							totalLines++;

							try
							{
								// Get the current edge
								EdgeWrapperBase currentEdgeWrapper = (EdgeWrapperBase)potentialBlockLotLines[lotIndex];
								// Held outside the inner try so the catch block can still name the
								// edge and mark it invalid.
								currentEdge = currentEdgeWrapper; // Store for error handling

								// Check for cancellation
								if (_cancel)
								{
									OnProcessingEnded();
									// The transaction is completed on cancel, so edges already
									// processed keep the extension lists stored on them.
									transactionContext.Complete();
									return;
								}

								// Update progress periodically
								if (lotIndex % 15 == 0 || lotIndex == endIdx - 1)
								{
									// Requested on every 15th index and on the last edge of each
									// batch; the percentage uses lotIndex + 1, so the final edge
									// shows 100.
									UpdateProgressWithThrottling($"Processing edge {lotIndex + 1}/{totalNumLots}: {currentEdgeWrapper.GetType().Name} ({Math.Round((double)(lotIndex + 1) / totalNumLots * 100)}%)");
								}

								// Log start of processing for this edge
								_logger.LogOperation($"ProcessEdge_{lotIndex}", "Processing edge for extensions", new Dictionary<string, object>
								{
									["EdgeId"] = currentEdgeWrapper.ObjectId.Handle.Value,
									["EdgeType"] = currentEdgeWrapper.GetType().Name
								});

								// Compute roadCL first. Without RoadCL extension, the rest don't have a proper reference point
								// to calculate perpendicular extension vectors from
								List<ExtensionInfo> roadCLExtensions = (roadCL == null || !roadCL.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(roadCL, null, _extensionAverageLimit);

								// At least one end of the centreline pass must be valid for the
								// pair to count; the code reads only indexes 0 and 1, so
								// ExtendToShortest is relied on to return a list of at least two
								// entries, one per end of the edge.
								bool roadCLExtensionsAreValid = roadCLExtensions[0].IsValid || roadCLExtensions[1].IsValid;

								// Skip processing if this edge has missed nodes and no neighbors
								if (ShouldSkipForMissedNodes(currentEdgeWrapper))
								{
									_logger.LogOperation($"CenterLineExtension_{lotIndex}_Skip", "Skipping edge with missed nodes", new Dictionary<string, object>
									{
										["StartMissed"] = currentEdgeWrapper.StartNode.IsMissed,
										["EndMissed"] = currentEdgeWrapper.EndNode.IsMissed,
										["StartNaked"] = currentEdgeWrapper.StartNode.IsNaked,
										["EndNaked"] = currentEdgeWrapper.EndNode.IsNaked,
										["Pass"] = _is2D ? "2D" : "3D"
									});
									continue; // Skip to next edge
								}

								// Filter roadCLExtensions to pass to functions below. Will only pass if valid  
								List<ExtensionInfo> roadCLExtensionsToPass = roadCLExtensionsAreValid ? roadCLExtensions : null;

								// Process the Right of way extensions and supplement with nearest layer points
								List<ExtensionInfo> rightOfWayExtensions = currentEdgeWrapper.SupplementWithNearestLayerPoints(currentEdgeWrapper.ExtendToShortest(rightOfWays, null, _extensionAverageLimit), rightOfWays, _extensionAverageLimit);

								// Process Property line extensions
								List<ExtensionInfo> propertyLineExtensions = (propertyLines == null || !propertyLines.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.SupplementWithNearestLayerPoints(currentEdgeWrapper.ExtendToShortest(propertyLines, roadCLExtensionsToPass, _extensionAverageLimit), propertyLines, _extensionAverageLimit);

								// Process Pond TOB extensions
								List<ExtensionInfo> pondTopOfBankExtensions = (pondTopOfBanks == null || !pondTopOfBanks.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(pondTopOfBanks, roadCLExtensionsToPass, _extensionAverageLimit);

								// Process Limit of Grade extensions
								List<ExtensionInfo> limitOfGradeExtensions = (limitOfGrades == null || !limitOfGrades.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(limitOfGrades, roadCLExtensionsToPass, _extensionAverageLimit);

								// Process Limit of Exclusions extensions
								List<ExtensionInfo> limitOfExclusionExtensions = (limitOfExclusions == null || !limitOfExclusions.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(limitOfExclusions, roadCLExtensionsToPass, _extensionAverageLimit);

								List<ExtensionInfo> basinExtensions = (basins == null || !basins.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(basins, roadCLExtensionsToPass, _extensionAverageLimit);


								// Count valid extensions
								int validExtensions = roadCLExtensions.Count(e => e.IsValid) +
									rightOfWayExtensions.Count(e => e.IsValid) +
									propertyLineExtensions.Count(e => e.IsValid) +
									pondTopOfBankExtensions.Count(e => e.IsValid) +
									limitOfGradeExtensions.Count(e => e.IsValid) +
									limitOfExclusionExtensions.Count(e => e.IsValid) +
									basinExtensions.Count(e => e.IsValid);

								totalValidExtensions += validExtensions;

								// Store extensions on the edge
								currentEdgeWrapper.CLExtensionInfo = roadCLExtensions;
								currentEdgeWrapper.RightOfWaysExtensionInfo = rightOfWayExtensions;
								currentEdgeWrapper.PropertyLineExtensionInfo = propertyLineExtensions;
								currentEdgeWrapper.PondTopOfBankExtensionInfo = pondTopOfBankExtensions;
								currentEdgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
								currentEdgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
								currentEdgeWrapper.BasinExtensionInfo = basinExtensions;

								// Log every 50th line or when valid extensions are found
								if (totalLines % 50 == 0 || validExtensions > 0)
								{
									_logger.LogOperation($"ExtensionResults_{lotIndex}", "Extension results", new Dictionary<string, object>
									{
										["CL_Valid"] = roadCLExtensions.Count(e => e.IsValid),
										["RW_Valid"] = rightOfWayExtensions.Count(e => e.IsValid),
										["PropertyLine_Valid"] = propertyLineExtensions.Count(e => e.IsValid),
										["PondTopOfBank_Valid"] = pondTopOfBankExtensions.Count(e => e.IsValid),
										["LimitOfGrade_Valid"] = limitOfGradeExtensions.Count(e => e.IsValid),
										["LimitOfExclusion_Valid"] = limitOfExclusionExtensions.Count(e => e.IsValid),
										["Basin_Valid"] = basinExtensions.Count(e => e.IsValid)
									});

									// Track total
									if (validExtensions > 0)
									{
										extensionsLog.AppendLine($"Found {validExtensions} valid extensions for edge {currentEdgeWrapper.ObjectId.Handle.Value}");

										// Occasionally flush logs to avoid excessive memory use
										if (extensionsLog.Length > 0)
										{
											GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
											extensionsLog.Clear();
										}
									}
								}
							}
							catch (System.Exception ex)
							{
								// A failure on one edge is recorded on that edge and the loop
								// moves on; the other edges in the batch still run.
								totalErrors++;
								string errorMessage = "Failure in extension collection for edge: " + currentEdge?.HandleId;

								_logger.LogError($"CollectExtensionError_{lotIndex}", errorMessage, ex);
								extensionsLog.AppendLine($"Error processing edge {currentEdge?.HandleId}: {ex.Message}");

								// Periodically save logs to avoid excessive memory use
								if (totalErrors % 25 == 0)
								{
									GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
									extensionsLog.Clear();
								}

								// Update edge with error state
								if (currentEdge != null)
								{
									// The edge is marked invalid, while any lists set before the
									// exception stay on it.
									currentEdge.Attributes.ExtendResult.Error = ex.Message;
									currentEdge.Attributes.ExtendResult.ActionResultType = Types.ActionResultType.Invalid;
								}
							}
						}

						// Log progress after batch completes
						UpdateProgressWithThrottling($"Completed batch {batchIndex + 1}/{numBatches}");
					}

					// Final log of extension processing
					extensionsLog.AppendLine($"\nExtension collection complete: {totalLines} lines processed");
					extensionsLog.AppendLine($"Found {totalValidExtensions} valid extensions across all edges");
					extensionsLog.AppendLine($"Encountered {totalErrors} errors during processing\n");
					GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
					// The whole run shares this one transaction, and it is completed only after
					// every batch ends.
					transactionContext.Complete();
				}
			}
			catch (System.Exception ex)
			{
				// Errors from starting the transaction or outside the per-edge try are caught
				// here; the transaction is not completed on this path.
				string errorMessage = "Critical failure in extension collection process";
				_logger.LogError("CollectExtensionError_Critical", errorMessage, ex);
				GradingFeatureLinesLogger.Debug($"\nCritical error in extension collection: {ex.Message}\n");
			}
			finally
			{
				// Runs on every exit from the try, including the cancel return and the critical
				// failure path.
				OnProcessingEnded();
			}
		}

		/// <summary>
		/// Collects extension data for 3D processing, targeting surface elements including
		/// curbs, sidewalks, edge of pavement, center lines, and all property/grade geometries.
		/// </summary>
		private void CollectExtensionsDataAction3d()
		{
			_logger.LogOperation("CollectExtensionsData", "Starting 3D extension data collection");

			// Tracking metrics throughout processing
			int totalLines = 0;
			int totalValidExtensions = 0;
			int totalErrors = 0;

			// Prepare diagnostics log
			StringBuilder extensionsLog = new StringBuilder();

			// Get available geometry collections
			var lotLines = _blockLotElements.LotLines?.Item1;
			var rightOfWays = _blockLotElements.RightOfAways?.Item1;
			var sidewalks = _blockLotElements.Sidewalks?.Item1;
			var curbs = _blockLotElements.Curbs?.Item1;
			var edgeOfPavement = _blockLotElements.EdgeOfPavements?.Item1;
			var roadCL = _blockLotElements.RoadCL?.Item1;
			var propertyLines = _blockLotElements.PropertyLines?.Item1;
			var pondTopOfBanks = _blockLotElements.PondTopOfBanks?.Item1;
			var limitOfGrades = _blockLotElements.LimitOfGrades?.Item1;
			var limitOfExclusions = _blockLotElements.LimitOfExclusions?.Item1;
			var basins = _blockLotElements.Basins?.Item1;

			// Log the geometry collections we're using
			_logger.LogOperation("GeometryCollection", "Collected geometry elements", new Dictionary<string, object>
			{
				["LotLines"] = lotLines?.Count ?? 0,
				["RightOfWays"] = rightOfWays?.Count ?? 0,
				["Sidewalks"] = sidewalks?.Count ?? 0,
				["Curbs"] = curbs?.Count ?? 0,
				["EdgeOfPavements"] = edgeOfPavement?.Count ?? 0,
				["RoadCenterLines"] = roadCL?.Count ?? 0,
				["PropertyLines"] = propertyLines?.Count ?? 0,
				["PondTopOfBanks"] = pondTopOfBanks?.Count ?? 0,
				["LimitOfGrades"] = limitOfGrades?.Count ?? 0,
				["LimitOfExclusions"] = limitOfExclusions?.Count ?? 0,
				["Basins"] = basins?.Count ?? 0
			});

			// Skip processing if not allowed
			if (!_canRun || lotLines == null)
			{
				// This early exit is outside the try, so the finally below does not run and the
				// end is signalled here.
				OnProcessingEnded();
				return;
			}

			// Log when road center lines are missing
			if (roadCL == null || !roadCL.Any())
			{
				_logger.LogOperation("CollectExtensionsDataAction3d.NoRoadCenterLines",
					"Road center lines not found - will use fallback extensions to EOP/RW/curb/property/pond/basin",
					new Dictionary<string, object> { ["WillUseFallback"] = true });
			}

			// Convert lot lines to list 
			var potentialBlockLotLines = lotLines.ToList();

			int totalNumLots = potentialBlockLotLines.Count;

			// Log processing start information
			extensionsLog.AppendLine($"\nProcessing {totalNumLots} lot lines (filtering temporarily disabled)");
			GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
			extensionsLog.Clear();

			// Initialize progress tracking
			OnProcessingStarted(_collectProcessMessage, totalNumLots, true);
			// Resets the throttle clock so progress updates are spaced from the start of this run.
			_lastProgressUpdate = DateTime.Now;

			// Initialize EdgeWrapperBase variable outside try block
			EdgeWrapperBase currentEdge = null;

			try
			{
				// Use a transaction for the entire batch operation
				using (TransactionContext transactionContext = TransactionContext.StartTransaction(
					DocumentManager.ActiveDocument, "CollectExtensionsDataAction3d"))
				{
					// For large datasets, process in batches
					int batchSize = 100; // Adjust based on performance needs
					// Ceiling division: 250 lines with a batch size of 100 give 3 batches, the
					// last covering lines 201 to 250. Zero lines gives zero batches.
					int numBatches = (totalNumLots + batchSize - 1) / batchSize;

					for (int batchIndex = 0; batchIndex < numBatches && !_cancel; batchIndex++)
					{
						int startIdx = batchIndex * batchSize;
						int endIdx = Math.Min(startIdx + batchSize, totalNumLots);

						UpdateProgressWithThrottling($"Processing batch {batchIndex + 1}/{numBatches} (lines {startIdx + 1}-{endIdx})");

						// Process each item in the batch
						for (int lotIndex = startIdx; lotIndex < endIdx; lotIndex++)
						{
							totalLines++;

							try
							{
								// Get the current edge
								EdgeWrapperBase currentEdgeWrapper = (EdgeWrapperBase)potentialBlockLotLines[lotIndex];
								// Held outside the inner try so the catch block can still name the
								// edge and mark it invalid.
								currentEdge = currentEdgeWrapper; // Store for error handling

								// Check for cancellation
								if (_cancel)
								{
									OnProcessingEnded();
									// The transaction is completed on cancel, so edges already
									// processed keep the extension lists stored on them.
									transactionContext.Complete();
									return;
								}

								// Update progress periodically
								if (lotIndex % 15 == 0 || lotIndex == endIdx - 1)
								{
									// Requested on every 15th index and on the last edge of each
									// batch; the percentage uses lotIndex + 1, so the final edge
									// shows 100.
									UpdateProgressWithThrottling($"Processing edge {lotIndex + 1}/{totalNumLots}: {currentEdgeWrapper.GetType().Name} ({Math.Round((double)(lotIndex + 1) / totalNumLots * 100)}%)");
								}

								// Log start of processing for this edge
								_logger.LogOperation($"ProcessEdge_{lotIndex}", "Processing edge for extensions", new Dictionary<string, object>
								{
									["EdgeId"] = currentEdgeWrapper.ObjectId.Handle.Value,
									["EdgeType"] = currentEdgeWrapper.GetType().Name
								});

								// Compute roadCL first. Without RoadCL extension, the rest don't have a proper reference point
								// to calculate perpendicular extension vectors from
								List<ExtensionInfo> roadCLExtensions = (roadCL == null || !roadCL.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(roadCL, null, _extensionAverageLimit);

								// At least one end of the centreline pass must be valid for the
								// pair to count; indexes 0 and 1 are read directly, so the list
								// must hold at least two entries.
								bool roadCLExtensionsAreValid = roadCLExtensions[0].IsValid || roadCLExtensions[1].IsValid;

								// Skip processing if this edge has missed nodes and no neighbors
								if (ShouldSkipForMissedNodes(currentEdgeWrapper))
								{
									_logger.LogOperation($"CenterLineExtension_{lotIndex}_Skip", "Skipping edge with missed nodes", new Dictionary<string, object>
									{
										["StartMissed"] = currentEdgeWrapper.StartNode.IsMissed,
										["EndMissed"] = currentEdgeWrapper.EndNode.IsMissed,
										["StartNaked"] = currentEdgeWrapper.StartNode.IsNaked,
										["EndNaked"] = currentEdgeWrapper.EndNode.IsNaked,
										["Pass"] = _is2D ? "2D" : "3D"
									});
									continue; // Skip to next edge
								}

								// Filter roadCLExtensions to pass to functions below. Will only pass if valid  
								List<ExtensionInfo> roadCLExtensionsToPass = roadCLExtensionsAreValid ? roadCLExtensions : null;

								// Calculate EdgeOfPavement extensions first
								List<ExtensionInfo> edgeOfPavementExtensions = currentEdgeWrapper.ExtendToShortest(edgeOfPavement, roadCLExtensionsToPass, _extensionAverageLimit);

								// Check if EdgeOfPavement found valid extensions
								bool eopFoundValidExtensions = edgeOfPavementExtensions != null &&
									(edgeOfPavementExtensions[0].IsValid || edgeOfPavementExtensions[1].IsValid);

								// If EOP found valid extensions, pass them to subsequent passes instead of roadCL
								List<ExtensionInfo> extensionsToPassForThirdPriority = eopFoundValidExtensions
									? edgeOfPavementExtensions
									: roadCLExtensionsToPass; // Use roadCL if EOP found nothing

								// Process the Right of way extensions and supplement with nearest layer points
								List<ExtensionInfo> rightOfWayExtensions = currentEdgeWrapper.SupplementWithNearestLayerPoints(currentEdgeWrapper.ExtendToShortest(rightOfWays, null, _extensionAverageLimit), rightOfWays, _extensionAverageLimit);

								// Process Sidewalk extensions
								List<ExtensionInfo> sidewalkExtensions = (sidewalks == null || !sidewalks.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(sidewalks, extensionsToPassForThirdPriority, _extensionAverageLimit);

								// Process Curb extensions
								List<ExtensionInfo> curbExtensions = currentEdgeWrapper.ExtendToShortest(curbs, extensionsToPassForThirdPriority, _extensionAverageLimit);



								// Process Property line extensions
								List<ExtensionInfo> propertyLineExtensions = (propertyLines == null || !propertyLines.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(propertyLines, extensionsToPassForThirdPriority, _extensionAverageLimit);

								// Process Pond TOB extensions
								List<ExtensionInfo> pondTopOfBankExtensions = (pondTopOfBanks == null || !pondTopOfBanks.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(pondTopOfBanks, extensionsToPassForThirdPriority, _extensionAverageLimit);

								// Process Limit of Grade extensions
								List<ExtensionInfo> limitOfGradeExtensions = (limitOfGrades == null || !limitOfGrades.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(limitOfGrades, extensionsToPassForThirdPriority, _extensionAverageLimit);

								// Process Limit of Exclusions extensions
								List<ExtensionInfo> limitOfExclusionExtensions = (limitOfExclusions == null || !limitOfExclusions.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(limitOfExclusions, extensionsToPassForThirdPriority, _extensionAverageLimit);

								List<ExtensionInfo> basinExtensions = (basins == null || !basins.Any())
									? new List<ExtensionInfo> { new ExtensionInfo(), new ExtensionInfo() }
									: currentEdgeWrapper.ExtendToShortest(basins, extensionsToPassForThirdPriority, _extensionAverageLimit);


								// Count valid extensions
								int validExtensions = edgeOfPavementExtensions.Count(e => e.IsValid) +
									rightOfWayExtensions.Count(e => e.IsValid) +
									sidewalkExtensions.Count(e => e.IsValid) +
									curbExtensions.Count(e => e.IsValid) +
									propertyLineExtensions.Count(e => e.IsValid) +
									pondTopOfBankExtensions.Count(e => e.IsValid) +
									limitOfGradeExtensions.Count(e => e.IsValid) +
									limitOfExclusionExtensions.Count(e => e.IsValid) +
									basinExtensions.Count(e => e.IsValid);

								totalValidExtensions += validExtensions;

								// Store extensions on the edge
								currentEdgeWrapper.CLExtensionInfo = roadCLExtensions;
								currentEdgeWrapper.EdgeOfPavementExtensionInfo = edgeOfPavementExtensions;
								currentEdgeWrapper.RightOfWaysExtensionInfo = rightOfWayExtensions;
								currentEdgeWrapper.SidewalkExtensionInfo = sidewalkExtensions;
								currentEdgeWrapper.CurbExtensionInfo = curbExtensions;
								currentEdgeWrapper.PropertyLineExtensionInfo = propertyLineExtensions;
								currentEdgeWrapper.PondTopOfBankExtensionInfo = pondTopOfBankExtensions;
								currentEdgeWrapper.LimitOfGradeExtensionInfo = limitOfGradeExtensions;
								currentEdgeWrapper.LimitOfExclusionExtensionInfo = limitOfExclusionExtensions;
								currentEdgeWrapper.BasinExtensionInfo = basinExtensions;

								// Log every 50th line or when valid extensions are found
								if (totalLines % 50 == 0 || validExtensions > 0)
								{
									_logger.LogOperation($"ExtensionResults_{lotIndex}", "Extension results", new Dictionary<string, object>
									{
										["EOP_Valid"] = edgeOfPavementExtensions.Count(e => e.IsValid),
										["RW_Valid"] = rightOfWayExtensions.Count(e => e.IsValid),
										["Sidewalk_Valid"] = sidewalkExtensions.Count(e => e.IsValid),
										["Curb_Valid"] = curbExtensions.Count(e => e.IsValid),
										["PropertyLine_Valid"] = propertyLineExtensions.Count(e => e.IsValid),
										["PondTopOfBank_Valid"] = pondTopOfBankExtensions.Count(e => e.IsValid),
										["LimitOfGrade_Valid"] = limitOfGradeExtensions.Count(e => e.IsValid),
										["LimitOfExclusion_Valid"] = limitOfExclusionExtensions.Count(e => e.IsValid),
										["Basin_Valid"] = basinExtensions.Count(e => e.IsValid)
									});

									// Track total
									if (validExtensions > 0)
									{
										extensionsLog.AppendLine($"Found {validExtensions} valid extensions for edge {currentEdgeWrapper.ObjectId.Handle.Value}");

										// Occasionally flush logs to avoid excessive memory use
										if (extensionsLog.Length > 0)
										{
											GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
											extensionsLog.Clear();
										}
									}
								}
							}
							catch (System.Exception ex)
							{
								// A failure on one edge is recorded on that edge and the loop
								// moves on; the other edges in the batch still run.
								totalErrors++;
								string errorMessage = "Failure in extension collection for edge: " + currentEdge?.HandleId;

								_logger.LogError($"CollectExtensionError_{lotIndex}", errorMessage, ex);
								extensionsLog.AppendLine($"Error processing edge {currentEdge?.HandleId}: {ex.Message}");

								// Periodically save logs to avoid excessive memory use
								if (totalErrors % 25 == 0)
								{
									GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
									extensionsLog.Clear();
								}

								// Update edge with error state
								if (currentEdge != null)
								{
									// The edge is marked invalid, while any lists set before the
									// exception stay on it.
									currentEdge.Attributes.ExtendResult.Error = ex.Message;
									currentEdge.Attributes.ExtendResult.ActionResultType = Types.ActionResultType.Invalid;
								}
							}
						}

						// Log progress after batch completes
						UpdateProgressWithThrottling($"Completed batch {batchIndex + 1}/{numBatches}");
					}

					// Final log of extension processing
					extensionsLog.AppendLine($"\nExtension collection complete: {totalLines} lines processed");
					extensionsLog.AppendLine($"Found {totalValidExtensions} valid extensions across all edges");
					extensionsLog.AppendLine($"Encountered {totalErrors} errors during processing\n");
					GradingFeatureLinesLogger.Debug(extensionsLog.ToString());
					// The whole run shares this one transaction, and it is completed only after
					// every batch ends.
					transactionContext.Complete();
				}
			}
			catch (System.Exception ex)
			{
				// Errors from starting the transaction or outside the per-edge try are caught
				// here; the transaction is not completed on this path.
				string errorMessage = "Critical failure in extension collection process";
				_logger.LogError("CollectExtensionError_Critical", errorMessage, ex);
				GradingFeatureLinesLogger.Debug($"\nCritical error in extension collection: {ex.Message}\n");
			}
			finally
			{
				// Runs on every exit from the try, including the cancel return and the critical
				// failure path.
				OnProcessingEnded();
			}
		}

	}
}
