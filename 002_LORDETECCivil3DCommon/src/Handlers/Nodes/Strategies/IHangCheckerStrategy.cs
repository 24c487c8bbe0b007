/*
 * Compares two edges against a minimum and a maximum extension and returns a PointDistanceError or
 * null, optionally reusing a projection cache.
 */
using Dtos;
using CurveUtils = Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Strategies;

public interface IHangCheckerStrategy
{
    PointDistanceError? CheckHangs(
        EdgeWrapperBase currentEdge,
        EdgeWrapperBase otherEdge,
        double minExtension,
        double maxExtension,
        CurveUtils.HangingDetectorProjectionCache? projectionCache = null);
}
