/*
 * Collects, for each edge from GetEdgesToSplit, the points where it crosses the edges from
 * GetEdgesToSplitWith by calling Splitter.SplitWithOtherCurves, and keeps one SplitInfo per
 * attempted edge in SplitInfos. All edges are handled inside one document transaction. A grid
 * spatial index, a bounds cache and a result cache are built once and shared by every lookup. A
 * failure on one edge is logged and stamped on that edge's attributes, and the loop moves on.
 * SplitInfos is replaced only when the loop ends or the outer catch runs, so callers read it after
 * Execute returns.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Text;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

public class CollectSplitDataHandler : BaseSplitHandler, ICollectSplitDataHandler
{
	public override SplitProcessType SplitProcessType => SplitProcessType.CollectSplitData;
	/// <summary>
	/// Holds an empty list until a run finishes, then the list built by that run; a cancelled run
	/// leaves the previous value in place.
	/// </summary>
	public List<SplitInfo> SplitInfos => _splitInfos;

	private List<SplitInfo> _splitInfos = new List<SplitInfo>();

	public CollectSplitDataHandler(BlockLotElements blockLotElements,
		bool addToDb,
		bool includeRoadEdgeSplits = true,
		bool includeLotLinePropertyLineSplits = false)
		: base(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
	{
		// Constructor now just calls the base constructor
	}

	public override void Execute()
	{
		CollectSplitDataAction();
	}

	/// <summary>
	/// True only when LotLines has a value and its first item holds at least one lot line; a null
	/// LotLines and an empty first list both stop the run.
	/// </summary>
	public override bool CanRun()
	{
		if (_blockLotElements.LotLines.HasValue)
			return _blockLotElements.LotLines.Value.Item1.Any();
		return false;
	}

	private void CollectSplitDataAction()
	{
		// A handler that is cancelled or cannot run still raises the end event and leaves
		// SplitInfos untouched.
		if (!_canRun || ShouldCancel)
		{
			OnProcessingEnded();
			return;
		}

		_logger.LogOperation("CollectSplitData", "Starting split data collection");

        var localSplitInfos = new List<SplitInfo>();

        List<GeometryWrapperBase> edgesToSplit = GetEdgesToSplit();
		List<GeometryWrapperBase> splitWithEdges = GetEdgesToSplitWith();

		// This is the same list reference as edgesToSplit, so TotalEdges and FilteredCount in the
		// log below are equal.
		var filteredEdgesToSplit = edgesToSplit;

		_logger.LogOperation("FilteredEdges", "Filtered edges for splitting", new Dictionary<string, object>
		{
			["TotalEdges"] = edgesToSplit.Count,
			["FilteredCount"] = filteredEdgesToSplit.Count,
			["TotalSplitWithEdges"] = splitWithEdges.Count,
			["IncludeRoadEdgeSplits"] = _includeRoadEdgeSplits,
			["LotLinesCount"] = _blockLotElements.LotLines?.Item1?.Count ?? 0,
			["EOPLinesCount"] = _blockLotElements.EdgeOfPavements?.Item1?.Count ?? 0,
			["RightOfWayLinesCount"] = _blockLotElements.RightOfAways?.Item1?.Count ?? 0,
		});

		var edgesToSplitCount = filteredEdgesToSplit.Count;
		EdgeWrapperBase lastEdgeWrapper = null;

		StringBuilder debugMessage = new StringBuilder();

		string progressMsg = "Computing points at crossing objects";
		OnProcessingStarted(progressMsg, edgesToSplitCount, true);

		int processedCount = 0;
		int errorCount = 0;

		try
		{
			// A single transaction covers every edge and is committed through context.Complete,
			// both on normal finish and on cancellation.
			using (var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CollectSplitDataAction"))
			{
				var transaction = DocumentManager.ActiveDocument.Database.TransactionManager.TopTransaction;

				// OPTIMIZATION: Pre-build spatial index for splitWithEdges to avoid repeated O(n) searches
				Dictionary<System.Tuple<int, int>, List<EdgeWrapperBase>>? spatialLookup = null;
				// Both stay null when there are no splitting edges, and SplitWithOtherCurves then
				// receives null lookups with the default 10.0 cell size.
				Dictionary<ObjectId, Autodesk.AutoCAD.DatabaseServices.Extents3d>? boundsCache = null;
				// Created once per run and passed to every split call, so entries added while
				// processing one edge are visible to later edges.
				Dictionary<ObjectId, bool>? splitResultCache = new Dictionary<ObjectId, bool>(); // Caching for split results
				double cellSize = 10.0; // Default cell size

				// The index builder returns the lookup, the bounds cache and the cell size it
				// used, which replaces the 10.0 default.
				if (splitWithEdges.Count > 0)
				{
					_logger.LogOperation("CollectSplitData.SpatialIndex", "Creating spatial index for split optimization", new Dictionary<string, object> {
						["BoundaryLinesCount"] = splitWithEdges.Count
					});

					(spatialLookup, boundsCache, cellSize) = Splitter.CreateSpatialLookupForSplits(splitWithEdges, transaction!, 10.0);

					_logger.LogOperation("CollectSplitData.SpatialIndexCreated", "Spatial index created for split optimization", new Dictionary<string, object> {
						["SpatialCells"] = spatialLookup.Count,
						["BoundsCached"] = boundsCache.Count,
						["CellSize"] = cellSize
					});
				}

				for (int i = 0; i < edgesToSplitCount; i++)
				{
					try
					{
                        var currentEdge = (EdgeWrapperBase)filteredEdgesToSplit[i];

						// Edges with a null wrapper or an invalid, null or erased id are skipped
						// before processedCount increments. They get no SplitInfo and are not
						// counted in the summary.
						if (currentEdge == null || !currentEdge.ObjectId.IsValid ||
							currentEdge.ObjectId.IsNull ||
							currentEdge.ObjectId.IsErased)
							continue;

						lastEdgeWrapper = currentEdge;

						processedCount++;

						// Cancelling commits the transaction and returns before SplitInfos is
						// assigned, so this run's collected results are not published.
						if (ShouldCancel)
						{
							OnProcessingEnded();
							context.Complete(); // Commit the transaction
							return;
						}

						string currentType = currentEdge?.GetType().Name ?? "Unknown"; // Store the current object type

						// convert the handle to string
						string currentHandleString = (currentEdge?.ObjectId.Handle ?? default(Handle)).ToString();
						SplitInfo intersectionResult;
						bool isLast = i == edgesToSplitCount - 1;
						// Progress fires on every tenth index and on the last one; for example, 25
						// edges report at i = 0, 10, 20 and 24.
						if (i % 10 == 0 || isLast)
						{
							string progressMessage = $"{i} out of {edgesToSplitCount}. {edgesToSplitCount - i} remaining...\n" +
								$"Computing Edge splits for: {currentType} - {currentHandleString}";
							OnProcessingProgressed(progressMessage);
						}

						// Every call gets the same splitting edges, lookup, bounds cache, policy
						// and result cache; only currentEdge changes.
						intersectionResult = Splitter.SplitWithOtherCurves(currentEdge, splitWithEdges, spatialLookup, boundsCache, GetSplitPolicy(), cellSize, splitResultCache);

						if (intersectionResult?.EdgeWrapperBase != null && intersectionResult.EdgeWrapperBase.ObjectId.IsValid && !intersectionResult.EdgeWrapperBase.ObjectId.IsNull)
						{
							_logger.LogOperation($"SplitResult_{i}", "Split points collected", new Dictionary<string, object> {
								["PointCount"] = intersectionResult.ParameterPointPairs?.Count ?? 0,
								["CurveId"] = intersectionResult.EdgeWrapperBase.ObjectId.Handle.ToString()
							});

							debugMessage.AppendLine($"{intersectionResult.ParameterPointPairs?.Count ?? 0} points found for Curve: {intersectionResult.EdgeWrapperBase.ObjectId.Handle}");
							// Debug text builds up and is flushed every 50th index or at the end;
							// for example, 120 edges flush at i = 0, 50, 100 and 119.
							if (i % 50 == 0 || isLast) // write out debug messages every 50 iterations or at the end
							{
								GradingFeatureLinesLogger.Debug(debugMessage.ToString());
								debugMessage.Clear();
							}
						}

						// ALWAYS add SplitInfo to ensure ProcessSplitPoints is called
						// This guarantees complete processing pipeline consistency between normal and rerun modes
						localSplitInfos.Add(intersectionResult);
					}
					catch (System.Exception e)
					{
						// The failure is counted, logged and written to lastEdgeWrapper's
						// SplitResult as Invalid, then the next edge is tried.
						errorCount++;
						var errorMsg = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {lastEdgeWrapper?.HandleId}";
						_logger.LogError($"SplitError_{i}", errorMsg, e);

						debugMessage.AppendLine($"Failed to collect splitting information at crossing objects: {lastEdgeWrapper?.HandleId} {e.Message}");
						if (i % 50 == 0 || i == edgesToSplitCount - 1)
						{
							GradingFeatureLinesLogger.Debug(debugMessage.ToString());
							debugMessage.Clear();
						}

						// Mark the edge with error
						if (lastEdgeWrapper != null && lastEdgeWrapper.Attributes != null)
						{
							lastEdgeWrapper.Attributes.SplitResult.Value = "Failed to collect split information";
							lastEdgeWrapper.Attributes.SplitResult.Error = e.Message;
							lastEdgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
						}
					}
				}

				// Commit the transaction using context
				context.Complete();
			}

			// Log any remaining messages
			if (debugMessage.Length > 0)
			{
				// Writes any debug text left over when the final index was skipped and so never
				// reached a flush check.
				GradingFeatureLinesLogger.Debug(debugMessage.ToString());
			}

			// Final summary
			GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {errorCount} errors\n");
		}
		catch (System.Exception ex)
		{
			// Handles failures outside the per-edge handler, such as starting the transaction or
			// building the index. It does not rethrow, so the partial list is still assigned to
			// SplitInfos afterwards.
			var errorMsg = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {lastEdgeWrapper?.HandleId}";
			_logger.LogError("SplitError_", errorMsg, ex);
			GradingFeatureLinesLogger.Debug("Failed to collect splitting information at crossing objects: " + lastEdgeWrapper?.HandleId + " " + ex.Message);
			OnProcessingEnded();
		}
		finally
		{
			// Runs on every exit from the try, including the early return on cancellation.
			OnProcessingEnded();
		}

		// set the split infos
		_splitInfos = localSplitInfos;
	}
}
