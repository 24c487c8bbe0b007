/*
 * Runs the sub-edge construction step for the pre-file check without adding results to the
 * database, and also stops when checks cancellation is requested. It can run whenever collected
 * edges exist, but the entries it builds still come from SplitInfos, which must be set first.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

public sealed class PreFileCheckConstructSubEdgesHandler : ConstructSubEdgesHandler
{
	public PreFileCheckConstructSubEdgesHandler(BlockLotElements blockLotElements)
		: base(blockLotElements, false, true, false)
	{
	}

	protected override bool ShouldCancel
		=> base.ShouldCancel || ChecksCancellation.IsCancellationRequested();

	public override bool CanRun()
	{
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
}
