/*
 * Picks which hang checker analyzes a pair of curves and forwards every argument except
 * isBetweenRW to it unchanged. Each side's element type is read from its edge wrapper's JSON layer
 * name. The right-of-way checker is used when isBetweenRW is set or either type is a right-of-way
 * or boundary-like type; otherwise the lot-line checker runs.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Dtos
{
    public class HangChecker
    {
        /// <summary>
        /// Analyzes the hang of a node or set of nodes based on the provided curves and intersection type.
        /// </summary>
        public static PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds = Intersect.OnBothOperands, double tolerance = 1.2, bool isBetweenRW = false, EdgeWrapperBase? edgeWrapperA = null, EdgeWrapperBase? edgeWrapperB = null)
        {
            // Determine element types
            var typeA = ElementType.LotLine;
            // Both types start as LotLine, so a side with no edge wrapper counts as a lot line
            // when the checker is chosen.
            var typeB = ElementType.LotLine;

            if (edgeWrapperA != null)
                typeA = HangCheckerBase.GetElementTypeFromJsonLayerNameStatic(edgeWrapperA.JsonLayerName);
            if (edgeWrapperB != null)
                typeB = HangCheckerBase.GetElementTypeFromJsonLayerNameStatic(edgeWrapperB.JsonLayerName);

            // Apply RightOfWay tolerance if:
            // 1. isBetweenRW flag is true, OR
            // 2. Either edge is RightOfWay, PropertyLine, PondTopOfBank, LimitOfGrade, LimitOfExclusion or Basin
            bool applyRWTolerance = isBetweenRW
                || typeA == ElementType.RightOfWay
                || typeA == ElementType.PropertyLine
                || typeA == ElementType.PondTopOfBank
                || typeA == ElementType.LimitOfGrade
                || typeA == ElementType.LimitOfExclusion
                || typeA == ElementType.Basin
                || typeB == ElementType.RightOfWay
                || typeB == ElementType.PropertyLine
                || typeB == ElementType.PondTopOfBank
                || typeB == ElementType.LimitOfGrade
                || typeB == ElementType.LimitOfExclusion
                || typeB == ElementType.Basin;

            // For example, a LotLine edge beside a Basin edge makes this true and goes to
            // RightOfWayHangChecker, while two LotLine edges with isBetweenRW false go to
            // LotLineHangChecker. A new checker instance is created on every call.
            if (applyRWTolerance)
                return new RightOfWayHangChecker().AnalyzeHang(curveA, curveB, minGap, maxGap, nodesA, nodesB, intersectionEnds, tolerance, edgeWrapperA, edgeWrapperB);

            return new LotLineHangChecker().AnalyzeHang(curveA, curveB, minGap, maxGap, nodesA, nodesB, intersectionEnds, tolerance, edgeWrapperA, edgeWrapperB);
        }
    }
}
