/*
 * Decides whether two right-of-way curves meet with an overhang or underhang and returns a
 * PointDistanceError for it, or a no-error object built from the same handle IDs and element
 * types. AnalyzeHang gets the meeting point from the base class, skips collinear continuations,
 * then looks for curveA's node at that point and branches. With no node and a non-null nodesB it
 * uses HandleNodeNotFoundCase; with a non-naked node touching both curves it uses
 * HandleOverhangWhenOnBothCurves, which tries an adjacent naked node before curveA's naked
 * endpoints. Each reported error sets IsMissed on the chosen NodeWrapper, so node state carries
 * across calls, and an overlapping node is never reported.
 */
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

namespace Dtos
{
    /// <summary>
    /// Concrete implementation of HangChecker for ROW layer elements.
    /// </summary>
    public class RightOfWayHangChecker : HangCheckerBase
    {
        /// <summary>
        /// Analyzes hang conditions between two curves on ROW layer.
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
            // Point equality here uses the caller's tolerance and also compares Z.
            var comparor = new CustomPoint3dComparer(tolerance, ignoreZ: false);

            // Track strictly by curve Handle ID for unique multi-pass lifecycle
            var currentCurveHandleId = GetStableCurveHandleIdForDto(edgeWrapperA, curveA);
            // Both IDs also fill the no-error object, so every result, error or not, names the
            // same pair of curves.
            var testingCurveHandleId = GetStableCurveHandleIdForDto(edgeWrapperB, curveB);

            // Element types (mapped from the JSON layer name)
            var currentElement = edgeWrapperA != null 
                ? GetElementTypeFromJsonLayerName(edgeWrapperA.JsonLayerName) 
                : ElementType.RightOfWay;
            // A missing edgeWrapperB defaults the testing side to LotLine, while a missing
            // edgeWrapperA defaults the current side to RightOfWay.
            var testingElement = edgeWrapperB != null 
                ? GetElementTypeFromJsonLayerName(edgeWrapperB.JsonLayerName) 
                : ElementType.LotLine;

            // Initialize the default result object
            var noErrorResult = CreateNoErrorObject(
                currentCurveHandleId, 
                testingCurveHandleId, 
                currentElement, 
                testingElement);

            // Find intersection and check for early return
            var intersectionResult = FindIntersectionPoint(curveA, curveB, intersectionEnds, tolerance, minGap);
            // No meeting point under the given mode and minGap means there is nothing to measure.
            if (!intersectionResult.HasValue)
                return noErrorResult;

            // pointOnCurveA is nullable and, when present, carries the meeting point's arc
            // distance from curveA's start.
            var (ip, isOnCurveA, isOnCurveB, pointOnCurveB, wrapperA, pointOnCurveA) = intersectionResult.Value;

            // Check for collinear continuation (ROW boundary split vertices)
            if (RightOfWayHangChecker.AreCurvesColinearAtEndpoint(curveA, curveB, ip))
            {
                // Collinear curves meeting at an endpoint are one boundary split in two, so return
                // before any node is marked missed.
                RightOfWayHangChecker.MarkCollinearContinuation(curveA, curveB, ip, edgeWrapperA, edgeWrapperB, 1d);
                return noErrorResult; // Skip - not a hang, just continuation
            }

            // Find the node for curveA
            var foundNodeA = nodesA.FirstOrDefault(n => comparor.Equals(wrapperA, n.OriginalPosition));
            // The edge wrapper's own endpoint nodes go in as a second argument and are null when
            // edgeWrapperA is null.
            var startNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.StartPoint, edgeWrapperA?.StartNode);
            var endNode = ResolveNodeAtCurveEndpoint(nodesA, curveA.EndPoint, edgeWrapperA?.EndNode);

            // Handle case where node is NOT found for curveA
            if (foundNodeA == null && nodesB != null)
            {
                // Reached only when curveA has no node at the meeting point and nodesB was
                // supplied.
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

                // A null result becomes noErrorResult, so AnalyzeHang never returns null.
                if (nodeNotFoundResult.HasValue)
                    return nodeNotFoundResult.Value;
                // The handler found no valid naked endpoint, so no error is reported.
                return noErrorResult;
            }

            // Check distances
            var distance = pointOnCurveB.DistanceTo(ip);

