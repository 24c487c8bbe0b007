/*
 * Takes the SplitInfos assigned by the caller and, for each valid entry, calls
 * Splitter.ProcessSplitPoints to build the resulting edge, collecting the outputs in SubEdges.
 * Entries with invalid split info or an invalid edge id pass their original edge through and are
 * marked None. All entries share one document transaction, committed on completion or
 * cancellation. A failure on one entry is logged and stamped Invalid without stopping the loop.
 * SubEdges is replaced only when the loop ends or the outer catch runs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Text;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

public class ConstructSubEdgesHandler : BaseSplitHandler, IConstructSubEdgesHandler
{
	public override SplitProcessType SplitProcessType => SplitProcessType.ConstructSubEdges;

	private List<SplitInfo> _splitInfos;
	/// <summary>
	/// Must be assigned before Execute; the empty list from the constructor makes CanRun return
	/// false.
	/// </summary>
	public List<SplitInfo> SplitInfos
	{
		get => _splitInfos;
		set => _splitInfos = value;
	}

	private List<GeometryWrapperBase> _subEdges = new List<GeometryWrapperBase>();
	public List<GeometryWrapperBase> SubEdges => _subEdges;

	public ConstructSubEdgesHandler(
		BlockLotElements blockLotElements,
		bool addToDb,
		bool includeRoadEdgeSplits = true,
		bool includeLotLinePropertyLineSplits = false)
		: base(blockLotElements, addToDb, includeRoadEdgeSplits, includeLotLinePropertyLineSplits)
	{
		_splitInfos = new List<SplitInfo>();
	}

	public override void Execute()
	{
		ConstructAndCollectSubEdgesAction();
	}

	public override bool CanRun()
	{
		// False for a null or empty SplitInfos list.
		return _splitInfos != null && _splitInfos.Any();
	}

	private void ConstructAndCollectSubEdgesAction()
	{
		if (!_canRun || ShouldCancel)
		{
			OnProcessingEnded();
			return;
		}

		string progressMsg = "Constructing points at crossing objects";
		int splitInfoCount = _splitInfos.Count;
		OnProcessingStarted(progressMsg, splitInfoCount, true);

		_logger.LogOperation("ConstructSubEdges", "Starting sub-edge construction", new Dictionary<string, object> {
			["SplitInfoCount"] = _splitInfos.Count
		});

		List<GeometryWrapperBase> localSubEdges = new List<GeometryWrapperBase>();

		EdgeWrapperBase lastEdgeWrapper = null;

		StringBuilder debugBuilder = new StringBuilder();

		int processedCount = 0;
		int skippedCount = 0;
		int errorCount = 0;

		try
		{
			using (var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ConstructAndCollectSubEdgesAction"))
			{
				for (int i = 0; i < splitInfoCount; ++i)
				{
					try
					{
						// Cancelling commits what has been written so far and returns before
						// SubEdges is assigned, so this run's collected edges are dropped.
						if (ShouldCancel)
						{
							OnProcessingEnded();
							context.Complete();
							return;
						}

						var splitInfo = _splitInfos[i];
						var edgeWrapper = splitInfo.EdgeWrapperBase;
						lastEdgeWrapper = edgeWrapper;

						// Skipped entries are counted here too, so the summary's processed total
						// includes the skipped count.
						processedCount++;

						bool isLast = false;
						// Invalid entries keep their original edge in the output rather than
						// dropping it. For example, three entries with an invalid middle one yield
						// the first result, the untouched middle edge, then the third result.
						if (!splitInfo.IsValid || !edgeWrapper.ObjectId.IsValid)
						{
							skippedCount++;

							// LOGGER: Track edges being added to missing due to invalid split info
							_logger.LogOperation("EdgeWrapperBase.ProcessSplitPoints.Invalid", "Invalid split info during preparation check", new Dictionary<string, object> {
								["ProcessContext"] = "PreparationCheck",
								["EdgeId"] = edgeWrapper.ObjectId.Handle.Value,
								["EdgeType"] = edgeWrapper.GetType().Name,
								["Reason"] = "Split info not valid"
							});

							// Invalid split info - mark as None result and add original edge
							splitInfo.SplitResultType = ActionResultType.None;
							edgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.None;

							debugBuilder.AppendLine($"Skipping invalid split info for {edgeWrapper.GetType().Name} on layer {edgeWrapper.LayerName}");
							isLast = (i == splitInfoCount - 1);
							if ((i % 50 == 0) || isLast)
							{
								GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
								debugBuilder.Clear();
							}
							localSubEdges.Add(edgeWrapper);
							continue;
						}

						string currentType = edgeWrapper.GetType().Name; // Store the current object type
						string currentHandle = edgeWrapper.ObjectId.Handle.ToString();
						isLast = (i == splitInfoCount - 1);
						// Progress fires on every tenth index and on the last; for example, 25
						// entries report at i = 0, 10, 20 and 24.
						if (i % 10 == 0 || isLast)
						{
							string progressMessage = $"{i} out of {_splitInfos.Count}. {_splitInfos.Count - i} remaining...\n" +
								$"Constructing Edge splits for: {currentType} - {currentHandle}";
							OnProcessingProgressed(progressMessage);
						}

						EdgeWrapperBase newEdge = null;
						// _addToDb is forwarded to ProcessSplitPoints; when no edge comes back,
						// this entry adds nothing to SubEdges.
						Splitter.ProcessSplitPoints(out newEdge, edgeWrapper, _addToDb);
						if (newEdge != null)
							localSubEdges.Add(newEdge);
					}
					catch (System.Exception e)
					{
						// lastEdgeWrapper is taken from the current entry at the top of the
						// iteration, so the Invalid mark lands on that entry's edge unless reading
						// the entry itself threw.
						errorCount++;
						var errorMsg = $"Failed to construct and collect sub-edges for boundary line. FailedEdgeId: {lastEdgeWrapper?.HandleId}";
						_logger.LogError($"ConstructSubEdgesError_{i}", errorMsg, e);

						debugBuilder.AppendLine($"Error splitting boundary line: {lastEdgeWrapper?.HandleId} {e.Message}");
						bool errorIsLast = (i == splitInfoCount - 1);
						if ((i % 50 == 0) || errorIsLast)
						{
							GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
							debugBuilder.Clear();
						}

						// Mark the edge with error
						if (lastEdgeWrapper != null && lastEdgeWrapper.Attributes != null)
						{
							lastEdgeWrapper.Attributes.SplitResult.Value = "Failed to construct sub-edges";
							lastEdgeWrapper.Attributes.SplitResult.Error = e.Message;
							lastEdgeWrapper.Attributes.SplitResult.ActionResultType = ActionResultType.Invalid;
						}
					}
				}

				// Commit the transaction
				context.Complete();
			}

			// Log any remaining messages
			if (debugBuilder.Length > 0)
			{
				// Writes debug text left over when the final entry was valid, since valid entries
				// never reach a flush check.
				GradingFeatureLinesLogger.Debug(debugBuilder.ToString());
			}

			// Final summary
			GradingFeatureLinesLogger.Debug($"\nProcessing complete: {processedCount} objects processed, {skippedCount} skipped, {errorCount} errors\n");
		}
		catch (System.Exception ex)
		{
			// Handles failures outside the per-entry handler, such as starting the transaction. It
			// does not rethrow, so the partial list is still published to SubEdges.
			var errorMsg = $"Failed to collect splitting information at crossing objects. FailedEdgeId: {lastEdgeWrapper?.HandleId}";
			_logger.LogError("ConstructSubEdgesError_", errorMsg, ex);
			GradingFeatureLinesLogger.Debug("Failed to collect splitting information at crossing objects: " + lastEdgeWrapper?.HandleId + " " + ex.Message);
			OnProcessingEnded();
		}
		finally
		{
			// Runs on every exit from the try, including the early return on cancellation.
			OnProcessingEnded();
		}

		_subEdges = localSubEdges;
	}
}
