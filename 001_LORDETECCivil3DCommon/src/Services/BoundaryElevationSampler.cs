/*
 * Forwards every XY-to-Z sampling call unchanged to PropertyLineElevationSampler, so boundary code
 * and property-line code share one implementation and cannot drift apart in results.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Shared XY -> Z sampling for property / boundary edges (lines / arcs / 3D polylines).
    /// </summary>
    public static class BoundaryElevationSampler
    {
        /// <summary>
        /// Plan-distance tolerance, in drawing units, that BoundaryElevationIndex passes to
        /// IsPointOnEdgeInPlan before it interpolates along a boundary edge.
        /// </summary>
        public const double OnEdgePlanTolerance = 0.001;

        /// <inheritdoc cref="PropertyLineElevationSampler.TrySampleElevationAtXY"/>
        public static bool TrySampleElevationAtXY(
            EdgeWrapperBase boundaryEdge,
            Point2dWrapper xy,
            Transaction tr,
            out double elevation)
            => PropertyLineElevationSampler.TrySampleElevationAtXY(boundaryEdge, xy, tr, out elevation);

        public static bool TrySampleFromCivilFeatureLine(
            FeatureLine featureLine,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
            => PropertyLineElevationSampler.TrySampleFromCivilFeatureLine(
                featureLine, x, y, includeClosingSegment, out elevation);

        /// <summary>
        /// This overload omits the closing-segment flag, so the behaviour for that segment is
        /// whatever the target overload chooses.
        /// </summary>
        public static bool TryInterpolateZFromNodes(
            List<NodeWrapper> nodes,
            double x,
            double y,
            out double elevation)
            => PropertyLineElevationSampler.TryInterpolateZFromNodes(nodes, x, y, out elevation);

        /// <summary>
        /// BoundaryElevationIndex passes true here only when the edge is a PolyEdgeWrapperClosed.
        /// </summary>
        public static bool TryInterpolateZFromNodes(
            List<NodeWrapper> nodes,
            double x,
            double y,
            bool includeClosingSegment,
            out double elevation)
            => PropertyLineElevationSampler.TryInterpolateZFromNodes(nodes, x, y, includeClosingSegment, out elevation);

        /// <summary>
        /// BoundaryElevationIndex uses this as a gate: an edge that fails this check is skipped and
        /// never interpolated.
        /// </summary>
        public static bool IsPointOnEdgeInPlan(
            EdgeWrapperBase boundaryEdge,
            Point2dWrapper xy,
            double tolerance)
            => PropertyLineElevationSampler.IsPointOnEdgeInPlan(boundaryEdge, xy, tolerance);
    }
}
