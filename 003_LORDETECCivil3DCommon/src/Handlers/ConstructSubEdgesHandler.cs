/*
 * Turns the SplitInfos from the collection step into sub-edge wrappers, making one
 * Splitter.ProcessSplitPoints call per entry inside a single transaction. SplitInfos must be
 * assigned before Execute, because CanRun and the loop both read it and the constructor starts it
 * empty. An invalid entry passes its original edge through unchanged, and a successful call adds
 * the wrapper the Splitter returns. A failure marks the edge Invalid and the loop moves on.
 * SubEdges is replaced with the new list unless the run cancels or cannot start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

public class ConstructSubEdgesHandler : BaseSplitHandler, IConstructSubEdgesHandler
{
	#region Public Properties

	public override SplitProcessType SplitProcessType => SplitProcessType.ConstructSubEdges;
	private List<SplitInfo> _splitInfos;
	public List<SplitInfo> SplitInfos { get => _splitInfos; set => _splitInfos = value; }
	private List<GeometryWrapperBase> _subEdges = new List<GeometryWrapperBase>();
	public List<GeometryWrapperBase> SubEdges => _subEdges;

	#endregion

	#region Constructor

	public ConstructSubEdgesHandler(BlockLotElements blockLotElements, bool addToDb, bool includeRoadEdgeSplits = true, bool includeLotLinePropertyLineSplits = false)
		: base(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
	{
		// Starting with an empty list makes CanRun false until a caller sets SplitInfos.
		_splitInfos = new List<SplitInfo>();
	}

	#endregion

	#region ISplitHandler Implementation

	public override void Execute()
	{
		ConstructAndCollectSubEdgesAction();
	}

	public override bool CanRun()
	{
		// A null or empty list means there is nothing to build, since every sub-edge comes from an
		// entry in this list.
		return _splitInfos != null && _splitInfos.Any();
	}

	#endregion

	#region Private Methods

	private void ConstructAndCollectSubEdgesAction()
	{
		if (!_canRun || ShouldCancel)
		{
			OnProcessingEnded();
			return;
		}

		var progressMsg = "Constructing points at crossing objects";
		var count = _splitInfos.Count;
		OnProcessingStarted(progressMsg, count, indeterminate: true);

		_logger.LogOperation("ConstructSubEdges", "Starting sub-edge construction", new Dictionary<string, object>
		{
			["SplitInfoCount"] = _splitInfos.Count
		});

		var subEdges = new List<GeometryWrapperBase>();
		EdgeWrapperBase? currentEdge = null;
		var dbg = new StringBuilder(); // Debug output consolidation
		int processedCount = 0;
		int skippedCount = 0;
		int errorCount = 0;

		try
		{
			using var txK = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(ConstructAndCollectSubEdgesAction));

			for (int i = 0; i < count; i++)
			{
				try
				{
					// Cancellation is checked before each entry; the return completes the
					// transaction but skips the final assignment, so SubEdges keeps its previous
					// contents.
					if (ShouldCancel)
					{
						OnProcessingEnded();
						txK.Complete();
						return;
					}

					var splitInfo = _splitInfos[i];
					var edge = splitInfo.EdgeWrapperBase;
					currentEdge = edge;
					processedCount++;

					bool isLastEdge = false;

					// An entry whose split info or edge id is invalid is not split. Its result
					// type is reset to None on both the SplitInfo and the edge, and the unsplit
					// edge is still added to the output.
					if (!splitInfo.IsValid || !edge.ObjectId.IsValid)
					{
						skippedCount++;
						_logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.Invalid", "Invalid split info during preparation check", new Dictionary<string, object>
						{
							["ProcessContext"] = "PreparationCheck",
							["EdgeId"] = edge.ObjectId.Handle.Value,
							["EdgeType"] = edge.GetType().Name,
							["Reason"] = "Split info not valid"
						});
						splitInfo.SplitResultType = ActionResultType.None;
						edge.Attributes.SplitResult.ActionResultType = ActionResultType.None;
						dbg.AppendLine($"Skipping invalid split info for {edge.GetType().Name} on layer {edge.LayerName}");
						isLastEdge = i == count - 1;
						// Skipped entries flush the debug buffer on the same rule as errors: every
						// fiftieth index or the last one.
						if (i % 50 == 0 || isLastEdge)
						{
							GradingFeatureLinesLogger.Debug(dbg.ToString());
							dbg.Clear();
						}

						subEdges.Add(edge);
						continue;
					}

					var st = edge?.GetType().Name ?? "Unknown";
					var hid = edge?.ObjectId.Handle.ToString() ?? "Unknown";
					isLastEdge = i == count - 1;

					if (i % 10 == 0 || isLastEdge)
					{
						var msg = $"{i} out of {_splitInfos.Count}. {_splitInfos.Count - i} remaining...\nConstructing Edge splits for: {st} - {hid}";
						OnProcessingProgressed(msg);
					}

					// Process split points creation
					Splitter.ProcessSplitPoints(out var resultWrapper, splitInfo.EdgeWrapperBase, _addToDb);

					// When the out wrapper is null, the entry contributes nothing to SubEdges.
					if (resultWrapper != null)
						subEdges.Add(resultWrapper);
				}
				catch (Exception ex)
				{
					// A per-entry failure is counted and written onto the edge's SplitResult as
					// Invalid with the exception message, and the loop continues with the next
					// entry.
					errorCount++;

					var errorContext = $"Failed to construct and collect sub-edges for boundary line. FailedEdgeId: {currentEdge?.HandleId}";
					_logger.LogError($"ConstructSubEdgesError_{i}", errorContext, ex);

					// Consolidate debug output
					dbg.AppendLine($"Error splitting boundary line: {currentEdge?.HandleId} {ex.Message}");
					var isLastEdge = i == count - 1;
					if (i % 50 == 0 || isLastEdge)
					{
						GradingFeatureLinesLogger.Debug(dbg.ToString());
						dbg.Clear();
					}

					// Mark the edge as failed with detailed information
					if (currentEdge != null && currentEdge.Attributes != null)
					{
						currentEdge.Attributes.SplitResult.Value = "Failed to construct sub-edges";
						currentEdge.Attributes.SplitResult.Error = ex.Message;
						currentEdge.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
					}
				}
			}

			// The leftover debug text and the summary are written only on this normal path, not
			// after cancellation or an outer failure.
			txK.Complete();

			// Write any remaining debug output
			if (dbg.Length > 0)
			{
				GradingFeatureLinesLogger.Debug(dbg.ToString());
			}

			// Log final summary
			GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {skippedCount} skipped, {errorCount} errors\n");
		}
		catch (Exception ex)
		{
			// An exception outside the per-entry handler skips Complete but still falls through to
			// assign whatever sub-edges were built before it.
			var errorContext = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {currentEdge?.HandleId}";
			_logger.LogError("ConstructSubEdgesError_", errorContext, ex);
			GradingFeatureLinesLogger.Debug("Failed to collect splitting information at crossing objects: " + currentEdge?.HandleId + " " + ex.Message);
			OnProcessingEnded();
		}
		finally
		{
			OnProcessingEnded();
		}

		// Update the class property
		_subEdges = subEdges;
	}

	#endregion
}
