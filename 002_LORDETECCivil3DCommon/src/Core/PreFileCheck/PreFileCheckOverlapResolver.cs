/*
 * Finds stretches where two lines coincide in plan and turns them into overlap records and
 * highlight DTOs. Resolve pairs edges through their OverlappingSegments, opens both curves in the
 * caller's open transaction and hands each pair to ResolvePair. ResolvePair samples the shorter
 * curve and keeps runs of samples that lie within tolerance of the longer one and outside the
 * exclusion zones. It then builds a point list, length and marker for each run long enough to
 * keep. ToHighlights maps the results to DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>A shared stretch resolved to two surviving lines and the stretch of each they share.</summary>
    internal sealed class ResolvedOverlap
    {
        /// <summary>
        /// The line whose curve was walked, which is the shorter of the pair; HandleB is the other
        /// line.
        /// </summary>
        public string? HandleA { get; set; }
        public string? HandleB { get; set; }
        public string? LayerA { get; set; }
        public string? LayerB { get; set; }
        public double Length { get; set; }
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public Point3d Marker { get; set; }
        public string? Key { get; set; }

        /// <summary>The exact section of plan the two lines share, drawn on the canvas.</summary>
        public List<Point3d> Points { get; set; } = new List<Point3d>();
    }

    internal static class PreFileCheckOverlapResolver
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Plan distance at or under which a point counts as lying on the other line; it also
        /// limits corner seeding and seam joining.
        /// </summary>
        internal const double CoincidenceTolerance = 1e-3;

        /// <summary>Stretches shorter than this are ignored.</summary>
        internal const double MinimumOverlapLength = 0.01;

        /// <summary>
        /// Spacing and cap handed to CurveSpanMath.SampleDistances.
        /// </summary>
        private const double SampleSpacing = 1.0;
        private const int MaxSamples = 4000;

        /// <summary>
        /// Refinement count handed to CurveSpanMath.ResolveRuns.
        /// </summary>
        private const int RefineIterations = 20;

        internal static List<ResolvedOverlap> Resolve(IEnumerable<EdgeWrapperBase>? collectedEdges,
                                                      Transaction? transaction, LimitOfExclusionZones? exclusionZones)
        {
            var result = new List<ResolvedOverlap>();
            // Missing edges or a missing transaction give an empty result, and nothing is logged.
            if (collectedEdges == null || transaction == null) return result;

            var edges = collectedEdges.Where(edge => edge != null).ToList();
            // Each edge is registered under its HandleId and under its ObjectId's handle text,
            // compared case-insensitively, so a segment naming either one finds it; the first edge
            // to claim a key keeps it.
            var byHandle = new Dictionary<string, EdgeWrapperBase>(StringComparer.OrdinalIgnoreCase);
            foreach (var edge in edges)
            {
                if (!string.IsNullOrEmpty(edge.HandleId) && !byHandle.ContainsKey(edge.HandleId!))
                    byHandle[edge.HandleId!] = edge;
                if (edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
                {
                    var handle = edge.ObjectId.Handle.ToString();
                    if (!byHandle.ContainsKey(handle)) byHandle[handle] = edge;
                }
            }

            var seenPairs = new HashSet<string>(StringComparer.Ordinal);
            int pairs = 0, skipped = 0;
            foreach (var edge in edges)
            {
                if (edge.OverlappingSegments == null) continue;
                foreach (var segment in edge.OverlappingSegments)
                {
                    if (segment == null) continue;
                    // Segments whose handles resolve to no edge are skipped; a null handle is
                    // looked up as the empty string.
                    if (!byHandle.TryGetValue(segment.CurrentCurveHandleId ?? string.Empty, out var current)) continue;
                    if (!byHandle.TryGetValue(segment.TestingCurveHandleId ?? string.Empty, out var testing)) continue;
                    // A segment pointing an object at itself is ignored.
                    if (current.ObjectId == testing.ObjectId) continue;

                    // Each pair of lines is resolved once.
                    if (!seenPairs.Add(PairKey(current.ObjectId, testing.ObjectId))) continue;

                    pairs++;
                    // pairs counts distinct pairs tried, and skipped counts those where either
                    // curve could not be opened as a Curve.
                    var currentCurve = OpenCurve(transaction, current.ObjectId);
                    var testingCurve = OpenCurve(transaction, testing.ObjectId);
                    if (currentCurve == null || testingCurve == null) { skipped++; continue; }

                    foreach (var shared in ResolvePair(currentCurve, testingCurve, exclusionZones))
                    {
                        // The flag is true when the walked curve is the testing one. In both cases
                        // HandleA ends up as the walked line and HandleB as the other.
                        bool walkIsCurrent = !ReferenceEquals(shared.Curve, currentCurve);
                        var handleA = walkIsCurrent ? testing! : current!;
                        var handleB = walkIsCurrent ? current! : testing!;
                        // ResolvePair keeps only stretches with at least two points, so the first
                        // and last entries exist.
                        var start = shared.Points[0];
                        var end = shared.Points[shared.Points.Count - 1];

                        result.Add(new ResolvedOverlap
                        {
                            HandleA = handleA.HandleId,
                            HandleB = handleB.HandleId,
                            LayerA = handleA.JsonLayerName ?? string.Empty,
                            LayerB = handleB.JsonLayerName ?? string.Empty,
                            Length = shared.Length,
                            Start = start,
                            End = end,
                            Marker = shared.Marker,
                            Key = PreFileCheckDefectKeys.Overlap(handleA.HandleId, handleB.HandleId,
                                                                 start.X, start.Y, start.Z, end.X, end.Y, end.Z),
                            Points = shared.Points
                        });
                    }
                }
            }

            // Diagnostic totals are logged at warning level on every call that gets past the null
            // check.
            _logger.LogWarning($"PreFileCheck.Diag | OverlapResolver pairs={pairs} skipped={skipped} sharedStretches={result.Count}");
            return result;
        }

        /// <summary>
        /// Returns an empty list if either curve's length cannot be measured.
        /// </summary>
        internal static List<SharedStretch> ResolvePair(Curve curveA, Curve curveB, LimitOfExclusionZones? exclusionZones)
        {
            var result = new List<SharedStretch>();
            if (!PreFileCheckCurveSampling.TryLength(curveA, out var lengthA)) return result;
            if (!PreFileCheckCurveSampling.TryLength(curveB, out var lengthB)) return result;

            // Walk the shorter line and test its points against the longer one.
            var walk = lengthA <= lengthB ? curveA : curveB;
            var other = ReferenceEquals(walk, curveA) ? curveB : curveA;
            // This is the walked curve's length, which is the range of every sample distance.
            var length = Math.Min(lengthA, lengthB);

            var seeds = new List<double>();
            // Start, vertex and end points of the other line that lie on the walked line become
            // extra sample distances, so a run can begin or end at those points.
            foreach (var corner in CornersOf(other))
                if (TryDistanceOnCurve(walk, corner, out var atCorner)) seeds.Add(atCorner);

            var distances = PreFileCheckCurveSampling.SampleDistances(walk, length, seeds, SampleSpacing, MaxSamples);

            // A sample is shared only if it evaluates, lies within tolerance of the other line in
            // plan and is outside every exclusion zone; PlanDistanceTo returns MaxValue on
            // failure, so such a sample never counts.
            bool Shared(double distance) =>
                PreFileCheckCurveSampling.TryPointAt(walk, distance, length, out var point)
                && PlanDistanceTo(other, point) <= CoincidenceTolerance
                && (exclusionZones == null || !exclusionZones.Contains(point.X, point.Y));

            var spans = CurveSpanMath.ResolveRuns(distances, Shared, RefineIterations);
            // On a closed walked curve, spans on either side of the seam are offered to
            // JoinAcrossSeam.
            if (walk.Closed) spans = CurveSpanMath.JoinAcrossSeam(spans, length, CoincidenceTolerance);

            foreach (var span in spans)
            {
                double spanLength = CurveSpanMath.WrappedLength(span, length);
                // Stretches shorter than 0.01 are dropped.
                if (spanLength < MinimumOverlapLength) continue;

                var points = PreFileCheckCurveSampling.PointsAlong(walk, span, length, distances);
                // Fewer than two evaluable points cannot form a drawable stretch.
                if (points.Count < 2) continue;

                // A stretch whose marker point cannot be evaluated is dropped as well.
                if (!PreFileCheckCurveSampling.TryPointAt(walk, PreFileCheckCurveSampling.MidDistance(span, length), length, out var marker))
                    continue;

                result.Add(new SharedStretch { Curve = walk, Length = spanLength, Marker = marker, Points = points });
            }

            return result;
        }

        internal static List<GraphOverlapHighlightDto> ToHighlights(IReadOnlyList<ResolvedOverlap>? overlaps)
        {
            var result = new List<GraphOverlapHighlightDto>();
            if (overlaps == null) return result;
            foreach (var o in overlaps)
            {
                result.Add(new GraphOverlapHighlightDto
                {
                    Id = $"oh{result.Count}",
                    CurrentHandleId = o.HandleA,
                    TestingHandleId = o.HandleB,
                    CurrentLayerName = o.LayerA,
                    TestingLayerName = o.LayerB,
                    OverlapLength = o.Length,
                    IssueKey = o.Key,
                    Points = o.Points.Select(point => new GraphPointDto { X = point.X, Y = point.Y, Z = point.Z }).ToList()
                });
            }
            return result;
        }

        /// <summary>Opens a line for read, or null when it is erased or cannot be opened.</summary>
        private static Curve? OpenCurve(Transaction transaction, ObjectId id)
        {
            // Invalid or erased ids, and objects that are not curves, give null.
            try { return id.IsValid && !id.IsErased ? transaction.GetObject(id, OpenMode.ForRead) as Curve : null; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>Start, every vertex, and end of a curve.</summary>
        private static IEnumerable<Point3d> CornersOf(Curve curve)
        {
            // For non-polylines the vertex list is empty, so only the start and end are produced.
            if (!PreFileCheckCurveSampling.TryLength(curve, out var length)) yield break;
            if (PreFileCheckCurveSampling.TryPointAt(curve, 0, length, out var start)) yield return start;
            foreach (var distance in PreFileCheckCurveSampling.VertexDistances(curve))
                if (PreFileCheckCurveSampling.TryPointAt(curve, distance, length, out var vertex)) yield return vertex;
            if (PreFileCheckCurveSampling.TryPointAt(curve, length, length, out var end)) yield return end;
        }

        /// <summary>Nearest point of a curve, rejected when farther away than the coincidence tolerance.</summary>
        private static bool TryDistanceOnCurve(Curve curve, Point3d point, out double distance)
        {
            distance = 0;
            try
            {
                // Projecting along the Z axis finds the closest point in plan, and false keeps it
                // on the curve instead of its extension.
                var nearest = curve.GetClosestPointTo(point, Vector3d.ZAxis, false);
                if (PlanDistance(nearest, point) > CoincidenceTolerance) return false;
                distance = curve.GetDistAtPoint(nearest);
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        private static double PlanDistanceTo(Curve curve, Point3d point)
        {
            // A failed lookup returns MaxValue, so the point is treated as far away.
            try { return PlanDistance(curve.GetClosestPointTo(point, Vector3d.ZAxis, false), point); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return double.MaxValue; }
        }

        /// <summary>
        /// Horizontal distance only; Z is ignored.
        /// </summary>
        private static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static string PairKey(ObjectId a, ObjectId b)
        {
            var first = a.Handle.ToString();
            var second = b.Handle.ToString();
            // Ordinal ordering gives the same key for A with B and B with A.
            return string.CompareOrdinal(first, second) <= 0 ? first + "|" + second : second + "|" + first;
        }

        internal sealed class SharedStretch
        {
            /// <summary>
            /// The curve that was walked; Resolve compares it by reference to decide which line
            /// becomes HandleA.
            /// </summary>
            public Curve? Curve { get; set; }
            public double Length { get; set; }
            public Point3d Marker { get; set; }
            public List<Point3d> Points { get; set; } = null!;
        }
    }
}