            // No node and no nodesB leaves nothing to test.
            if (foundNodeA == null)
                return noErrorResult;

            // The found node is resolved against the owning edge (the parent edge when there is
            // one) before its flags are read and before IsMissed may be set.
            foundNodeA = ResolveOwnerEndpointNode(edgeWrapperA?.Parent ?? edgeWrapperA, foundNodeA);

            // Only a naked node can be reported as an underhang below.
            var isNaked = foundNodeA.IsNaked;
            // The band is open at minGap and closed at maxGap: with minGap 0.01 and maxGap 0.5, a
            // distance of 0.3 qualifies, 0.5 qualifies, and 0.005 counts as touching.
            var isWithinGap = distance > minGap && distance <= maxGap;

            // Handle case where intersection is on both curves
            if (isOnCurveA && isOnCurveB && distance <= minGap && !isNaked)
            {
                // The curves touch and this node is joined, so the search moves to a nearby naked
                // node or a naked endpoint of curveA.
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

                // On null, control falls through; the underhang test needs a naked node, so this
                // path ends in noErrorResult.
                if (overhangResult.HasValue)
                    return overhangResult.Value;
            }

            // Handle case where node is naked and within gap but not on curveA
            if (isNaked && isWithinGap && !isOnCurveA && isOnCurveB)
            {
                // An overlapping node is not reported as a hang.
                if (foundNodeA.IsOverlapping)
                    return noErrorResult;

                // Flagging the node records it as missed for later passes that read this shared
                // wrapper.
                foundNodeA.IsMissed = true;
                
                // An underhang is placed at the naked node itself, not at the meeting point.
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
            // Without an arc-length position on curveA the endpoint distances cannot be measured
            // along the curve, so nothing is reported.
            if (!pointOnCurveA.HasValue)
                return null;

            // The fallback is only a guard, because the check above already returned when no
            // position was supplied.
            var distanceFromStart = pointOnCurveA?.distanceFromStart ?? curveA.StartPoint.DistanceTo(ip);

            // Arc length to the end is total length minus distance from start: length 10 and 9.8
            // from start give 0.2 from the end.
            var distanceFromEnd = Math.Abs(distanceFromStart - curveA.GetDistanceAtParameter(curveA.EndParam));

            // Both tests use the same band as AnalyzeHang: above minGap and at most maxGap.
            var isCloseToStart = distanceFromStart <= maxGap && distanceFromStart > minGap;
            var isCloseToEnd = distanceFromEnd <= maxGap && distanceFromEnd > minGap;

            // An endpoint qualifies only when it is close, has a node, is naked and does not
            // overlap.
            var endIsValid = isCloseToEnd && endNode != null && endNode.IsNaked && !endNode.IsOverlapping;
            var startIsValid = isCloseToStart && startNode != null && startNode.IsNaked && !startNode.IsOverlapping;

            if (endIsValid || startIsValid)
            {
                // When both endpoints qualify, SelectEnd chooses one from their two distances;
                // otherwise it returns the valid side.
                var closeToEnd = HangEndpointSelection.SelectEnd(
                    endIsValid: endIsValid,
                    startIsValid: startIsValid,
                    endDistance: distanceFromEnd,
                    startDistance: distanceFromStart
                );

                // Repeats the overlap check from the validity tests just above.
                var selectedNode = closeToEnd ? endNode : startNode;
                if (selectedNode.IsOverlapping)
                    return null;

                // Setting IsMissed is the only change this method makes to the node.
                selectedNode.IsMissed = true;

                // The error sits at the meeting point, and its distance is the arc length from the
                // chosen endpoint.
                return new PointDistanceError
                {
                    Point = Point3dWrapper.ToPoint3dWrapper(ip),
                    Distance = closeToEnd ? distanceFromEnd : distanceFromStart,
                    ErrorType = NodeErrorType.Overhang,
                    CurrentCurveHandleId = currentCurveHandleId,
                    TestingCurveHandleId = testingCurveHandleId,
                    CurrentElement = currentElement,
                    TestingElement = testingElement,
                    NakedNode = selectedNode
                };
            }

            // Neither endpoint is a close, naked, non-overlapping node.
            return null;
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
            // Returns a naked node near foundNodeA, looked up by curveA's handle string and
            // maxGap, together with its edge; either may be null.
            var (nakedNode, nakedEdge) = Naked.FindNakedAdjacentNodesWithEdge(curveA.Handle.ToString(), foundNodeA, maxGap);

            // These are straight-line distances from the node to curveA's ends, not arc lengths.
            var distanceFromStart = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.StartPoint);
            // Closeness here uses the global point tolerance and MaxIssueLengthToFlag rather than
            // minGap and maxGap, so a node sitting on the start point is not close to it.
            var closeToStart = distanceFromStart > DocumentManager.GlobalEqualPointTolerance && distanceFromStart <= DocumentManager.MaxIssueLengthToFlag;

