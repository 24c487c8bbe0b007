using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using global::Dtos;
using global::Utils.FeatureLine;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    /// <summary>
    /// Hard rule: every measurable lot line endpoint that lies inside the grading zone and outside every exclusion zone
    /// must resolve an elevation on the corridor surface, following the same 1x1/3x1 elevation chain grading follows.
    /// Open ends and endpoints owned by another stage stay out of scope.
    /// </summary>
    public sealed class LotLineSurfaceCoverageRule : IPreFileCheckRule
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private const int MaxDefects = 500;
        private const string InfoRuleId = "lot-line-surface-coverage-info";

        private static readonly bool[] TrueThenFalse = { true, false };

        public string RuleId => "lot-line-surface-coverage";

        public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

        // Lot lines, Limit of Grade and property lines never make a lot-line endpoint measurable by themselves.
        private static readonly HashSet<string> NonQualifyingNeighbourLayers = new(StringComparer.OrdinalIgnoreCase)
        {
            LayerManager.LOTLINE_JSON_NAME,
            LayerManager.LIMIT_OF_GRADE_JSON_NAME,
            LayerManager.PROPERTY_LINE_JSON_NAME
        };

        public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            if (context == null)
            {
                return defects;
            }

            // No combined surface means no corridor to test against — surface the skip rather than declaring coverage.
            ObjectId? surfaceId = context.CombinedSurfaceId;
            if (!surfaceId.HasValue || !surfaceId.Value.IsValid || surfaceId.Value.IsNull || surfaceId.Value.IsErased)
            {
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = InfoRuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = null,
                    X = 0,
                    Y = 0,
                    Message = PreFileCheckDefectMessages.LotLineCoverageNotVerified(),
                    ErrorType = GradingErrorType.LotLineCoverageNotVerified,
                    LayerName = LayerManager.LOTLINE_JSON_NAME
                });
                return defects;
            }

            List<EdgeWrapperBase> lotLines = context.Elements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>();
            if (lotLines.Count == 0)
            {
                return defects;
            }

            // The closed Limit of Grade rings are the grading zone; endpoints outside them are not probed.
            var limitOfGradeRings = LimitOfGradeGate.BuildRings(context, out bool limitOfGradeAvailable);
            if (!limitOfGradeAvailable)
            {
                // Without the grading gate no endpoint can be skipped as outside the grading zone, so name the reduced
                // coverage instead of silently flagging everything.
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = InfoRuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = null,
                    X = 0,
                    Y = 0,
                    Message = PreFileCheckDefectMessages.LotLineCoverageGateUnavailable(),
                    ErrorType = GradingErrorType.MissingBoundaryLayer,
                    LayerName = LayerManager.LIMIT_OF_GRADE_JSON_NAME
                });
            }

            var edgesByPoint = GroupGraphEdgesByPoint(context.Graph);
            var measurablePoints = BuildMeasurableCandidatePoints(edgesByPoint);
            // Open ends reported by NakedNodeRule get no elevation computed for them, so they stay out of scope here
            // rather than failing coverage they cannot satisfy.
            foreach (NodeWrapper openEnd in NakedNodeRule.FilterReportableOpenEnds(context.OpenEndNodes, context))
            {
                if (openEnd?.OriginalPosition != null)
                {
                    // Marking the open end false overrides its graph class, so
                    // IsMeasurableCandidate rejects it even at a degree-one position.
                    measurablePoints[openEnd.OriginalPosition] = false;
                }
            }
            var graphDiagnostics = BuildGraphNodeDiagnostics(edgesByPoint);
            // Must run before the extend handler resolves elevations, since it rewrites the
            // endpoint nodes' AdjacentEdges that the extender reads; the graph buckets above were
            // built first, from the graph's own adjacency.
            PopulateLotLineOnlyAdjacency(lotLines);

            // The extension average limit is computed once and shared by the collect and extend
            // handlers, so both follow the same limit grading uses.
            var avgHandler = new ComputeExtensionAverageHandler(context.Elements, null);
            avgHandler.ExecuteAction();
            var collectHandler = new CollectExtensionDataHandler(context.Elements, null, false)
            {
                ExtensionAverageLimit = avgHandler.ExtensionAverageLimit
            };
            // Collection runs before any probe so ResolveElevationReadOnly sees extension data for
            // every lot line, not only the ones probed so far.
            collectHandler.ExecuteAction();

            var extendHandler = new ExtendAndGetElevationHandler(context.Elements, null, false)
            {
                ExtensionAverageLimit = avgHandler.ExtensionAverageLimit
            };
            // Built once from all lot lines; both the ownership skip below and the elevation probe
            // read the same index, so they agree on which endpoint belongs to which edge.
            var ownershipIndex = FullyEnclosedEndpointIndex.Build(lotLines);
            double limitOfGradeTolerance = DocumentManager.ClosedRingEqualPointTolerance;

            bool truncated = false;
            int probed = 0, skippedOutsideGrade = 0, skippedExcludedZone = 0, skippedOwnedElsewhere = 0;
            foreach (EdgeWrapperBase edge in lotLines)
            {
                // Once the defect cap is hit, remaining edges are not probed at all, so the
                // summary counts cover only the edges visited.
                if (truncated) break;

                foreach (bool isStart in TrueThenFalse)
                {
                    Point3dWrapper position = isStart ? edge.StartPoint : edge.EndPoint;
                    // Only endpoints in the graph's measurable candidate set are probed.
                    if (position == null || !IsMeasurableCandidate(position, measurablePoints))
                    {
                        continue;
                    }

                    // Counted before the zone and ownership skips, so probed equals those skips
                    // plus the endpoints actually resolved.
                    probed++;
                    // When the gate is unavailable this test is bypassed and every candidate
                    // inside no exclusion zone is resolved; the warning added earlier records
                    // that.
                    if (limitOfGradeAvailable && !LimitOfGradeGate.IsInsideAny(limitOfGradeRings, position.X, position.Y, limitOfGradeTolerance))
                    {
                        skippedOutsideGrade++;
                        continue;
                    }

                    if (context.ExclusionZones.Contains(position.X, position.Y))
                    {
                        skippedExcludedZone++;
                        continue;
                    }

                    // An endpoint whose elevation is owned by another edge's measurement is not judged here.
                    NodeWrapper endpointNode = isStart ? edge.StartNode : edge.EndNode;
                    if (endpointNode != null && ElevationErrorHandler.IsEndpointOwnedElsewhere(endpointNode, ownershipIndex))
                    {
                        skippedOwnedElsewhere++;
                        continue;
                    }

                    ExtendAndGetElevationHandler.ReadOnlyElevationResult result;
                    try
                    {
                        result = extendHandler.ResolveElevationReadOnly(edge, isStart, surfaceId.Value, ownershipIndex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("LotLineSurfaceCoverageRule.Probe", $"Elevation probe failed: {edge.HandleId}", ex);
                        // A probe that throws is logged and neither flagged nor counted as a
                        // defect, so an exception never fails the check by itself.
                        continue;
                    }

                    // Unresolved is the only verdict that means the endpoint does not drape on the surface.
                    if (result.Outcome != ExtendAndGetElevationHandler.ReadOnlyElevationOutcome.Unresolved)
                    {
                        continue;
                    }

                    // The cap is checked only when a defect is about to be added, so exactly
                    // MaxDefects are kept and truncated means at least one more miss existed.
                    if (defects.Count >= MaxDefects)
                    {
                        truncated = true;
                        break;
                    }

                    // A miss on a position absent from the graph leaves the diagnostic null, which
                    // the log renders as NOT FOUND IN GRAPH.
                    graphDiagnostics.TryGetValue(position, out string graphNodeDiagnostic);
                    _logger.LogWarning($"PreFileCheck.Diag | LotLineSurfaceCoverageRule flagging {edge.HandleId} {(isStart ? "start" : "end")} reason={result.Reason ?? "(none)"} graphNode=[{graphNodeDiagnostic ?? "NOT FOUND IN GRAPH"}]");

                    defects.Add(new PreFileCheckDefect
                    {
                        RuleId = RuleId,
                        Severity = Severity,
                        Handle = edge.HandleId,
                        X = position.X,
                        Y = position.Y,
                        Message = PreFileCheckDefectMessages.LotLineOutsideSurface(result.FailureText),
                        ErrorType = GradingErrorType.LotLineOutsideSurface,
                        LayerName = LayerManager.LOTLINE_JSON_NAME
                    });
                }
            }

            _logger.LogWarning(
                $"PreFileCheck.Diag | LotLineSurfaceCoverageRule lotLines={lotLines.Count} measurableEndpoints={probed} outsideGrade={skippedOutsideGrade} insideExclusion={skippedExcludedZone} ownedElsewhere={skippedOwnedElsewhere} defects={defects.Count} truncated={truncated}");

            return defects;
        }

        /// <summary>
        /// Regroups the graph's adjacency list by tolerance-equal position, merging the edges of every node that shares
        /// a position into one bucket without duplicates.
        /// </summary>
        private static Dictionary<Point3dWrapper, List<EdgeWrapperBase>> GroupGraphEdgesByPoint(GraphWrapper graph)
        {
            // Positions within the graph tolerance collapse to one key, so two nodes at the same
            // point count as one degree; for example two nodes each with one edge at that point
            // give degree 2, not two degree-one ends.
            var byPoint = new Dictionary<Point3dWrapper, List<EdgeWrapperBase>>(new CustomPoint3dComparer(graph?.GlobalTolerance ?? DocumentManager.GlobalEqualPointTolerance, true));
            Dictionary<NodeWrapper, List<EdgeWrapperBase>> graphAdjacency = graph?.AdjacencyList;
            if (graphAdjacency == null)
            {
                return byPoint;
            }

            foreach (KeyValuePair<NodeWrapper, List<EdgeWrapperBase>> entry in graphAdjacency)
            {
                if (entry.Key?.OriginalPosition is not Point3dWrapper position)
                {
                    continue;
                }

                if (!byPoint.TryGetValue(position, out List<EdgeWrapperBase> merged))
                {
                    merged = new List<EdgeWrapperBase>();
                    byPoint[position] = merged;
                }

                foreach (EdgeWrapperBase edge in entry.Value ?? new List<EdgeWrapperBase>())
                {
                    // Contains uses the edge list's equality, so an edge listed under two
                    // coincident nodes counts once toward the degree.
                    if (edge != null && !merged.Contains(edge))
                    {
                        merged.Add(edge);
                    }
                }
            }

            return byPoint;
        }

        /// <summary>
        /// The measurable candidate set: the graph's 1x1 (degree == 1) and 3x1 (at least one edge off a non-qualifying
        /// layer) endpoint classes.
        /// </summary>
        private static Dictionary<Point3dWrapper, bool> BuildMeasurableCandidatePoints(Dictionary<Point3dWrapper, List<EdgeWrapperBase>> edgesByPoint)
        {
            // Reusing the grouping comparer keeps lookups here tolerance-equal to the grouping
            // keys.
            var verifiablePoints = new Dictionary<Point3dWrapper, bool>(edgesByPoint.Comparer);
            foreach (KeyValuePair<Point3dWrapper, List<EdgeWrapperBase>> group in edgesByPoint)
            {
                var edges = group.Value;
                bool isDegreeOne = edges.Count == 1;
                // Any single edge from a layer outside the three non-qualifying layers makes the
                // point a candidate; a null layer name is treated as empty and therefore
                // qualifies.
                bool isThreeByOne = edges.Any(e => e != null && !NonQualifyingNeighbourLayers.Contains(e.JsonLayerName ?? string.Empty));
                verifiablePoints[group.Key] = isDegreeOne || isThreeByOne;
            }
            return verifiablePoints;
        }

        /// <summary>
        /// A position is a measurable candidate when its own graph class is measurable.
        /// </summary>
        private static bool IsMeasurableCandidate(Point3dWrapper position, Dictionary<Point3dWrapper, bool> measurablePoints)
        {
            if (position == null)
            {
                return false;
            }

            if (measurablePoints.TryGetValue(position, out bool isOwnMeasurable) && isOwnMeasurable)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Renders, per grouped position, the edges touching it — so an unresolved miss can show which graph node the
        /// endpoint resolved to and how many edges share it.
        /// </summary>
        private static Dictionary<Point3dWrapper, string> BuildGraphNodeDiagnostics(Dictionary<Point3dWrapper, List<EdgeWrapperBase>> edgesByPoint)
        {
            var diagnostics = new Dictionary<Point3dWrapper, string>(edgesByPoint.Comparer);
            foreach (KeyValuePair<Point3dWrapper, List<EdgeWrapperBase>> group in edgesByPoint)
            {
                var edges = group.Value;
                string layers = string.Join(", ", edges.Select(e => $"{e?.JsonLayerName ?? "?"} {e?.HandleId ?? "?"}"));
                diagnostics[group.Key] = $"degree={edges.Count} [{layers}]";
            }
            return diagnostics;
        }

        /// <summary>
        /// Replaces each lot line's own StartNode/EndNode AdjacentEdges with the value-equal lot-line-only set for its
        /// endpoint position, so the elevation extender reads the lot-line neighbours that the skipped grading stages
        /// would otherwise have supplied. Only the node adjacency is written; no drawing objects are touched.
        /// </summary>
        private static void PopulateLotLineOnlyAdjacency(List<EdgeWrapperBase> lotLines)
        {
            // Uses the global tolerance rather than the graph's, so lot-line buckets can merge
            // differently from the graph grouping when the two tolerances differ.
            var buckets = new Dictionary<Point3dWrapper, List<EdgeWrapperBase>>(new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, true));
            void Bucket(Point3dWrapper point, EdgeWrapperBase edge)
            {
                if (point == null) return;
                if (!buckets.TryGetValue(point, out var list)) { list = new List<EdgeWrapperBase>(); buckets[point] = list; }
                list.Add(edge);
            }
            // Every edge is bucketed at both ends before any node is rewritten, so each node
            // receives the complete lot-line set for its position, including itself.
            foreach (var edge in lotLines) { Bucket(edge.StartPoint, edge); Bucket(edge.EndPoint, edge); }
            foreach (var edge in lotLines)
            {
                if (edge.StartPoint != null && buckets.TryGetValue(edge.StartPoint, out var startBucket) && edge.StartNode != null)
                    edge.StartNode.AdjacentEdges = startBucket; // lot-line-only, containing the edge
                if (edge.EndPoint != null && buckets.TryGetValue(edge.EndPoint, out var endBucket) && edge.EndNode != null)
                    edge.EndNode.AdjacentEdges = endBucket;
            }
        }
    }
}
