/*
 * Supplies the shared steps for hang checks between two curves, leaving the per-pair analysis, the
 * node-not-found case and the overhang-on-both-curves case to subclasses. FindIntersectionPoint
 * intersects the curves in plan, keeps the hit nearest an end of curveA and reports whether that
 * hit lies on each curve within minGap. AreCurvesColinearAtEndpoint and MarkCollinearContinuation
 * test and tag endpoints where the two curves meet end to end. The Resolve helpers map a node onto
 * the owner edge's own start or end node by plan position. CheckElementsIntersections and
 * CheckElementsOverhangUnderhang look through an edge's extension infos, the latter calling
 * HangingDetector behind a per-thread guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Handlers.Nodes;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace Dtos
{
	public abstract class HangCheckerBase
	{
		/// <summary>
		/// Set only while CheckElementsOverhangUnderhang runs; a nested call on the same thread
		/// sees it and returns false at once instead of recursing. ThreadStatic gives each thread
		/// its own copy, so checks running on other threads are not blocked by it.
		/// </summary>
		[ThreadStatic]
		private static bool _isCheckingOverhangUnderhang;

		/// <summary>
		/// Subclasses compare the two curves, using the node sets and edge wrappers of each side,
		/// and return the resulting PointDistanceError; CreateNoErrorObject gives the result to use
		/// when nothing is wrong.
		/// </summary>
		public abstract PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds, double tolerance, EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB);

		protected abstract PointDistanceError? HandleNodeNotFoundCase((Point3d pointOnCurve, double distanceFromStart)? pointOnCurveA, Curve curveA, Point3d ip, double minGap, double maxGap, ISet<NodeWrapper> nodesB, CustomPoint3dComparer comparor, Point3dWrapper wrapperA, NodeWrapper endNode, NodeWrapper startNode, EdgeWrapperBase edgeWrapperA, string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement, ElementType testingElement);

		protected abstract PointDistanceError? HandleOverhangWhenOnBothCurves(Curve curveA, NodeWrapper foundNodeA, Point3d ip, double maxGap, NodeWrapper endNode, NodeWrapper startNode, EdgeWrapperBase edgeWrapperA, string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement, ElementType testingElement);

		/// <summary>
		/// Compares the name with each LayerManager JSON name, ignoring case, and returns the first
		/// match. Null, empty and unknown names all fall back to LotLine, so a LotLine result does
		/// not prove that the name matched.
		/// </summary>
		public static ElementType GetElementTypeFromJsonLayerNameStatic(string jsonLayerName)
		{
			if (string.IsNullOrEmpty(jsonLayerName))
			{
				return ElementType.LotLine;
			}
			if (jsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LotLine;
			}
			if (jsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.RightOfWay;
			}
			if (jsonLayerName.Equals(LayerManager.CURB_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.Curb;
			}
			if (jsonLayerName.Equals(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.EdgeOfPavement;
			}
			if (jsonLayerName.Equals(LayerManager.EDGE_OF_SWALE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.EdgeOfSwale;
			}
			if (jsonLayerName.Equals(LayerManager.ROAD_CENTER_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.RoadCenterLine;
			}
			if (jsonLayerName.Equals(LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.PropertyLine;
			}
			if (jsonLayerName.Equals(LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.PondTopOfBank;
			}
			if (jsonLayerName.Equals(LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LimitOfGrade;
			}
			if (jsonLayerName.Equals(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LimitOfExclusion;
			}
			if (jsonLayerName.Equals(LayerManager.BASIN_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.Basin;
			}
			return ElementType.LotLine;
		}

		/// <summary>
		/// Builds the no-problem result: no point, zero distance and ErrorType None, while keeping
		/// both handle ids so callers can still tell which pair was checked. Element types default
		/// to LotLine when not given.
		/// </summary>
		protected PointDistanceError CreateNoErrorObject(string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement = ElementType.LotLine, ElementType testingElement = ElementType.LotLine)
		{
			PointDistanceError pointDistanceError = default(PointDistanceError);
			pointDistanceError.Point = null;
			pointDistanceError.Distance = 0.0;
			pointDistanceError.ErrorType = NodeErrorType.None;
			pointDistanceError.CurrentCurveHandleId = currentCurveHandleId;
			pointDistanceError.TestingCurveHandleId = testingCurveHandleId;
			pointDistanceError.CurrentElement = currentElement;
			pointDistanceError.TestingElement = testingElement;
			return pointDistanceError;
		}

		/// <summary>
		/// Same mapping and same LotLine fallback as the static version; a new layer name has to be
		/// added to both methods to keep them giving the same answers.
		/// </summary>
		protected ElementType GetElementTypeFromJsonLayerName(string jsonLayerName)
		{
			if (string.IsNullOrEmpty(jsonLayerName))
			{
				return ElementType.LotLine;
			}
			if (jsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LotLine;
			}
			if (jsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.RightOfWay;
			}
			if (jsonLayerName.Equals(LayerManager.CURB_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.Curb;
			}
			if (jsonLayerName.Equals(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.EdgeOfPavement;
			}
			if (jsonLayerName.Equals(LayerManager.EDGE_OF_SWALE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.EdgeOfSwale;
			}
			if (jsonLayerName.Equals(LayerManager.ROAD_CENTER_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.RoadCenterLine;
			}
			if (jsonLayerName.Equals(LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.PropertyLine;
			}
			if (jsonLayerName.Equals(LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.PondTopOfBank;
			}
			if (jsonLayerName.Equals(LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LimitOfGrade;
			}
			if (jsonLayerName.Equals(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.LimitOfExclusion;
			}
			if (jsonLayerName.Equals(LayerManager.BASIN_JSON_NAME, StringComparison.OrdinalIgnoreCase))
			{
				return ElementType.Basin;
			}
			return ElementType.LotLine;
		}

		/// <summary>
		/// True only when the hit is within endpointTolerance of an end of at least one curve and
		/// the unit tangents there are near parallel. The absolute dot product makes curves running
		/// in opposite directions count too: tangents (1,0,0) and (-1,0,0) give |−1| = 1. Any
		/// exception is logged and read as not colinear.
		/// </summary>
		protected static bool AreCurvesColinearAtEndpoint(Curve curveA, Curve curveB, Point3d intersectionPoint, double endpointTolerance = 1.0, double parallelTolerance = 0.984807753012208)
		{
			try
			{
				double distanceToStartA = intersectionPoint.DistanceTo(curveA.StartPoint);
				double distanceToEndA = intersectionPoint.DistanceTo(curveA.EndPoint);
				bool isNearEndOfA = distanceToStartA <= endpointTolerance || distanceToEndA <= endpointTolerance;
				double distanceToStartB = intersectionPoint.DistanceTo(curveB.StartPoint);
				double distanceToEndB = intersectionPoint.DistanceTo(curveB.EndPoint);
				bool isNearEndOfB = distanceToStartB <= endpointTolerance || distanceToEndB <= endpointTolerance;
				// One curve ending near the hit is enough to go on; for example, A ends at the hit
				// while B passes through it mid-span.
				if (!isNearEndOfA && !isNearEndOfB)
				{
					return false;
				}
				// The end nearer the hit is passed as a fallback parameter, used only if the
				// tangent at the closest point cannot be computed.
				Vector3d tangentA = GetTangentNearPoint(curveA, intersectionPoint, (distanceToStartA <= distanceToEndA) ? curveA.StartParam : curveA.EndParam);
				Vector3d tangentB = GetTangentNearPoint(curveB, intersectionPoint, (distanceToStartB <= distanceToEndB) ? curveB.StartParam : curveB.EndParam);
				// GetTangentNearPoint returns the zero vector when both of its attempts fail; such
				// a tangent has no direction to compare, so the answer is false.
				if (tangentA.Length <= DocumentManager.GlobalEqualPointTolerance || tangentB.Length <= DocumentManager.GlobalEqualPointTolerance)
				{
					return false;
				}
				Vector3d normalA = tangentA.GetNormal();
				Vector3d normalB = tangentB.GetNormal();
				return System.Math.Abs(normalA.DotProduct(normalB)) >= parallelTolerance;
			}
			catch (System.Exception ex)
			{
				GradingFeatureLinesLogger.Debug("\nWarning: Could not check colinearity at endpoint: " + ex.Message + "\n");
				return false;
			}
		}

		/// <summary>
		/// Returns null when the curves do not meet in plan or a closest-point query throws.
		/// Otherwise it returns the hit carrying curveA's Z, whether it lies on each curve, the
		/// closest point on curveA with its wrapper, and curveA's result from
		/// Checker.IsPointOnCurve.
		/// </summary>
		protected (Point3d intersectionPoint, bool isPointOnCurveA, bool isPointOnCurveB, Point3d closestPointOnCurveA, Point3dWrapper closestPoint3dOnCurveAWrapper, (Point3d, double)? PointOnCurveA)? FindIntersectionPoint(Curve curveA, Curve curveB, Intersect intersectionEnds, double tolerance, double minGap)
		{
			Point3dCollection point3dCollection = new Point3dCollection();
			// Intersecting projected onto the XY plane means curves that cross only in plan, at
			// different elevations, still give hits.
			using (Plane plane = new Plane(Point3d.Origin, Vector3d.ZAxis))
			{
				curveA.IntersectWith(curveB, intersectionEnds, plane, point3dCollection, IntPtr.Zero, IntPtr.Zero);
			}
			if (point3dCollection.Count == 0)
			{
				return null;
			}
			Point3d startA = curveA.StartPoint;
			Point3d endA = curveA.EndPoint;
			// With several hits, the one nearest either end of curveA wins. On a 10-unit curveA,
			// hits 2 and 7 units from the start score min(2,8)=2 and min(7,3)=3, so the first is
			// taken.
			Point3d intersectionPoint = point3dCollection.Cast<Point3d>().OrderBy((Point3d h) => System.Math.Min(h.DistanceTo(startA), h.DistanceTo(endA))).First();
			try
			{
				Point3d closestPointA = curveA.GetClosestPointTo(intersectionPoint, extend: false);
				// Keeps the hit's plan X and Y but takes Z from curveA, since a projected hit need
				// not sit at curveA's elevation.
				Point3d intersectionPointOnA = new Point3d(intersectionPoint.X, intersectionPoint.Y, closestPointA.Z);
				(Point3d, double)? projectionA = Checker.IsPointOnCurve(curveA, intersectionPointOnA, false, tolerance);
				// Being on the curve needs both a projection and that projection lying closer than
				// minGap to the point, so minGap also serves as the on-curve distance.
				bool isPointOnCurveA = projectionA.HasValue && projectionA.GetValueOrDefault().Item1.DistanceTo(intersectionPointOnA) < minGap;
				// curveB's point is the one seen from above at the hit, so a sloped curveB still
				// gives a point at the hit's plan position.
				Point3d closestPointB = curveB.GetClosestPointTo(intersectionPoint, Vector3d.ZAxis, false);
				Point3d intersectionPointOnB = new Point3d(intersectionPoint.X, intersectionPoint.Y, closestPointB.Z);
				(Point3d, double)? projectionB = Checker.IsPointOnCurve(curveB, intersectionPointOnB, false, tolerance);
				bool isPointOnCurveB = projectionB.HasValue && projectionB.GetValueOrDefault().Item1.DistanceTo(intersectionPointOnB) < minGap;
				// The wrapper is built from the closest point on curveA, not from the raw hit.
				Point3dWrapper point3dWrapper = Point3dWrapper.ToPoint3dWrapper(closestPointA);
				return (intersectionPointOnA, isPointOnCurveA, isPointOnCurveB, closestPointA, point3dWrapper, projectionA);
			}
			catch (System.Exception)
			{
				GradingFeatureLinesLogger.Debug("Hang Checker failed to compute closestpointto");
				return null;
			}
		}

		/// <summary>
		/// Returns true as soon as any extension info in any of the nine lists has a valid closest
		/// intersection at the node; null and empty lists are skipped. The order of the lists only
		/// decides which is searched first, not the result.
		/// </summary>
		protected bool CheckElementsIntersections(NodeWrapper nakedNode, EdgeWrapperBase edgeWrapper)
		{
			_ = DocumentManager.GlobalEqualPointTolerance;
			_ = DocumentManager.MaxIssueLengthToFlag;
			if (edgeWrapper.RightOfWaysExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.RightOfWaysExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.RightOfWaysExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.SidewalkExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.SidewalkExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.SidewalkExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.CurbExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.CurbExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.CurbExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.EdgeOfPavementExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.EdgeOfPavementExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.EdgeOfPavementExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.PropertyLineExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.PropertyLineExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.PropertyLineExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.PondTopOfBankExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.PondTopOfBankExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.PondTopOfBankExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.LimitOfGradeExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.LimitOfGradeExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.LimitOfGradeExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.LimitOfExclusionExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.LimitOfExclusionExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.LimitOfExclusionExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			if (edgeWrapper.BasinExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.BasinExtensionInfo) && System.Linq.Enumerable.Any(edgeWrapper.BasinExtensionInfo, (ExtensionInfo extensionInfo) => HasIntersectionAtNode(nakedNode, extensionInfo)))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the right-of-way extension infos are examined here. Returns false at once when a
		/// call is already running on this thread.
		/// </summary>
		protected bool CheckElementsOverhangUnderhang(EdgeWrapperBase edgeWrapper, double minExtension, double maxExtension)
		{
			if (_isCheckingOverhangUnderhang)
			{
				return false;
			}
			try
			{
				_isCheckingOverhangUnderhang = true;
				if (edgeWrapper.RightOfWaysExtensionInfo != null && System.Linq.Enumerable.Any(edgeWrapper.RightOfWaysExtensionInfo, (ExtensionInfo extensionInfo) => CheckExtensionInfoOverhangUnderhang(extensionInfo, edgeWrapper, minExtension, maxExtension)))
				{
					return true;
				}
			}
			finally
			{
				// Cleared in finally, so an exception from the detector cannot leave later calls
				// on this thread stuck returning false.
				_isCheckingOverhangUnderhang = false;
			}
			return false;
		}

		/// <summary>
		/// An info counts only when it is valid and has a closest edge. The detector then runs
		/// between this edge and that closest edge, and any result other than a missing value or
		/// ErrorType None counts as a problem.
		/// </summary>
		private bool CheckExtensionInfoOverhangUnderhang(ExtensionInfo extensionInfo, EdgeWrapperBase edgeWrapper, double minExtension, double maxExtension)
		{
			if (!extensionInfo.IsValid || extensionInfo.ClosestIntersectionEdgeWrapper == null)
			{
				return false;
			}
			PointDistanceError? invalidIntersectionNodesOptimized = HangingDetector.GetInvalidIntersectionNodesOptimized(edgeWrapper, extensionInfo.ClosestIntersectionEdgeWrapper, minExtension, maxExtension, true, null);
			if (!invalidIntersectionNodesOptimized.HasValue || invalidIntersectionNodesOptimized.Value.ErrorType == NodeErrorType.None)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tangent at the curve point closest to point. If that throws, the tangent at
		/// fallbackParam is used; if that throws too, the zero vector is returned, which callers
		/// read as no direction.
		/// </summary>
		private static Vector3d GetTangentNearPoint(Curve curve, Point3d point, double fallbackParam)
		{
			try
			{
				Point3d closestPointTo = curve.GetClosestPointTo(point, extend: false);
				double parameterAtPoint = curve.GetParameterAtPoint(closestPointTo);
				return curve.GetFirstDerivative(parameterAtPoint);
			}
			catch
			{
				try
				{
					return curve.GetFirstDerivative(fallbackParam);
				}
				catch
				{
					return new Vector3d(0.0, 0.0, 0.0);
				}
			}
		}

		/// <summary>
		/// Null arguments, an invalid info and an info without a closest intersection all give
		/// false. Any exception during the comparison is logged and also gives false.
		/// </summary>
		protected bool HasIntersectionAtNode(NodeWrapper nakedNode, ExtensionInfo extensionInfo)
		{
			if (nakedNode == null || extensionInfo == null || !extensionInfo.IsValid)
			{
				return false;
			}
			if (extensionInfo.ClosestIntersection == null)
			{
				return false;
			}
			// Doubling the global tolerance widens the match. With a global value of 0.01 the
			// tolerance is 0.02, so offsets of 0.015 in both X and Y still match.
			double tolerance = DocumentManager.GlobalEqualPointTolerance * 2.0;
			try
			{
				Point3d intersectionPoint = extensionInfo.ClosestIntersection.OriginalPosition.GetAutocadPoint3d();
				Point3d nodePoint = nakedNode.OriginalPosition.GetAutocadPoint3d();
				CustomPoint3dComparer customPoint3dComparer = new CustomPoint3dComparer(tolerance, ignoreZ: false);
				Point3dWrapper intersectionPointWrapper = Point3dWrapper.ToPoint3dWrapper(intersectionPoint);
				Point3dWrapper nodePointWrapper = Point3dWrapper.ToPoint3dWrapper(nodePoint);
				// The plan test comes first, so a Z difference alone does not stop a match; the
				// comparer's Equals, built with Z included, is a second way to match.
				if ((System.Math.Abs(intersectionPointWrapper.X - nodePointWrapper.X) <= customPoint3dComparer.Tolerance && System.Math.Abs(intersectionPointWrapper.Y - nodePointWrapper.Y) <= customPoint3dComparer.Tolerance) || customPoint3dComparer.Equals(intersectionPointWrapper, nodePointWrapper))
				{
					return true;
				}
			}
			catch (System.Exception ex)
			{
				GradingFeatureLinesLogger.Debug("\nWarning: Error checking intersection point from extension info: " + ex.Message + "\n");
			}
			return false;
		}

		protected static string GetStableCurveHandleIdForDto(EdgeWrapperBase edgeWrapper, Curve curve)
		{
			// Falls back from the wrapper's HandleId to the curve's handle text and then to an
			// empty string, so the result is never null.
			return edgeWrapper?.HandleId ?? curve?.ObjectId.Handle.ToString() ?? string.Empty;
		}

		/// <summary>
		/// Pick the topology <see cref="NodeWrapper"/> that lies at <paramref name="endpoint"/>,
		/// using <paramref name="fallback"/> and the plan positions of <paramref name="nodes"/>
		/// via <see cref="HangEndpointSelection"/>.
		/// </summary>
		protected static NodeWrapper ResolveNodeAtCurveEndpoint(ISet<NodeWrapper> nodes, Point3d endpoint, NodeWrapper fallback)
		{
			double tol = DocumentManager.EndpointMatchTolerance;
			// Nodes that are null or have no OriginalPosition are given a null plan position, so
			// HangEndpointSelection receives no coordinates for them.
			return HangEndpointSelection.ResolveAtEndpoint(nodes, fallback, endpoint.X, endpoint.Y, (NodeWrapper node) => (node == null || node.OriginalPosition == null) ? default(global::LORDETEC.Civil3D.Common.Handlers.Nodes.HangEndpointSelection.PlanPosition?) : new global::LORDETEC.Civil3D.Common.Handlers.Nodes.HangEndpointSelection.PlanPosition(node.OriginalPosition.X, node.OriginalPosition.Y), tol);
		}

		/// <summary>Normalize a hang endpoint node to the owner's live start/end copy when plan matches.</summary>
		protected static NodeWrapper ResolveOwnerEndpointNode(EdgeWrapperBase ownerEdge, NodeWrapper candidate)
		{
			// With nothing to compare, candidate is returned unchanged. The start node is tested
			// before the end node, so when both ends lie within tol of the candidate the start
			// node wins.
			if (ownerEdge == null || candidate == null || candidate.OriginalPosition == null)
			{
				return candidate;
			}
			double tol = DocumentManager.EndpointMatchTolerance;
			if (IsSamePlanPosition(ownerEdge.StartNode, candidate, tol))
			{
				return ownerEdge.StartNode;
			}
			if (IsSamePlanPosition(ownerEdge.EndNode, candidate, tol))
			{
				return ownerEdge.EndNode;
			}
			return candidate;
		}

		/// <summary>
		/// Compares X and Y only, each within tolerance, so nodes at the same plan spot but
		/// different elevations match; a null node or position on either side gives false.
		/// </summary>
		private static bool IsSamePlanPosition(NodeWrapper node, NodeWrapper other, double tolerance)
		{
			Point3dWrapper a = node?.OriginalPosition;
			Point3dWrapper b = other?.OriginalPosition;
			if (a == null || b == null)
			{
				return false;
			}
			return System.Math.Abs(a.X - b.X) <= tolerance && System.Math.Abs(a.Y - b.Y) <= tolerance;
		}

		protected static double EndpointMatchTolerance => DocumentManager.EndpointMatchTolerance;

		/// <summary>
		/// Tags the endpoint nodes of both curves nearest to <paramref name="intersectionPoint"/> with
		/// <see cref="NodeWrapper.IsCollinearContinuation"/>, when they lie within <paramref name="endpointTolerance"/>.
		/// </summary>
		protected static void MarkCollinearContinuation(
			Curve curveA,
			Curve curveB,
			Point3d intersectionPoint,
			EdgeWrapperBase edgeWrapperA,
			EdgeWrapperBase edgeWrapperB,
			double endpointTolerance = 1.0)
		{
			// Each curve is handled on its own, so one curve can be tagged while the other is too
			// far from the hit to be.
			MarkNearestEndpointAsCollinearContinuation(curveA, intersectionPoint, edgeWrapperA, endpointTolerance);
			MarkNearestEndpointAsCollinearContinuation(curveB, intersectionPoint, edgeWrapperB, endpointTolerance);
		}

		private static void MarkNearestEndpointAsCollinearContinuation(
			Curve curve,
			Point3d intersectionPoint,
			EdgeWrapperBase edgeWrapper,
			double endpointTolerance)
		{
			if (curve == null || edgeWrapper == null)
			{
				return;
			}
			try
			{
				double distToStart = intersectionPoint.DistanceTo(curve.StartPoint);
				double distToEnd = intersectionPoint.DistanceTo(curve.EndPoint);
				// Ties go to the start. With distances 0.4 to the start and 0.6 to the end and a
				// tolerance of 1.0, the start node is marked; at distances 1.2 and 1.5 nothing is
				// marked.
				bool nearStart = distToStart <= distToEnd;
				if ((nearStart ? distToStart : distToEnd) > endpointTolerance)
				{
					return;
				}
				NodeWrapper node = (nearStart ? edgeWrapper.StartNode : edgeWrapper.EndNode);
				if (node == null)
				{
					return;
				}
				// Mark the owner edge's live copy of the endpoint.
				node = ResolveOwnerEndpointNode(edgeWrapper.Parent ?? edgeWrapper, node);
				// ResolveOwnerEndpointNode returns its candidate when no owner node matches, so
				// the flag is still set on the wrapper's own node in that case.
				if (node != null)
				{
					node.IsCollinearContinuation = true;
				}
			}
			catch (global::Autodesk.AutoCAD.Runtime.Exception)
			{
			}
		}
	}
}