            var distanceFromEnd = foundNodeA.OriginalPosition.GetAutocadPoint3d().DistanceTo(curveA.EndPoint);
            // With tolerance 0.001 and a limit of 1.0, an end 0.4 away is close and one 0.0005
            // away is not.
            var closeToEnd = distanceFromEnd > DocumentManager.GlobalEqualPointTolerance && distanceFromEnd <= DocumentManager.MaxIssueLengthToFlag;

            // PRIORITY 1: If we have found a naked node nearby, return it
            if (nakedNode != null && nakedNode.OriginalPosition != null)
            {
                // Once an adjacent naked node exists its result is final, even null; the endpoints
                // are not tried as a fallback.
                return HandleOverhangWithNakedNode(nakedNode, nakedEdge, ip, maxGap, edgeWrapperA, 
                    currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            // PRIORITY 2: Check if either end or start is a naked node
            var endNodeIsValid = closeToEnd && endNode != null && endNode.IsNaked && !endNode.IsOverlapping;
            // Same shape as the node-not-found test, but built on the distance limits above.
            var startNodeIsValid = closeToStart && startNode != null && startNode.IsNaked && !startNode.IsOverlapping;

            // The endpoint path runs only when no usable adjacent naked node was returned.
            if (endNodeIsValid || startNodeIsValid)
            {
                // SelectEnd breaks a tie when both endpoints qualify.
                var closeToEndBool = HangEndpointSelection.SelectEnd(
                    endIsValid: endNodeIsValid,
                    startIsValid: startNodeIsValid,
                    endDistance: distanceFromEnd,
                    startDistance: distanceFromStart
                );

                // maxGap is checked again inside, so an endpoint within MaxIssueLengthToFlag but
                // beyond maxGap still yields null.
                return HandleOverhangWithEndNodes(closeToEndBool, endNode, startNode, 
                    distanceFromEnd, distanceFromStart, ip, maxGap, edgeWrapperA,
                    currentCurveHandleId, testingCurveHandleId, currentElement, testingElement);
            }

            // Touching curves with no naked neighbour or naked endpoint give no error.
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
            // Distance is measured from the naked node to the meeting point.
            var nakedNodePosition = nakedNode.OriginalPosition.GetAutocadPoint3d();
            var distance = nakedNodePosition.DistanceTo(ip);
            
            // A neighbour found within maxGap of foundNodeA can still lie farther than maxGap from
            // the meeting point.
            if (distance > maxGap)
                return null;

            // Overlap is checked only here on this path, because the caller does not filter it.
            if (nakedNode.IsOverlapping)
                return null;

            // The neighbour, not foundNodeA, is marked missed.
            nakedNode.IsMissed = true;

            // When the naked node belongs to a different edge, that edge becomes the current curve
            // and curveA becomes the testing curve, so the error names the edge that actually
            // dangles.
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
            // closeToEnd comes from SelectEnd, and the distance matches the chosen side.
            var selectedNode = closeToEnd ? endNode : startNode;
            var distance = closeToEnd ? endDistance : startDistance;

            // The node may be null, and a distance between MaxIssueLengthToFlag and maxGap is
            // rejected here.
            if (selectedNode == null || distance > maxGap)
                return null;

            // The caller already required a non-overlapping node; this holds if it is called
            // another way.
            if (selectedNode.IsOverlapping)
                return null;

            // Marked before the error is built, in the same way as the other reporting paths.
            selectedNode.IsMissed = true;

            // Endpoint overhangs keep the original curve order, unlike the naked-neighbour case.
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
    }
}
