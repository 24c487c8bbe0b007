using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using static LORDETEC.Civil3D.Common.Wrappers.LotLineBoundaryOverlapMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Cuts out of the lot lines the stretches that will not be graded: those outside every grading
    /// limit ring (when the drawing has grading limits), inside a pond or an exclusion area, or
    /// running along a boundary. The crossing splitter runs first and gives each lot line a node
    /// where it crosses a boundary, so each span between two nodes lies wholly on one side and is
    /// judged by its midpoint. A lot line with every span cut out is removed; one with some is cut
    /// down to its first graded run, each later run becoming a piece of it
    /// (<see cref="BoundaryCurvePieces"/>).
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
            foreach (var edge in lotLines.OfType<EdgeWrapperBase>().ToList())
            {
                var nodes = edge.Nodes;
                if (nodes == null || nodes.Count < 2) continue;
                var subEdges = (edge as IPolySubEdgeContainer)?.SubEdgeWrappers;
                var excluded = new List<bool>();
                bool interior = all.Count > 0 && gradingLimit.Count > 0;
                for (int i = 0; i + 1 < nodes.Count; i++)
                {
                    var a = nodes[i]?.OriginalPosition;
                    var b = nodes[i + 1]?.OriginalPosition;
                    if (a == null || b == null)
                    {
                        excluded.Add(false);
                        continue;
                    }
                    // An arc span is judged at its arc midpoint, a straight one at its chord's.
                    var arc = subEdges?.Count == nodes.Count - 1 ? subEdges[i] as ArcEdgeWrapper : null;
                    var mid = arc != null ? new PlanPoint(arc.ArcMidpoint.X, arc.ArcMidpoint.Y) : new PlanPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    double midDistance = all.Count == 0 ? double.MaxValue : LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(mid, all);
                    interior &= midDistance > tolerance;
                    excluded.Add(IsExcluded(edge, mid, midDistance, new PlanPoint(a.X, a.Y), new PlanPoint(b.X, b.Y), gradingLimit, ponds, exclusions, all, tolerance, result));
                }

                if (!excluded.Contains(true))
                {
                    if (interior)
                    {
                        result.InteriorChunksKept++;
                        result.InteriorChunkHandles.Add(edge.HandleId);
                    }
                    continue;
                }
                if (!excluded.Contains(false))
                {
                    removed.Add(edge);
                    result.RemovedHandles.Add(edge.HandleId);
                    continue;
                }

                // The first graded run stays on the lot line, every later one becomes a piece of it.
                var runs = BoundaryCurvePieces.GradedRuns(excluded);
                var pieces = BoundaryCurvePieces.TryBuild(edge, runs) ?? LinePieces(edge, runs);
                // A chain that can't be cut span by span (closed, dense feature-line nodes, or an
                // arc without sub-edges) stays whole.
                if (pieces == null) continue;
                TrimTo(edge, runs[0]);
                result.LotLinesTrimmed++;
                result.TrimmedHandles.Add(edge.HandleId);
                if (pieces.Count == 0) continue;
                for (int k = 0; k < pieces.Count; k++)
                {
                    // A piece is a lot line of its own; its feature line takes the lot line's
                    // name and the piece's place along it.
                    var piece = (EdgeWrapperBase)pieces[k];
                    piece.Attributes = new EdgeAttributes(piece);
                    piece.Attributes.FeatureLineResult.Value = "LotLine_" + edge.HandleId + "_" + (k + 2);
                    foreach (var subEdge in (piece as IPolySubEdgeContainer)?.SubEdgeWrappers ?? new List<EdgeWrapperBase>())
                        subEdge.Attributes = piece.Attributes;
                }
                lotLines.InsertRange(lotLines.IndexOf(edge) + 1, pieces);
                result.LotLinesSplit++;
                result.PiecesCreated += pieces.Count;
                result.SplitHandles.Add(edge.HandleId);
            }

            foreach (var edge in removed)
            {
                lotLines.Remove(edge);
            }
            result.LotLinesRemoved = removed.Count;
            return result;
        }

        /// <summary>
        /// Counts and says whether a span is cut out: one that runs along a boundary (both ends and
        /// its midpoint on it), or whose midpoint is outside every grading limit (when the drawing
        /// has one), inside a pond or inside an exclusion area.
        /// </summary>
        private static bool IsExcluded(EdgeWrapperBase edge, PlanPoint mid, double midDistance, PlanPoint start, PlanPoint end,
            List<IReadOnlyList<PlanPoint>> gradingLimit, List<IReadOnlyList<PlanPoint>> ponds, List<IReadOnlyList<PlanPoint>> exclusions,
            List<IReadOnlyList<PlanPoint>> all, double tolerance, Result result)
        {
            if (midDistance <= tolerance
                && LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(start, all) <= tolerance
                && LotLineBoundaryContainmentMath.DistanceToNearestRingEdge(end, all) <= tolerance)
            {
                result.SegmentsExcludedCoincidentWithBoundary++;
                result.CoincidenceWorstDistance = Math.Max(result.CoincidenceWorstDistance, midDistance);
                if (!result.NearBoundaryHandles.Contains(edge.HandleId)) result.NearBoundaryHandles.Add(edge.HandleId);
                return true;
            }
            if (gradingLimit.Count > 0 && !LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, gradingLimit, tolerance))
                result.SegmentsExcludedOutsideGradingLimit++;
            else if (LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, ponds, tolerance))
                result.SegmentsExcludedInsidePond++;
            else if (LotLineBoundaryContainmentMath.IsInsideAnyRing(mid, exclusions, tolerance))
                result.SegmentsExcludedInsideExclusion++;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Cuts the lot line down to the spans of one run: its nodes (and a container's sub-edges),
        /// and its drawn geometry from the run's first node to its last.
        /// </summary>
        private static void TrimTo(EdgeWrapperBase edge, KeyValuePair<int, int> run)
        {
            var nodes = RunNodes(edge, run);
            if (edge is IPolySubEdgeContainer container)
            {
                var kept = container.SubEdgeWrappers.Skip(run.Key).Take(run.Value - run.Key + 1).ToList();
                container.SubEdgeWrappers = new List<EdgeWrapperBase>();
                container.AddSubSegments(kept);
                edge.InvalidateNodeCache();
            }
            else
            {
                edge.Nodes = nodes;
                edge.StartNode = nodes[0];
                edge.EndNode = nodes[nodes.Count - 1];
            }
            edge.ApplyTrimmedGeometry(RunGeometry(nodes));
            edge.StartPoint = nodes[0].OriginalPosition;
            edge.EndPoint = nodes[nodes.Count - 1].OriginalPosition;
        }

        /// <summary>
        /// A straight lot line that holds its crossing nodes in its own chain (it had no sub-edges
        /// to split): one line piece per run after the first, or null for any other edge.
        /// </summary>
        private static List<GeometryWrapperBase> LinePieces(EdgeWrapperBase edge, List<KeyValuePair<int, int>> runs)
        {
            if (edge.GetType() != typeof(LineEdgeWrapper)) return null;
            var pieces = new List<GeometryWrapperBase>();
            foreach (var run in runs.Skip(1))
            {
                var nodes = RunNodes(edge, run);
                var piece = new LineEdgeWrapper(nodes[0], nodes[nodes.Count - 1], edge.ObjectId, edge.LayerName, edge.JsonLayerName, edge.CodeName)
                {
                    Nodes = nodes
                };
                piece.CopyBlockSourceIdentity(edge);
                piece.ApplyTrimmedGeometry(RunGeometry(nodes));
                pieces.Add(piece);
            }
            return pieces;
        }

        /// <summary>The nodes of a run of spans: from its first span's start to its last span's end.</summary>
        private static List<NodeWrapper> RunNodes(EdgeWrapperBase edge, KeyValuePair<int, int> run) =>
            edge.Nodes.Skip(run.Key).Take(run.Value - run.Key + 2).ToList();

        private static List<Point3dWrapper> RunGeometry(List<NodeWrapper> nodes) => nodes.Select(n => n.OriginalPosition).ToList();
    }
}
