using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Managers;
using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryOverlapMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Takes out of the lot lines the pieces that will not be graded: those outside every grading
    /// limit ring (when the drawing has grading limits), inside a pond, or inside an exclusion
    /// area. The lot lines are already split at the boundaries (ProcessSplits and the crossing
    /// splitter run first), so each piece lies wholly on one side and is judged by its midpoint;
    /// a piece that runs along a boundary (both ends and the midpoint on it) is kept.
    /// </summary>
    public static class LotLineBoundaryExclusionTrimmer
    {
        public sealed class Result
        {
            public int GradingLimitRings { get; set; }
            public int PondRings { get; set; }
            public int ExclusionRings { get; set; }
            public int LotLinesRemoved { get; set; }
            public int LotLinesTrimmed { get; set; }
            public int SegmentsExcludedInsidePond { get; set; }
            public int SegmentsExcludedOutsideGradingLimit { get; set; }
            public int SegmentsExcludedInsideExclusion { get; set; }
            public int SegmentsExcludedCoincidentWithBoundary { get; set; }
            public int SegmentsExcludedAsBracketedDrift { get; set; }
            public double CoincidenceWorstDistance { get; set; }
            public int LotLinesSplit { get; set; }
            public int PiecesCreated { get; set; }
            public List<string> SplitHandles { get; } = new List<string>();
            public int InteriorChunksKept { get; set; }
            public List<string> InteriorChunkHandles { get; } = new List<string>();
            public List<string> NearBoundaryHandles { get; } = new List<string>();
            public List<string> RemovedHandles { get; } = new List<string>();
            public List<string> TrimmedHandles { get; } = new List<string>();
            public int RingsArcSampled { get; set; }
            public int RingsFromNodeChain { get; set; }
            public int RingPointsTotal { get; set; }
        }

        public static Result Run(ref BlockLotElements blockLotElements)
        {
            var result = new Result();
            var lotLines = blockLotElements?.LotLines?.Item1;
            if (lotLines == null || lotLines.Count == 0) return result;

            var gradingLimit = LotLineBoundaryRings.Of(blockLotElements.LimitOfGrades);
            var ponds = LotLineBoundaryRings.Of(blockLotElements.PondTopOfBanks);
            var exclusions = LotLineBoundaryRings.Of(blockLotElements.LimitOfExclusions);
            result.GradingLimitRings = gradingLimit.Count;
            result.PondRings = ponds.Count;
            result.ExclusionRings = exclusions.Count;
            result.RingsFromNodeChain = gradingLimit.Count + ponds.Count + exclusions.Count;
            result.RingPointsTotal = gradingLimit.Concat(ponds).Concat(exclusions).Sum(r => r.Count);

            double tolerance = Math.Max(DocumentManager.GlobalEqualPointTolerance, 1e-6);
            var all = gradingLimit.Concat(ponds).Concat(exclusions).ToList();
            var removed = new List<GeometryWrapperBase>();
            foreach (var edge in lotLines.OfType<EdgeWrapperBase>())
            {
                var start = edge.StartNode?.OriginalPosition ?? edge.StartPoint;
                var end = edge.EndNode?.OriginalPosition ?? edge.EndPoint;
                if (start == null || end == null) continue;
                var mid = new PlanPoint((start.X + end.X) / 2, (start.Y + end.Y) / 2);

                double midDistance = all.Count == 0 ? double.MaxValue : LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(mid, all);
                if (midDistance <= tolerance
                    && LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(new PlanPoint(start.X, start.Y), all) <= tolerance
                    && LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(new PlanPoint(end.X, end.Y), all) <= tolerance)
                {
                    // Runs along a boundary: kept, noted.
                    result.NearBoundaryHandles.Add(edge.HandleId);
                    result.CoincidenceWorstDistance = Math.Max(result.CoincidenceWorstDistance, midDistance);
                    continue;
                }

                if (gradingLimit.Count > 0 && !LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, gradingLimit, tolerance))
                    result.SegmentsExcludedOutsideGradingLimit++;
                else if (LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, ponds, tolerance))
                    result.SegmentsExcludedInsidePond++;
                else if (LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, exclusions, tolerance))
                    result.SegmentsExcludedInsideExclusion++;
                else
                {
                    if (all.Count > 0 && midDistance > tolerance && gradingLimit.Count > 0)
                    {
                        result.InteriorChunksKept++;
                        result.InteriorChunkHandles.Add(edge.HandleId);
                    }
                    continue;
                }

                removed.Add(edge);
                result.RemovedHandles.Add(edge.HandleId);
            }

            foreach (var edge in removed)
            {
                lotLines.Remove(edge);
            }
            result.LotLinesRemoved = removed.Count;
            return result;
        }
    }
}
