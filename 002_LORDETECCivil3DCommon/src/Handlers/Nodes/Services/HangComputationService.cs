using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Strategies;
using Dtos;
using CurveUtils = Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for computing hang detection results.
    /// Stateless service that delegates to strategy classes.
    /// </summary>
    public class HangComputationService
    {
        private readonly RightOfWayHangCheckerStrategy _rightOfWayStrategy;
        private readonly IHangCheckerStrategy _lotLineStrategy;

        /// <summary>
        /// Initializes a new instance of the HangComputationService class.
        /// </summary>
        public HangComputationService()
        {
            // Both strategies are created once per service and reused by every call.
            _rightOfWayStrategy = new RightOfWayHangCheckerStrategy();
            _lotLineStrategy = new LotLineHangCheckerStrategy();
        }

        /// <summary>
        /// Checks for Right of Way hangs.
        /// </summary>
        public PointDistanceError? CheckRightOfWayHangs(
            EdgeWrapperBase currentEdge,
            double minExtension,
            double maxExtension,
            CurveUtils.HangingDetectorProjectionCache? projectionCache = null)
        {
            // The right-of-way check takes no other edge; it passes null for that argument.
            return _rightOfWayStrategy.CheckHangs(
                currentEdge,
                null,
                minExtension,
                maxExtension,
                projectionCache);
        }

        /// <summary>
        /// Collects all Right of Way hangs (both overhangs and underhangs).
        /// </summary>
        public List<PointDistanceError> CollectRightOfWayHangs(
            EdgeWrapperBase currentEdge,
            double minExtension,
            double maxExtension,
            CurveUtils.HangingDetectorProjectionCache? projectionCache = null)
        {
            // Unlike CheckRightOfWayHangs, this returns every boundary hang found instead of a
            // single result.
            return _rightOfWayStrategy.CollectAllBoundaryHangs(
                currentEdge,
                minExtension,
                maxExtension,
                projectionCache);
        }

        /// <summary>
        /// Checks for Lot Line hangs.
        /// </summary>
        public PointDistanceError? CheckLotLineHangs(
            EdgeWrapperBase currentEdge,
            EdgeWrapperBase otherEdge,
            double minExtension,
            double maxExtension,
            CurveUtils.HangingDetectorProjectionCache? projectionCache = null)
        {
            // The lot-line check compares the current edge against one specific other edge.
            return _lotLineStrategy.CheckHangs(
                currentEdge,
                otherEdge,
                minExtension,
                maxExtension,
                projectionCache);
        }
    }
}
