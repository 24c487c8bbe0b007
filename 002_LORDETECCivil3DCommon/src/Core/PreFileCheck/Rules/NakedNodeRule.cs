/*
 * Reports each open end of a right-of-way or lot-line curve as a hard defect, naming a partner
 * curve it likely should meet. Detect needs an open top transaction and builds a spatial lookup
 * over the collected edges once. For each reportable open end it asks BuildDefect for the closest
 * reportable hang among nearby candidates, falling back to the nearest curve in plan. Results are
 * de-duplicated by handle and rounded position and capped at MaxDefects. FilterReportableOpenEnds
 * applies the same eligibility test as Detect without building defects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers.Nodes;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Services;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    /// <summary>
    /// Reports open ends on the right-of-way and lot-line layers, with the nearest hang partner
    /// where one can be found.
    /// </summary>
    public sealed class NakedNodeRule : IPreFileCheckRule
    {
        /// <summary>
        /// Hard cap on reported defects; Detect stops taking nodes once this many have been kept.
        /// </summary>
        private const int MaxDefects = 500;
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        public string RuleId => "naked-node";

        /// <summary>
        /// Only layers listed here are checked, and each maps to the error type written on its
        /// defects; the comparer makes the layer match case-insensitive.
        /// </summary>
        private static readonly Dictionary<string, GradingErrorType> MonitoredLayers =
            new Dictionary<string, GradingErrorType>(StringComparer.OrdinalIgnoreCase)
            {
                [LayerManager.RIGHT_OF_WAY_JSON_NAME] = GradingErrorType.RightOfWayOpenEnd,
                [LayerManager.LOTLINE_JSON_NAME] = GradingErrorType.LotLineOpenEnd
            };

        public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

        public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            if (context?.OpenEndNodes == null || context.Elements == null) return defects;

            // Candidate curves are opened through this transaction, so the rule cannot run without
            // one.
            Transaction activeTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (activeTransaction == null)
            {
                _logger.LogWarning("PreFileCheck.Diag | NakedNodeRule skipped — no open transaction");
                return defects;
            }

            // The equal-point tolerance is passed to BuildDefect as the minimum extension, while
            // the largest flaggable issue length bounds both the spatial lookup and the candidate
            // search.
            double searchWindow = DocumentManager.CurveProjectionEqualPointTolerance;
            double maxExtension = DocumentManager.MaxIssueLengthToFlag;
            // Edges with an invalid or null ObjectId are left out because candidate curves are
            // opened by id.
            var allEdges = PreFileCheckCollectedEdges.All(context.Elements).OfType<EdgeWrapperBase>()
                .Where(e => e.ObjectId.IsValid && !e.ObjectId.IsNull).ToList();
            var spatialService = new SpatialIndexService();
            var spatialLookup = spatialService.CreateSpatialLookup(allEdges, activeTransaction, maxExtension);
            var seenDefects = new HashSet<string>(StringComparer.Ordinal);
            bool truncated = false;

            foreach (NodeWrapper node in context.OpenEndNodes)
            {
                // The limit is checked before each node, so truncated is set only when nodes
                // remain after 500 defects have been kept.
                if (defects.Count >= MaxDefects)
                {
                    truncated = true;
                    break;
                }
                if (!TryGetReportableOpenEnd(node, out EdgeWrapperBase edge, out Point3dWrapper position))
                    continue;
                PreFileCheckDefect defect = BuildDefect(edge, position, activeTransaction, spatialService,
                    spatialLookup, searchWindow, maxExtension);
                // Deduplicate by (Handle, X, Y) — two visible boxes at the same location are
                // a single hang event, not two distinct defects.
                string deduplicationKey = (defect.Handle ?? string.Empty) + "|" +
                    defect.X.ToString("F3", CultureInfo.InvariantCulture) + "," +
                    defect.Y.ToString("F3", CultureInfo.InvariantCulture);
                // Rounding to three decimals lets positions that differ by less than about 0.0005
                // share a key, and the invariant culture keeps the key independent of locale.
                if (seenDefects.Add(deduplicationKey)) defects.Add(defect);
            }
            if (truncated)
                _logger.LogWarning($"PreFileCheck.Diag | NakedNodeRule truncated at {MaxDefects} defects");
            _logger.LogWarning($"PreFileCheck.Diag | NakedNodeRule reported={defects.Count} fromOpenEnds={context.OpenEndNodes.Count}");
            return defects;
        }

        /// <summary>
        /// Returns the open ends that this rule would report on.
        /// </summary>
        public static IReadOnlyList<NodeWrapper> FilterReportableOpenEnds(
            IReadOnlyList<NodeWrapper> openEndNodes,
            PreFileCheckContext context)
        {
            var reportable = new List<NodeWrapper>();
            if (openEndNodes == null || context?.Elements == null) return reportable;
            foreach (NodeWrapper node in openEndNodes)
                if (TryGetReportableOpenEnd(node, out _, out _)) reportable.Add(node);
            return reportable;
        }

        private static bool TryGetReportableOpenEnd(
            NodeWrapper node,
            out EdgeWrapperBase edge,
            out Point3dWrapper position)
        {
            edge = null;
            position = null;
            var edges = node?.AdjacentEdges;
            // Only a node with exactly one adjacent edge counts as an open end here; a null list,
            // zero edges or several edges disqualify it.
            if (edges == null || edges.Count != 1) return false;
            EdgeWrapperBase candidate = edges[0];
            // A null layer name is looked up as an empty string, since a null dictionary key would
            // throw.
            if (candidate == null || !MonitoredLayers.ContainsKey(candidate.JsonLayerName ?? string.Empty)) return false;
            Point3dWrapper originalPosition = node.OriginalPosition;
            // Without an original position there is nowhere to place the defect, so the node is
            // skipped.
            if (originalPosition == null) return false;
            edge = candidate;
            position = originalPosition;
            return true;
        }

        private PreFileCheckDefect BuildDefect(EdgeWrapperBase edge, Point3dWrapper position,
            Transaction transaction, SpatialIndexService spatialService,
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            double minExtension, double maxExtension)
        {
            global::Dtos.PointDistanceError? best = null;
            EdgeWrapperBase bestPartner = null;
            foreach (EdgeWrapperBase candidate in spatialService.GetCandidateEdges(spatialLookup, edge, maxExtension, transaction))
            {
                // The edge itself is skipped both by reference and by handle, so a second wrapper
                // of the same object is not its own partner.
                if (candidate == null || ReferenceEquals(candidate, edge) ||
                    string.Equals(candidate.HandleId, edge.HandleId, StringComparison.Ordinal))
                    continue;

                global::Dtos.PointDistanceError? result;
                // A candidate whose hang test throws is skipped instead of failing the whole rule.
                try { result = HangingDetector.GetInvalidIntersectionNodesOptimized(edge, candidate, minExtension, maxExtension); }
                catch (Exception) { continue; }

                if (result == null || result.Value.ErrorType == NodeErrorType.None) continue;
                // Keep only hang distances the policy considers reportable.
                if (!HangDistancePolicy.IsReportable(
                        result.Value.Distance, maxExtension,
                        DocumentManager.CurveProjectionEqualPointTolerance, DocumentManager.MinIssueLengthToFlag, 1e-3))
                    continue;
                // Strict less-than keeps the first of equal distances in candidate order.
                if (best == null || result.Value.Distance < best.Value.Distance)
                {
                    best = result;
                    bestPartner = candidate;
                }
            }

            // Fallback — without a classified hang, the nearest candidate curve is reported as partner.
            double x = position.X;
            double y = position.Y;
            string partnerHandle = null;
            string message;
            if (best.HasValue)
            {
                // The defect moves to the hang's naked-node position, or else to the detected
                // point; it stays at the open end when both are null.
                Point3dWrapper hangPoint = best.Value.NakedNode?.OriginalPosition ?? best.Value.Point;
                if (hangPoint != null) { x = hangPoint.X; y = hangPoint.Y; }
                // The candidate's handle is preferred; the handle recorded in the hang result is
                // used only when bestPartner is null.
                partnerHandle = bestPartner?.HandleId ?? best.Value.TestingCurveHandleId;
                message = PreFileCheckDefectMessages.NakedNodeHang(edge.JsonLayerName, best.Value.Distance, bestPartner?.JsonLayerName, partnerHandle);
            }
            else
            {
                // In this case the message gives the plan distance to the nearest candidate curve
                // rather than a classified hang distance.
                var partner = FindNearestCandidateDistance(edge, position, transaction, spatialService, spatialLookup, maxExtension);
                partnerHandle = partner?.Value?.HandleId;
                message = partner.HasValue
                    ? PreFileCheckDefectMessages.NakedNodeHang(edge.JsonLayerName, partner.Value.Key, partner.Value.Value?.JsonLayerName, partnerHandle)
                    : PreFileCheckDefectMessages.NakedNodeNoPartner(edge.JsonLayerName, maxExtension);
            }

            // The indexer lookup for ErrorType cannot miss, because TryGetReportableOpenEnd
            // admitted only edges whose layer is a key.
            return new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = Severity,
                Handle = edge.HandleId,
                X = x, Y = y,
                Message = message,
                ErrorType = MonitoredLayers[edge.JsonLayerName],
                LayerName = edge.JsonLayerName,
                PartnerHandle = partnerHandle
            };
        }

        private static KeyValuePair<double, EdgeWrapperBase>? FindNearestCandidateDistance(
            EdgeWrapperBase edge, Point3dWrapper position, Transaction transaction,
            SpatialIndexService service, Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> lookup,
            double maxExtension)
        {
            // The open end is flattened to Z = 0 so distances compare plan positions only.
            var endPoint = new Point3d(position.X, position.Y, 0.0);
            // maxExtension is used only in the candidate query; the measured distance itself is
            // not compared against it.
            double nearestDistance = double.MaxValue;
            EdgeWrapperBase nearestPartner = null;
            foreach (EdgeWrapperBase candidate in service.GetCandidateEdges(lookup, edge, maxExtension, transaction))
            {
                if (candidate == null || ReferenceEquals(candidate, edge) ||
                    string.Equals(candidate.HandleId, edge.HandleId, StringComparison.Ordinal))
                    continue;
                // Any failure opening a candidate or projecting onto it skips that candidate
                // silently.
                try
                {
                    var curve = transaction.GetObject(candidate.ObjectId, OpenMode.ForRead) as Curve;
                    if (curve == null) continue;
                    // Projecting along Z finds the nearest point in plan; passing false keeps it on
                    // the curve itself, without extending it.
                    var nearestPoint = curve.GetClosestPointTo(endPoint, Vector3d.ZAxis, false);
                    // The closest point is flattened too, so differences in elevation do not add
                    // to the distance.
                    double distance = new Point3d(nearestPoint.X, nearestPoint.Y, 0.0).DistanceTo(endPoint);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestPartner = candidate;
                    }
                }
                catch (Exception)
                { }
            }
            // Null when no candidate produced a distance, which sends BuildDefect to the
            // no-partner message.
            return nearestPartner == null ? default(KeyValuePair<double, EdgeWrapperBase>?) : new KeyValuePair<double, EdgeWrapperBase>(nearestDistance, nearestPartner);
        }
    }
}
