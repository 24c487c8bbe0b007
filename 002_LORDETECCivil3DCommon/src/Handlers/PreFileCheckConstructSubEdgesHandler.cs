using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Specialized ConstructSubEdgesHandler for pre-file check scenarios.
/// Pre-file check does not write split geometry to the database - it analyzes
/// SplitInfo data to detect potential violations.
/// </summary>
public sealed class PreFileCheckConstructSubEdgesHandler : ConstructSubEdgesHandler
{
	/// <summary>
	/// Uses the same fixed flags as the collect handler, so no sub-edge geometry is added to the
	/// database.
	/// </summary>
	public PreFileCheckConstructSubEdgesHandler(BlockLotElements blockLotElements)
		: base(blockLotElements, false, true, false) // No DB writes, enable all edges, no LotLine splitting
	{
		// Constructor delegates to base with pre-file check specific parameters
	}

	/// <summary>
	/// Either the base cancel flag or the checks-wide cancellation request stops the loop.
	/// </summary>
	protected override bool ShouldCancel => base.ShouldCancel || ChecksCancellation.IsCancellationRequested();

	/// <summary>
	/// Pre-file check has different requirements than normal processing.
	/// Normal processing filters edges (e.g., road edges might be excluded)
	/// Pre-file check needs comprehensive detection of ALL potential boundary violations
	/// </summary>
	public override bool CanRun()
	{
		// For pre-file check, we need any valid block lot elements to proceed
		// No filtering - we want to detect violations everywhere
		return PreFileCheckCollectedEdges.All(_blockLotElements).Count > 0;
	}

	protected override List<GeometryWrapperBase> GetEdgesToSplit()
	{
		// Pre-file check: Use ALL collected boundary features as source
		// Key difference: No filtering is applied here, unlike normal processing
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}

	protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
	{
		// Pre-file check: Same edges as source - we want to detect all violations
		// regardless of which specific boundary type is involved
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}
}
