using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using Dtos;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
        /// Handles categorization of hang operations into different types.
        /// Categories: Non-Boundary Overhangs, Non-Boundary Underhangs,
        /// Boundary Overhangs, Boundary Underhangs.
        /// </summary>
        public class HangCategorizationHandler
    {
        /// <summary>
        /// Categorizes hang operations into different categories based on type and boundary status.
        /// </summary>
        /// <param name="locationGroup">List of hang operations grouped by location</param>
        /// <param name="rwEdgeHandleIds">Set of RW edge handles for boundary checking</param>
        /// <returns>Tuple containing categorized hang lists</returns>
        public (
            List<(EdgeWrapperBase edge, OperationResult op)> nonBoundaryOverhangs,
            List<(EdgeWrapperBase edge, OperationResult op)> nonBoundaryUnderhangs,
            List<(EdgeWrapperBase edge, OperationResult op)> boundaryOverhangs,
            List<(EdgeWrapperBase edge, OperationResult op)> boundaryUnderhangs) CategorizeHangs(
            List<(EdgeWrapperBase edge, OperationResult op)> locationGroup,
            HashSet<string> rwEdgeHandleIds)
        {
            // Each PointDistanceError overhang or underhang lands in at most one list; other error
            // types are dropped.
            var boundaryUnderhangs = new List<(EdgeWrapperBase edge, OperationResult op)>();
            var nonBoundaryUnderhangs = new List<(EdgeWrapperBase edge, OperationResult op)>();
            var boundaryOverhangs = new List<(EdgeWrapperBase edge, OperationResult op)>();
            var nonBoundaryOverhangs = new List<(EdgeWrapperBase edge, OperationResult op)>();

            // Check if there are any RW-bound overhangs at this location
            var hasRwOverhangs = locationGroup.Any(item =>
            {
                // An exact type check is used, so subclasses of PointDistanceError are not counted
                // here or below.
                if (item.op.Value == null || item.op.Value.GetType() != typeof(PointDistanceError))
                    return false;

                var error = (PointDistanceError)item.op.Value;
                // Only overhangs decide whether the location is RW-bound; a boundary underhang
                // does not suppress non-boundary overhangs.
                if (error.ErrorType != NodeErrorType.Overhang)
                    return false;

                // Must be RW-bound: testing curve is a RW edge OR testing element is a boundary type.
                return rwEdgeHandleIds.Contains(error.TestingCurveHandleId)
                       || HangAnalysisHelper.IsBoundaryTestingElement(error.TestingElement);
            });

            // Filter and categorize hangs
            foreach (var (edge, operation) in locationGroup)
            {
                // Process all hangs that aren't already filtered out
                if (operation.Value != null && operation.Value.GetType() == typeof(PointDistanceError))
                {
                    var error = (PointDistanceError)operation.Value;
                    // The same boundary test as hasRwOverhangs is applied, so a boundary overhang
                    // found here always sets that flag.
                    bool isBoundary = rwEdgeHandleIds.Contains(error.TestingCurveHandleId) || HangAnalysisHelper.IsBoundaryTestingElement(error.TestingElement);
                    // Categorize by boundary status and type exactly once
                    if (error.ErrorType == NodeErrorType.Overhang)
                    {
                        if (isBoundary)
                        {
                            boundaryOverhangs.Add((edge, operation));
                        }
                        else
                        {
                            // When the group has any boundary overhang, non-boundary overhangs are
                            // dropped entirely rather than kept in a lower category.
                            if (!hasRwOverhangs)  // Don't count non-boundary overhangs if we have RW overhangs
                            {
                                nonBoundaryOverhangs.Add((edge, operation));
                            }
                        }
                    }
                    else if (error.ErrorType == NodeErrorType.Underhang)
                    {
                        if (isBoundary)
                        {
                            boundaryUnderhangs.Add((edge, operation));
                        }
                        else
                        {
                            // Non-boundary underhangs are kept even when boundary findings exist;
                            // only overhangs are suppressed.
                            nonBoundaryUnderhangs.Add((edge, operation));
                        }
                    }
                }
            }

            // Order is non-boundary overhangs, non-boundary underhangs, boundary overhangs,
            // boundary underhangs, matching the tuple the caller deconstructs.
            return (nonBoundaryOverhangs, nonBoundaryUnderhangs, boundaryOverhangs, boundaryUnderhangs);
        }
    }
}
