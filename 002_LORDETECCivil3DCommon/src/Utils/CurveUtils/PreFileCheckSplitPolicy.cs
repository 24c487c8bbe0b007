using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Managers;

namespace Utils.CurveUtils
{
	/// <summary>
	/// PreFileCheck 段のポリシー実装。
	/// 交差判定はすべて XY 平面上で行う。
	///
	/// PreFileCheck 専用の既定動作:
	///   - ShouldSkipBoundary        : エッジが境界と重複している場合のみスキップ
	///   - ShouldSuppressSplitAtEndpoint : 抑止なし（すべて標準分割）
	///   - PointOnCurveTolerance     : DocumentManager.CurveProjectionEqualPointTolerance を使用
	///   - IntersectInPlan           : true（XYZ タイプも XY のみで判定）
	/// </summary>
	public sealed class PreFileCheckSplitPolicy : ISplitPolicy
	{
		public static readonly PreFileCheckSplitPolicy Instance = new PreFileCheckSplitPolicy();

		private PreFileCheckSplitPolicy() { }

		/// <summary>
		/// エッジが境界と重複している場合のみスキップする。
		/// </summary>
		public bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary)
		{
			// Same overlap rule as the grading policy; only the tolerance, plan projection and
			// endpoint rules differ between the two.
			return edge.HasOverlapWith(boundary);
		}

		/// <summary>
		/// PreFileCheck では抑止しない（端点近傍の曲線面交差でも標準分割）。
		/// </summary>
		public bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd)
		{
			return false;
		}

		/// <summary>
		/// 正準公差: DocumentManager.CurveProjectionEqualPointTolerance
		/// </summary>
		public double PointOnCurveTolerance
		{
			// Uses the projection tolerance rather than the global point tolerance, matching the
			// plan-view intersection below.
			get { return DocumentManager.CurveProjectionEqualPointTolerance; }
		}

		/// <summary>XY-only Intersect を使用する。</summary>
		public bool IntersectInPlan
		{
			get { return true; }
		}

		/// <summary>
		/// PreFileCheck では常に接点交点でも分割する。
		/// </summary>
		public bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary)
		{
			// Ignores both edges, so every touching endpoint splits regardless of edge type.
			return true;
		}

		public bool UseSharedIntersectionPointForNodes
		{
			get { return true; }
		}
	}
}
