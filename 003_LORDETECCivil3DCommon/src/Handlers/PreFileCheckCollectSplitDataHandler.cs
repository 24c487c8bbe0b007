/*
 * Runs the collect step for the pre-file check. Every edge gathered by PreFileCheckCollectedEdges
 * is split against that same full set under the pre-file-check policy, nothing is added to the
 * database, and the shared checks cancellation also stops the run.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

public sealed class PreFileCheckCollectSplitDataHandler : CollectSplitDataHandler
{
	public PreFileCheckCollectSplitDataHandler(BlockLotElements blockLotElements)
		: base(blockLotElements, false, true, false)
	{
	}

	protected override bool ShouldCancel
		=> base.ShouldCancel || ChecksCancellation.IsCancellationRequested();

	public override bool CanRun()
	{
		// Runs whenever any collected edge exists, not only when lot lines exist as in the base.
		var edges = PreFileCheckCollectedEdges.All(_blockLotElements);
		return edges.Count > 0;
	}

	protected override List<GeometryWrapperBase> GetEdgesToSplit()
	{
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}

	protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
	{
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}

	protected override ISplitPolicy GetSplitPolicy()
	{
		return PreFileCheckSplitPolicy.Instance;
	}
}
