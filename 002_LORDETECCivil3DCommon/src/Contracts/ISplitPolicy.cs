/*
 * Rules a split pass consults per edge: skip and suppress decisions, touching-endpoint splits, a
 * point-on-curve tolerance and two mode flags.
 */
namespace LORDETEC.Civil3D.Common.Contracts
{
    public interface ISplitPolicy
    {
        bool ShouldSkipBoundary(EdgeWrapperBase edge, EdgeWrapperBase boundary);
        bool ShouldSuppressSplitAtEndpoint(EdgeWrapperBase edge, bool nearStart, bool nearEnd);
        double PointOnCurveTolerance { get; }
        bool IntersectInPlan { get; }
        bool ShouldSplitAtTouchingEndpoint(EdgeWrapperBase edge, EdgeWrapperBase boundary);
        bool UseSharedIntersectionPointForNodes { get; }
    }
}
