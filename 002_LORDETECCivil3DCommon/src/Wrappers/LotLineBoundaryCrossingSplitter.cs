using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Finds where lot lines cross the boundaries (grading limit, pond top of bank, exclusion
    /// areas), records each crossing on the lot line with the boundary's elevation there
    /// (interpolated between the boundary's nodes), and, where the crossing is a node of the lot
    /// line, gives that node the boundary's elevation when it has none. The lot lines are split
    /// at the boundaries beforehand (ProcessSplits); a crossing that is not at a lot-line node is
    /// counted as not on the wrapper and left for the trimmer's midpoint test.
    /// </summary>
    public static class LotLineBoundaryCrossingSplitter
    {
        public sealed class Result
        {
            public int Crossings { get; set; }
            public int LotLineNodesInserted { get; set; }
            public int LotLineNodesInsertedOnArcs { get; set; }
            public int BoundaryNodesInserted { get; set; }
            public int AlreadyANode { get; set; }
            public int SplitRefusedOnSubEdge { get; set; }
            public int CrossingsNotOnWrapper { get; set; }
            public int RefusedOnProtectedContainer { get; set; }
            public int BoundaryPiPointsInserted { get; set; }
            public int BoundaryPiPointsAlreadyPresent { get; set; }
            public int BoundariesWithoutFeatureLine { get; set; }
            public int BoundaryElevationDisagreements { get; set; }
            public int CrossingsWithoutElevation { get; set; }
            public int IntersectionsRecordedOnLotLines { get; set; }
            public int BoundaryChainsRedraped { get; set; }
            public int BoundaryNodesFromRedrape { get; set; }
            public int BoundaryCrossingsMissingAfterRedrape { get; set; }
            public int BoundariesWithZeroElevationVertex { get; set; }
            public int BoundaryZeroElevationVertices { get; set; }
            public int BoundaryPiPointsInsertedAtZero { get; set; }
            public int BoundaryPiPointsLandedAtZero { get; set; }
            public int BoundaryPiPointsWithElevationDrift { get; set; }
            public int BoundaryPiPointsElevationRepaired { get; set; }
            public int BoundaryPiPointsElevationRepairFailed { get; set; }
            public int BoundaryPiPointsNotLanded { get; set; }
            public List<string> Detail { get; } = new List<string>();
            public List<string> BoundaryElevationAudit { get; } = new List<string>();
            public List<string> InsertedPiPointDetail { get; } = new List<string>();
            public List<string> ElevationDisagreementDetail { get; } = new List<string>();
        }

        private enum BoundaryKind { LimitOfGrade, PondTopOfBank, LimitOfExclusion }

        public static Result Run(BlockLotElements blockLotElements)
        {
            var result = new Result();
            var lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
            if (lotLines == null || lotLines.Count == 0) return result;

            double tolerance = Math.Max(DocumentManager.GlobalEqualPointTolerance, 1e-6);
            foreach (var (kind, boundary) in Boundaries(blockLotElements))
            {
                if (boundary.FeatureLineObjectId == null || boundary.FeatureLineObjectId.Value.IsNull)
                    result.BoundariesWithoutFeatureLine++;
                int zeroVertices = (boundary.Nodes ?? new List<NodeWrapper>()).Count(n => !NodeElevationResolver.TryGetResolvedElevation(n, out _));
                if (zeroVertices > 0)
                {
                    result.BoundariesWithZeroElevationVertex++;
                    result.BoundaryZeroElevationVertices += zeroVertices;
                }

                foreach (var lotLine in lotLines)
                {
                    foreach (Point3d crossing in Crossings(lotLine, boundary))
                    {
                        result.Crossings++;
                        bool hasElevation = TryBoundaryElevation(boundary, crossing, out double elevation);
                        if (!hasElevation) result.CrossingsWithoutElevation++;

                        Record(lotLine, kind, new BoundaryIntersectionInfo
                        {
                            BoundaryHandle = boundary.HandleId ?? string.Empty,
                            BoundaryFeatureLineHandle = boundary.FeatureLineObjectId?.Handle.ToString() ?? string.Empty,
                            Intersection = new Point3dWrapper(crossing.X, crossing.Y, hasElevation ? elevation : crossing.Z),
                            IntersectionElevation = hasElevation ? elevation : 0,
                            HasElevation = hasElevation
                        });
                        result.IntersectionsRecordedOnLotLines++;

                        NodeWrapper node = NodeAt(lotLine, crossing, tolerance);
                        if (node == null)
                        {
                            result.CrossingsNotOnWrapper++;
                            result.Detail.Add($"{lotLine.HandleId}x{boundary.HandleId}@{crossing.X:0.###},{crossing.Y:0.###}");
                            continue;
                        }

                        result.AlreadyANode++;
                        if (!hasElevation) continue;
                        if (NodeElevationResolver.TryGetResolvedElevation(node, out double existing))
                        {
                            if (Math.Abs(existing - elevation) > ElevationResolutionPolicy.ElevationTolerance)
                            {
                                result.BoundaryElevationDisagreements++;
                                result.ElevationDisagreementDetail.Add($"{lotLine.HandleId}: node {existing:0.###} vs {kind} {boundary.HandleId} {elevation:0.###}");
                            }
                        }
                        else
                        {
                            node.Elevation = elevation;
                            node.OriginalPosition.Z = elevation;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>One line per boundary node still without an elevation at the end of the 3D work.</summary>
        public static IEnumerable<string> AuditBoundaryElevationsFinal(BlockLotElements blockLotElements)
        {
            foreach (var (kind, boundary) in Boundaries(blockLotElements))
            {
                foreach (var node in boundary.Nodes ?? new List<NodeWrapper>())
                {
                    if (node?.OriginalPosition == null || NodeElevationResolver.TryGetResolvedElevation(node, out _)) continue;
                    yield return $"{kind} {boundary.HandleId}: vertex ({node.OriginalPosition.X:0.###}, {node.OriginalPosition.Y:0.###}) has no elevation";
                }
            }
        }

        private static IEnumerable<(BoundaryKind, EdgeWrapperBase)> Boundaries(BlockLotElements elements)
        {
            if (elements == null) yield break;
            foreach (var e in (elements.LimitOfGrades?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>()) yield return (BoundaryKind.LimitOfGrade, e);
            foreach (var e in (elements.PondTopOfBanks?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>()) yield return (BoundaryKind.PondTopOfBank, e);
            foreach (var e in (elements.LimitOfExclusions?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>()) yield return (BoundaryKind.LimitOfExclusion, e);
        }

        private static List<Point3d> Crossings(EdgeWrapperBase lotLine, EdgeWrapperBase boundary)
        {
            var points = new List<Point3d>();
            if (lotLine.Curve == null || boundary.Curve == null) return points;
            try
            {
                var found = new Point3dCollection();
                lotLine.Curve.IntersectWith(boundary.Curve, Intersect.OnBothOperands, found, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in found) points.Add(p);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // A pair the host cannot intersect has no crossing here.
            }
            return points;
        }

        private static void Record(EdgeWrapperBase lotLine, BoundaryKind kind, BoundaryIntersectionInfo info)
        {
            switch (kind)
            {
                case BoundaryKind.LimitOfGrade:
                    (lotLine.LimitOfGradeIntersectionInfo ??= new List<BoundaryIntersectionInfo>()).Add(info);
                    break;
                case BoundaryKind.PondTopOfBank:
                    (lotLine.PondTopOfBankIntersectionInfo ??= new List<BoundaryIntersectionInfo>()).Add(info);
                    break;
                default:
                    (lotLine.LimitOfExclusionIntersectionInfo ??= new List<BoundaryIntersectionInfo>()).Add(info);
                    break;
            }
        }

        private static NodeWrapper NodeAt(EdgeWrapperBase lotLine, Point3d point, double tolerance)
        {
            foreach (var node in new[] { lotLine.StartNode, lotLine.EndNode })
            {
                var p = node?.OriginalPosition;
                if (p == null) continue;
                double dx = p.X - point.X, dy = p.Y - point.Y;
                if (dx * dx + dy * dy <= tolerance * tolerance) return node;
            }
            return null;
        }

        /// <summary>The boundary's elevation at a plan point: linear between the two nodes of the nearest node-to-node span.</summary>
        private static bool TryBoundaryElevation(EdgeWrapperBase boundary, Point3d point, out double elevation)
        {
            elevation = 0;
            var nodes = (boundary.Nodes ?? new List<NodeWrapper>()).Where(n => n?.OriginalPosition != null).ToList();
            double best = double.MaxValue;
            bool found = false;
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                Point3dWrapper a = nodes[i].OriginalPosition, b = nodes[i + 1].OriginalPosition;
                double vx = b.X - a.X, vy = b.Y - a.Y, lengthSquared = vx * vx + vy * vy;
                double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * vx + (point.Y - a.Y) * vy) / lengthSquared));
                double dx = a.X + t * vx - point.X, dy = a.Y + t * vy - point.Y;
                double distance = dx * dx + dy * dy;
                if (distance >= best) continue;
                if (!NodeElevationResolver.TryGetResolvedElevation(nodes[i], out double za)
                    || !NodeElevationResolver.TryGetResolvedElevation(nodes[i + 1], out double zb)) continue;
                best = distance;
                elevation = za + (zb - za) * t;
                found = true;
            }
            return found;
        }
    }
}
