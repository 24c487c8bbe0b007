using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Specialized CollectSplitDataHandler for pre-file check scenarios.
/// Pre-file check requires comprehensive edge detection to identify ALL potential
/// boundary violations, unlike normal processing which filters edges.
/// Supports cancellation for responsive UI.
/// </summary>
public sealed class PreFileCheckCollectSplitDataHandler : CollectSplitDataHandler
{
	/// <summary>
	/// Runs with no database writes, road-edge splits on and lot-line/property-line splits off,
	/// whatever the caller would choose.
	/// </summary>
	public PreFileCheckCollectSplitDataHandler(BlockLotElements blockLotElements)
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

	/// <summary>
	/// The same collection serves as both the edges to split and the edges to split with, so each
	/// edge is tested against the whole set.
	/// </summary>
	protected override List<GeometryWrapperBase> GetEdgesToSplit()
	{
		// Pre-file check: Use ALL collected boundary features as source
		// Key difference: No filtering is applied here, unlike normal processing
		// This ensures we detect violations from every possible geometry component
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}

	protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
	{
		// Pre-file check: Same edges as source - we want to detect all violations
		// regardless of which specific boundary type is involved
		return PreFileCheckCollectedEdges.All(_blockLotElements);
	}

	/// <summary>
	/// Override split policy for pre-file check to disable LotLine prioritization
	/// In pre-file check, no splitting occurs, so policy differences don't matter
	/// </summary>
	protected override ISplitPolicy GetSplitPolicy()
	{
		// Always return PreFileCheckSplitPolicy for pre-file check scenarios
		// Although no splitting occurs, use the pre-file check specific policy for clarity
		return PreFileCheckSplitPolicy.Instance;
	}
}
