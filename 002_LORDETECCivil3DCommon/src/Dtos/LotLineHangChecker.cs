using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Linq;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Handlers.Nodes;
using Utils.NodeUtils;
using Dtos;

namespace Dtos
{
    /// <summary>
    /// Concrete implementation of HangChecker for AllLines layer elements.
    /// </summary>
    public class LotLineHangChecker : HangCheckerBase
    {
        /// <summary>
        /// Analyzes hang conditions between two curves on AllLines layer.
        /// </summary>
        /// <param name="curveA">The first curve being analyzed.</param>
        /// <param name="curveB">The second curve being analyzed.</param>
        /// <param name="minGap">The minimum allowable gap for hang detection.</param>
        /// <param name="maxGap">The maximum allowable gap for hang detection.</param>
        /// <param name="nodesA">Set of nodes for curveA.</param>
        /// <param name="nodesB">Set of nodes for curveB (optional).</param>
        /// <param name="intersectionEnds">Intersection mode to use for finding intersection point.</param>
        /// <param name="tolerance">Geometric tolerance for equal point comparison.</param>
        /// <returns>PointDistanceError indicating hang type or no error.</returns>
        public override PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds, double tolerance, EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB)
        {
            // Points are matched within the given tolerance rather than by exact coordinates, so
            // endpoints that differ only by drafting noise count as the same node.
            var comparor = new CustomPoint3dComparer(tolerance, ignoreZ: false);

            // Use stable LOT LINE boundary identifiers so adjacent ROW<->LOT issues survive
            // across both curve orders during the multi-pass hang sweep.
            var currentCurveHandleId = GetStableCurveHandleIdForDto(edgeWrapperA, curveA);
            var testingCurveHandleId = GetStableCurveHandleIdForDto(edgeWrapperB, curveB);

            // Element types (mapped from the JSON layer name)
            var currentElement = edgeWrapperA != null
                ? GetElementTypeFromJsonLayerName(edgeWrapperA.JsonLayerName)
                : ElementType.RightOfWay;
            // When an edge wrapper is missing, both the current and the testing element fall back
            // to Right_Of_Way in this checker.
            var testingElement = edgeWrapperB != null
                ? GetElementTypeFromJsonLayerName(edgeWrapperB.JsonLayerName)
                : ElementType.RightOfWay;

            // Initialize the default result object
            var noErrorResult = CreateNoErrorObject(
                currentCurveHandleId,
                testingCurveHandleId,
                currentElement,
                testingElement);

            // Find intersection and check for early return
            var intersectionResult = FindIntersectionPoint(curveA, curveB, intersectionEnds, tolerance, minGap);
            // Without an intersection or projection within reach there is nothing to measure, so
            // the pair is reported as having no error.
            if (!intersectionResult.HasValue)
                return noErrorResult;

            // pointOnCurveA carries an arc-length position from the start of curveA when one was
            // found; it is null otherwise, and HandleNodeNotFoundCase depends on that.
            var (ip, isOnCurveA, isOnCurveB, pointOnCurveB, wrapperA, pointOnCurveA) = intersectionResult.Value;

            // Check for collinear continuation (Property Line split vertices)
            if (LotLineHangChecker.AreCurvesColinearAtEndpoint(curveA, curveB, ip))
            {
                // A vertex where two collinear pieces meet is a split of one boundary line, not a
                // dangling end. The pair is marked so it is not flagged in a later pass.
                LotLineHangChecker.MarkCollinearContinuation(curveA, curveB, ip, edgeWrapperA, edgeWrapperB, 1d);
                return noErrorResult; // Skip - not a hang, just continuation
            }

            // Find the node for curveA
            var foundNodeA = nodesA.FirstOrDefault(n => comparor.Equals(wrapperA, n.OriginalPosition));
            // Each endpoint node is looked up in nodesA first and falls back to the edge wrapper's
            // own node, so both ends are resolved even when the set lacks them.
            var startNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.StartPoint, edgeWrapperA?.StartNode);
            var endNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.EndPoint, edgeWrapperA?.EndNode);

            // Handle case where node is NOT found for curveA
            if (foundNodeA == null && nodesB != null)
            {
                // Without a node at the matched point, the check falls back to testing whether the
                // point lies within the gap window of either end of curveA.
                var nodeNotFoundResult = HandleNodeNotFoundCase(
                    pointOnCurveA,
                    curveA,
                    ip,
                    minGap,
                    maxGap,
                    nodesB,
                    comparor,
                    wrapperA,
                    endNode,
                    startNode,
                    edgeWrapperA,
                    currentCurveHandleId,
                    testingCurveHandleId,
                    currentElement,
                    testingElement);

                if (nodeNotFoundResult.HasValue)
                    return nodeNotFoundResult.Value;
                // No end qualified, so nothing is reported for this pair.
                return noErrorResult;
            }

            // Check distances
            var distance = pointOnCurveB.DistanceTo(ip);

            // If nodesB is null and no node was found, the pair ends here with no error.
            if (foundNodeA == null)
                return noErrorResult;

            // The flags set below must land on the node instance held by the owning edge. A
            // different wrapper at the same spot would leave the owner's node unmarked.
            foundNodeA = ResolveOwnerEndpointNode(edgeWrapperA?.Parent ?? edgeWrapperA, foundNodeA);

            var isNaked = foundNodeA.IsNaked;
            // The window excludes minGap and includes maxGap. With minGap 0.01 and maxGap 0.5, a
            // gap of 0.01 is not a hang, while 0.5 is.
            var isWithinGap = distance > minGap && distance <= maxGap;

            // Handle case where intersection is on both curves
            if (isOnCurveA && isOnCurveB && distance <= minGap && !isNaked)
            {
                var overhangResult = HandleOverhangWhenOnBothCurves(
                    curveA,
                    foundNodeA,
                    ip,
                    maxGap,
                    endNode,
                    startNode,
                    edgeWrapperA,
                    currentCurveHandleId,
                    testingCurveHandleId,
                    currentElement,
                    testingElement);

                if (overhangResult.HasValue)
                    return overhangResult.Value;
            }

            // Handle case where node is naked and within gap but not on curveA
            if (isNaked && isWithinGap && !isOnCurveA && isOnCurveB)
            {
                if (foundNodeA.IsOverlapping)
                    return noErrorResult;

                // Setting IsMissed on the resolved owner node records that this end has been
                // flagged.
                foundNodeA.IsMissed = true;
                
                return new PointDistanceError
                {
                    Point = foundNodeA.OriginalPosition,
                    Distance = distance,
                    ErrorType = NodeErrorType.Underhang,
                    CurrentCurveHandleId = currentCurveHandleId,
                    TestingCurveHandleId = testingCurveHandleId,
                    CurrentElement = currentElement,
                    TestingElement = testingElement,
                    NakedNode = foundNodeA
                };
            }

            return noErrorResult;
        }

        /// <summary>
        /// Handles the case where a node is not found for curveA.
        /// </summary>
        protected override PointDistanceError? HandleNodeNotFoundCase(
            (Point3d pointOnCurve, double distanceFromStart)? pointOnCurveA,
            Curve curveA,
            Point3d ip,
            double minGap,
            double maxGap,
            ISet<NodeWrapper> nodesB,
            CustomPoint3dComparer comparor,
            Point3dWrapper wrapperA,
            NodeWrapper endNode,
            NodeWrapper startNode,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId,
            string testingCurveHandleId,
            ElementType currentElement,
            ElementType testingElement)
        {
            // The arc length from the start is preferred. Without it, the straight distance from
            // the start point to ip is used instead.
            var distanceFromStart = pointOnCurveA?.distanceFromStart ?? curveA.StartPoint.DistanceTo(ip);
            var hasDistanceCalculation = pointOnCurveA is not null;

            // With an arc length, the distance to the end is the remaining length along the curve.
            // For a curve of length 100 with ip at 99.7, this gives 0.3.
            var distanceFromEnd = hasDistanceCalculation
                ? Math.Abs(distanceFromStart - curveA.GetDistanceAtParameter(curveA.EndParam))
                : curveA.EndPoint.DistanceTo(ip);

            // This is the same half-open window as in AnalyzeHang: above minGap and no more than
            // maxGap.
            var isCloseToStart = distanceFromStart <= maxGap && distanceFromStart > minGap;
            var isCloseToEnd = distanceFromEnd <= maxGap && distanceFromEnd > minGap;

            // Resolve owner edge endpoint nodes to ensure wrapper pointer consistency
            var ownerEdge = edgeWrapperA?.Parent ?? edgeWrapperA;
            // Both end nodes are resolved to the owning edge's instances, so the naked and
            // overlapping checks and IsMissed all act on the shared nodes.
            startNode = ResolveOwnerEndpointNode(ownerEdge, startNode);
            endNode = ResolveOwnerEndpointNode(ownerEdge, endNode);

            var endIsValid = isCloseToEnd && endNode != null && endNode.IsNaked && !endNode.IsOverlapping;
            var startIsValid = isCloseToStart && startNode != null && startNode.IsNaked && !startNode.IsOverlapping;

            if (endIsValid || startIsValid)
            {
                // A true result selects the end node and a false result selects the start node;
                // the reported distance follows that choice.
                var closeToEnd = HangEndpointSelection.SelectEnd(
                    endIsValid: endIsValid,
                    startIsValid: startIsValid,
                    endDistance: distanceFromEnd,
                    startDistance: distanceFromStart
                );

                var selectedNode = closeToEnd ? endNode : startNode;
                if (selectedNode.IsOverlapping)
                    return null;
                // An end that meets other elements of the owning edge is a real connection, so it
                // is not flagged.
                if (ownerEdge != null && CheckElementsIntersections(selectedNode, ownerEdge))
                    return null;

                selectedNode.IsMissed = true;

                return new PointDistanceError
                {
                    Point = Point3dWrapper.ToPoint3dWrapper(ip),
                    Distance = closeToEnd ? distanceFromEnd : distanceFromStart,
                    // The meeting point lies on curveA when its arc length is known: the end runs past
                    // the other curve (an overhang, as the right-of-way checker and the on-both-curves
                    // case say); otherwise the end stops short of it.
                    ErrorType = hasDistanceCalculation ? NodeErrorType.Overhang : NodeErrorType.Underhang,
                    CurrentCurveHandleId = currentCurveHandleId,
                    TestingCurveHandleId = testingCurveHandleId,
                    CurrentElement = currentElement,
                    TestingElement = testingElement,
                    NakedNode = selectedNode
                };
            }

            return null;
        }

        /// <summary>
        /// Resolves the owner edge endpoint node by comparing plan positions by value,
        /// not Point3dWrapper identity. Each owner LOT LINE edge wrapper owns its own
        /// StartNode/EndNode wrapper instances, so reference equality is too strict.
        /// </summary>
        private static NodeWrapper? ResolveOwnerEndpointNode(EdgeWrapperBase? ownerEdge, NodeWrapper? candidate)
        {
            // Without an owner or a position there is nothing to compare, so the candidate is
            // returned unchanged.
            if (ownerEdge == null || candidate?.OriginalPosition == null)
                return candidate;

            var tolerance = DocumentManager.GlobalEqualPointTolerance;
            // The start node is checked first, so on an edge whose two ends lie within tolerance
            // of each other, the start node wins.
            if (IsSamePlanPosition(ownerEdge.StartNode, candidate, tolerance))
                return ownerEdge.StartNode;
            if (IsSamePlanPosition(ownerEdge.EndNode, candidate, tolerance))
                return ownerEdge.EndNode;

            return candidate;
        }

        private static bool IsSamePlanPosition(NodeWrapper? node, NodeWrapper? other, double tolerance)
        {
            var pos = node?.OriginalPosition;
            var otherPos = other?.OriginalPosition;
            if (pos == null || otherPos == null)
                return false;

            // Only X and Y are compared, so elevation differences are ignored. Each axis is tested
            // on its own: with a tolerance of 0.001, offsets of dx 0.0008 and dy 0.0009 match even
            // though the plan distance is about 0.0012.
            return Math.Abs(pos.X - otherPos.X) <= tolerance
                && Math.Abs(pos.Y - otherPos.Y) <= tolerance;
        }

        /// <summary>
        /// Handles the case where intersection is found on both curves.
        /// </summary>
        protected override PointDistanceError? HandleOverhangWhenOnBothCurves(
            Curve curveA,
            NodeWrapper foundNodeA,
            Point3d ip,
            double maxGap,
            NodeWrapper endNode,
            NodeWrapper startNode,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId,
            string testingCurveHandleId,
            ElementType currentElement,
            ElementType testingElement)
        {
            // This searches for a naked node next to foundNodeA within maxGap, along with the edge
            // that owns it.
            var (nakedNode, nakedEdge) = Naked.FindNakedAdjacentNodesWithEdge(curveA.Handle.ToString(), foundNodeA, maxGap);

            var distanceFromStart = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.StartPoint);
            // This window uses the document tolerance and MaxIssueLengthToFlag rather than minGap,
            // and HandleOverhangWithEndNodes additionally rejects distances above maxGap.
            var closeToStart = distanceFromStart > DocumentManager.GlobalEqualPointTolerance && distanceFromStart <= DocumentManager.MaxIssueLengthToFlag;

            var distanceFromEnd = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.EndPoint);
            var closeToEnd = distanceFromEnd > DocumentManager.GlobalEqualPointTolerance && distanceFromEnd <= DocumentManager.MaxIssueLengthToFlag;

            // PRIORITY 1: If we have found a naked node nearby, return it
            if (nakedNode != null && nakedNode.OriginalPosition != null && !nakedNode.IsOverlapping)
            {
                // An adjacent naked node that does not overlap takes precedence over curveA's own
                // ends.
                return HandleOverhangWithNakedNode(nakedNode, nakedEdge, ip, maxGap, edgeWrapperA, 
                    currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            // PRIORITY 2: Check if either end or start is a naked node
            var endNodeIsValid = closeToEnd && endNode != null && endNode.IsNaked && !endNode.IsOverlapping;
            var startNodeIsValid = closeToStart && startNode != null && startNode.IsNaked && !startNode.IsOverlapping;

            if (endNodeIsValid || startNodeIsValid)
            {
                var closeToEndBool = HangEndpointSelection.SelectEnd(
                    endIsValid: endNodeIsValid,
                    startIsValid: startNodeIsValid,
                    endDistance: distanceFromEnd,
                    startDistance: distanceFromStart
                );

                return HandleOverhangWithEndNodes(closeToEndBool, endNode, startNode, 
                    distanceFromEnd, distanceFromStart, ip, maxGap, edgeWrapperA,
                    currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            return null;
        }

        /// <summary>
        /// Handles overhang when adjacent naked node is found.
        /// </summary>
        private PointDistanceError? HandleOverhangWithNakedNode(
            NodeWrapper nakedNode,
            EdgeWrapperBase nakedEdge,
            Point3d ip,
            double maxGap,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId,
            string testingCurveHandleId,
            ElementType currentElement,
            ElementType testingElement)
        {
            var distance = nakedNode.OriginalPosition.GetAutocadPoint3d().DistanceTo(ip);
            
            if (distance > maxGap)
                return null;

            // Use the correct edge that owns the naked node
            var ownerEdge = (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId) 
                ? nakedEdge 
                : edgeWrapperA;

            if (nakedNode.IsOverlapping)
                return null;

            // A node that meets elements of its owning edge is connected, so it is not reported.
            if (ownerEdge != null && CheckElementsIntersections(nakedNode, ownerEdge.Parent ?? ownerEdge))
                return null;

            nakedNode.IsMissed = true;

            return new PointDistanceError
            {
                Point = Point3dWrapper.ToPoint3dWrapper(ip),
                Distance = distance,
                ErrorType = NodeErrorType.Overhang,
                CurrentCurveHandleId = (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId) 
                    ? nakedEdge.HandleId 
                    : currentCurveHandleId,
                TestingCurveHandleId = (nakedEdge?.HandleId != null && nakedEdge.HandleId != currentCurveHandleId) 
                    ? currentCurveHandleId 
                    : testingCurveHandleId,
                CurrentElement = currentElement,
                TestingElement = testingElement,
                NakedNode = nakedNode
            };
        }

        /// <summary>
        /// Handles overhang when start or end node is naked.
        /// </summary>
        private PointDistanceError? HandleOverhangWithEndNodes(
            bool closeToEnd,
            NodeWrapper endNode,
            NodeWrapper startNode,
            double endDistance,
            double startDistance,
            Point3d ip,
            double maxGap,
            EdgeWrapperBase edgeWrapperA,
            string currentCurveHandleId,
            string testingCurveHandleId,
            ElementType currentElement,
            ElementType testingElement)
        {
            var selectedNode = closeToEnd ? endNode : startNode;
            var distance = closeToEnd ? endDistance : startDistance;

            // maxGap is applied here because the caller's window only bounded the distance by
            // MaxIssueLengthToFlag.
            if (selectedNode == null || distance > maxGap)
                return null;

            if (selectedNode.IsOverlapping)
                return null;

            if (edgeWrapperA != null && CheckElementsIntersections(selectedNode, edgeWrapperA.Parent ?? edgeWrapperA))
                return null;

            selectedNode.IsMissed = true;

            return new PointDistanceError
            {
                Point = Point3dWrapper.ToPoint3dWrapper(ip),
                Distance = distance,
                ErrorType = NodeErrorType.Overhang,
                CurrentCurveHandleId = currentCurveHandleId,
                TestingCurveHandleId = testingCurveHandleId,
                CurrentElement = currentElement,
                TestingElement = testingElement,
                NakedNode = selectedNode
            };
        }

        /// <summary>
        /// Public wrapper API: checks whether the naked node intersects the elements of the edge's owner.
        /// </summary>
        public static bool CheckElementsIntersectionsAtNode(NodeWrapper nakedNode, EdgeWrapperBase edgeWrapper)
        {
            // A child edge defers to its parent, so the intersection test always runs against the
            // owning edge.
            var owner = edgeWrapper?.Parent ?? edgeWrapper;
            if (owner == null || nakedNode == null) return false;
            // A throwaway instance is created only to reach the instance method
            // CheckElementsIntersections.
            var comparer = new LotLineHangChecker();
            return comparer.CheckElementsIntersections(nakedNode, owner);
        }
    }
}
