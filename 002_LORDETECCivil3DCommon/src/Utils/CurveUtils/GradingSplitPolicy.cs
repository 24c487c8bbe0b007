using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;

using Utils.FeatureLine;

namespace Utils.CurveUtils
{
	/// <summary>
	/// 分割パイプライン: 造成/宅地ポストプロセス向け ISplitPolicy 実装。
	///
	/// ポイント公差は grading 用の <see cref="DocumentManager.GlobalEqualPointTolerance"/> を使う。
	/// 交差判定は XY 平面に限定しない。
	/// </summary>
	public sealed class GradingSplitPolicy : ISplitPolicy
	{
		/// <summary>スレッドセーフな singleton インスタンス</summary>
		public static readonly GradingSplitPolicy Instance = new GradingSplitPolicy();

		/// <summary>
		/// Private constructor so the shared Instance is the only object; the class holds no state,
		/// so one instance serves every caller.
		/// </summary>
		private GradingSplitPolicy()
		{
		}

		public bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary)
		{
			return edge.HasOverlapWith(boundary);
		}

		/// <summary>
		/// ポストプロセス段の挙動: 端点近傍で、かつその端点ノードが naked の場合のみ抑止する。
		/// それ以外の曲線面交差は通常カット。
		/// </summary>
		public bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd)
		{
			// Suppression needs both conditions on the same end: nearStart only counts with a
			// naked start node, and a null node never suppresses.
			return (nearStart && edge.StartNode != null && edge.StartNode.IsNaked)
				|| (nearEnd && edge.EndNode != null && edge.EndNode.IsNaked);
		}

		/// <summary>
		/// grading 用の点公差 (<see cref="DocumentManager.GlobalEqualPointTolerance"/>)。
		/// </summary>
		public double PointOnCurveTolerance
		{
			get { return DocumentManager.GlobalEqualPointTolerance; }
		}

		/// <summary>XY 平面に限定せず交差判定する。</summary>
		public bool IntersectInPlan
		{
			// False means intersections are tested in full 3D, so curves crossing in plan at
			// different elevations are not split.
			get { return false; }
		}

		/// <summary>
		/// 接点交点での分割は、edge と boundary がともに lot line の場合のみ行う。
		/// </summary>
		public bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary)
		{
			// Both sides must be lot-line edges; a lot line touching any other kind of edge is not
			// split at the touch point.
			return PiPointsPopulator.IsLotLineEdge(edge) && PiPointsPopulator.IsLotLineEdge(boundary);
		}

		public bool UseSharedIntersectionPointForNodes
		{
			get { return true; }
		}
	}
}
