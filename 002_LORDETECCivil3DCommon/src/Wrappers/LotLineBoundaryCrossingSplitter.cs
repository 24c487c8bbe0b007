/*
 * Works through the boundaries one at a time, limits of grade first, then pond tops of bank, then
 * limits of exclusion. For each boundary it intersects every lot line with it in plan, gives each
 * crossing the boundary's elevation interpolated from its node chain, records the crossing on the
 * lot line and splits the lot line there. The crossings gathered from all lot lines then go back
 * to the boundary: as PI points on its feature line followed by a redrape of its nodes, or as
 * nodes inserted straight into its chain when it has no feature line. Outcomes are tallied in one
 * Result rather than stopping the run. Boundaries without a cached polyline are read through the
 * document's top transaction, so crossings for them are found only while such a transaction is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Finds where lot lines cross the boundaries (grading limit, pond top of bank, exclusion
    /// areas), records each crossing on the lot line with the boundary's elevation there
    /// (interpolated between the boundary's nodes), and gives every crossing a node on both sides:
    /// the lot line is split there (<see cref="EdgeCrossingNodeInserter"/>), its node carrying the
    /// boundary's elevation; a boundary with a feature line gets a PI point there and its node
    /// chain is redraped over the feature line, one without gets the node in its chain.
    /// </summary>
    public static class LotLineBoundaryCrossingSplitter
    {
        /// <summary>
        /// Totals accumulate over every boundary and lot line of one Run; the string lists hold one
        /// readable line per reported case.
        /// </summary>
        public sealed class Result
        {
            public int Crossings { get; set; }
            public int LotLineNodesInserted { get; set; }
            public int LotLineNodesInsertedOnArcs { get; set; }
            public int BoundaryNodesInserted { get; set; }
            /// <summary>
            /// Crossings where the lot line already had a node, as reported by
            /// EdgeCrossingNodeInserter.
            /// </summary>
            public int AlreadyANode { get; set; }
            public int SplitRefusedOnSubEdge { get; set; }
            /// <summary>
            /// Crossings the inserter found not to lie on the lot line (its NotOnEdge count).
            /// </summary>
            public int CrossingsNotOnWrapper { get; set; }
            public int RefusedOnProtectedContainer { get; set; }
            public int BoundaryPiPointsInserted { get; set; }
            public int BoundaryPiPointsAlreadyPresent { get; set; }
            public int BoundariesWithoutFeatureLine { get; set; }
            /// <summary>
            /// Existing lot-line nodes at a crossing whose resolved elevation differs from the
            /// boundary's by more than the elevation tolerance.
            /// </summary>
            public int BoundaryElevationDisagreements { get; set; }
            public int CrossingsWithoutElevation { get; set; }
            public int IntersectionsRecordedOnLotLines { get; set; }
            public int BoundaryChainsRedraped { get; set; }
            public int BoundaryNodesFromRedrape { get; set; }
            /// <summary>
            /// Crossings with no boundary node within plan tolerance after the feature-line
            /// redrape.
            /// </summary>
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

        /// <summary>
        /// Decides which intersection list on the lot line receives a record, and labels the audit
        /// and detail lines.
        /// </summary>
        private enum BoundaryKind { LimitOfGrade, PondTopOfBank, LimitOfExclusion }

        /// <summary>
        /// Returns an empty Result without looking at any boundary when there are no lot lines;
        /// only lot lines that are edge wrappers are used.
        /// </summary>
        public static Result Run(BlockLotElements blockLotElements)
        {
            var result = new Result();
            var lotLines = blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
            if (lotLines == null || lotLines.Count == 0) return result;

            // Floors the tolerance so a zero document tolerance still matches points; for example,
            // 0 becomes 1e-6.
            double tolerance = Math.Max(DocumentManager.GlobalEqualPointTolerance, 1e-6);
            foreach (var (kind, boundary) in Boundaries(blockLotElements))
            {
                // Chooses the path taken at the end of this boundary: PI points plus redrape, or
                // direct node insertion.
                bool hasFeatureLine = boundary.FeatureLineObjectId != null && !boundary.FeatureLineObjectId.Value.IsNull;
                if (!hasFeatureLine)
                    result.BoundariesWithoutFeatureLine++;
                // Nodes whose elevation does not resolve are counted as zero-elevation vertices,
                // and the boundary gets one audit line with their count.
                int zeroVertices = (boundary.Nodes ?? new List<NodeWrapper>()).Count(n => !NodeElevationResolver.TryGetResolvedElevation(n, out _));
                if (zeroVertices > 0)
                {
                    result.BoundariesWithZeroElevationVertex++;
                    result.BoundaryZeroElevationVertices += zeroVertices;
                    result.BoundaryElevationAudit.Add($"{kind} {boundary.HandleId}: {zeroVertices} vertices without elevation");
                }

                // Gathers this boundary's crossings from all lot lines. Each entry is a separate
                // wrapper with the same coordinates, so it shares no object with the lot line's
                // list.
                var onBoundary = new List<Point3dWrapper>();
                foreach (var lotLine in lotLines)
                {
                    var points = new List<Point3dWrapper>();
                    foreach (Point3d crossing in Crossings(lotLine, boundary))
                    {
                        result.Crossings++;
                        // Without two elevated boundary nodes around the crossing the point is
                        // kept at Z 0 and counted as lacking elevation.
                        bool hasElevation = TryBoundaryElevation(boundary, crossing, out double elevation);
                        if (!hasElevation) result.CrossingsWithoutElevation++;
                        // Without the boundary's elevation the node is left unresolved (0).
                        var point = new Point3dWrapper(crossing.X, crossing.Y, hasElevation ? elevation : 0);

                        // Null boundary handles become empty strings, as does the feature-line
                        // handle for a boundary without one.
                        Record(lotLine, kind, new BoundaryIntersectionInfo
                        {
                            BoundaryHandle = boundary.HandleId ?? string.Empty,
                            BoundaryFeatureLineHandle = boundary.FeatureLineObjectId?.Handle.ToString() ?? string.Empty,
                            Intersection = point,
                            IntersectionElevation = point.Z,
                            HasElevation = hasElevation
                        });
                        result.IntersectionsRecordedOnLotLines++;
                        // Disagreements are checked only when the boundary supplied an elevation;
                        // otherwise there is nothing to compare.
                        if (hasElevation) NoteDisagreement(lotLine, kind, boundary, point, tolerance, result);
                        points.Add(point);
                        onBoundary.Add(new Point3dWrapper(point.X, point.Y, point.Z));
                    }

                    // The lot line is split at each crossing; the node there takes the boundary's
                    // elevation (a node already there is stamped with it).
                    var outcome = EdgeCrossingNodeInserter.Insert(lotLine, points, tolerance, cutEndStubs: true);
                    // The inserter is called even when this lot line has no crossings; its counts
                    // are summed across all lot lines.
                    result.LotLineNodesInserted += outcome.Inserted;
                    result.LotLineNodesInsertedOnArcs += outcome.InsertedOnArcSubEdge;
                    result.AlreadyANode += outcome.AlreadyPresent;
                    result.SplitRefusedOnSubEdge += outcome.SplitRefusedOnSubEdge;
                    result.RefusedOnProtectedContainer += outcome.RefusedOnProtectedContainer;
                    result.CrossingsNotOnWrapper += outcome.NotOnEdge;
                    // The missing count is crossings minus inserted minus already present. For
                    // example, 3 crossings with 1 inserted and 1 already a node gives "1 of 3".
                    if (outcome.NotOnEdge + outcome.SplitRefusedOnSubEdge + outcome.RefusedOnProtectedContainer > 0)
                        result.Detail.Add($"{lotLine.HandleId}x{boundary.HandleId}: {points.Count - outcome.Inserted - outcome.AlreadyPresent} of {points.Count} crossings without a node");
                }

                // A boundary no lot line crosses is left unchanged.
                if (onBoundary.Count == 0) continue;
                if (hasFeatureLine)
                {
                    PushPiPoints(boundary, onBoundary, tolerance, result);
                }
                else
                {
                    // The boundary gets its nodes directly, with end-stub cutting off, unlike the
                    // lot-line call; only the inserted and protected-container counts are tallied.
                    var outcome = EdgeCrossingNodeInserter.Insert(boundary, onBoundary, tolerance, cutEndStubs: false);
                    result.BoundaryNodesInserted += outcome.Inserted;
                    result.RefusedOnProtectedContainer += outcome.RefusedOnProtectedContainer;
                }
            }
            return result;
        }

        /// <summary>A node already at the crossing whose own elevation is not the boundary's is reported (the boundary's wins).</summary>
        private static void NoteDisagreement(EdgeWrapperBase lotLine, BoundaryKind kind, EdgeWrapperBase boundary, Point3dWrapper point, double tolerance, Result result)
        {
            // Only the first node within plan tolerance of the crossing is examined, and the
            // method returns after it whether it agrees, disagrees or has no elevation. For
            // example, if ElevationTolerance were 0.01, a node at 101.20 against a crossing at
            // 101.05 would be reported.
            foreach (var node in lotLine.Nodes ?? new List<NodeWrapper>())
            {
                if (node?.OriginalPosition == null || PlanDistance(node.OriginalPosition, point) > tolerance) continue;
                if (NodeElevationResolver.TryGetResolvedElevation(node, out double existing)
                    && Math.Abs(existing - point.Z) > ElevationResolutionPolicy.ElevationTolerance)
                {
                    result.BoundaryElevationDisagreements++;
                    result.ElevationDisagreementDetail.Add($"{lotLine.HandleId}: node {existing:0.###} vs {kind} {boundary.HandleId} {point.Z:0.###}");
                }
                return;
            }
        }

        /// <summary>
        /// Gives the boundary's feature line a PI point at each crossing, at the crossing's
        /// elevation, reads back where and at what elevation it landed (setting it again when it
        /// drifted), and redrapes the boundary's node chain over the feature line's points, so the
        /// boundary has a node at each crossing too.
        /// </summary>
        private static void PushPiPoints(EdgeWrapperBase boundary, List<Point3dWrapper> crossings, double tolerance, Result result)
        {
            // One transaction per boundary covers every PI insertion, elevation repair and the
            // redrape, and they are completed together at the end; the early return below skips
            // Complete.
            using (var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(LotLineBoundaryCrossingSplitter)))
            {
                // If the id does not open as a feature line, the boundary is neither changed nor
                // counted.
                if (!(context.Transaction?.GetObject(boundary.FeatureLineObjectId.Value, OpenMode.ForWrite) is FeatureLine line)) return;
                foreach (var crossing in crossings)
                {
                    // Any non-critical exception from InsertPIPoint is counted as an existing
                    // vertex and that crossing is skipped.
                    try
                    {
                        line.InsertPIPoint(new Point3d(crossing.X, crossing.Y, crossing.Z));
                    }
                    catch (System.Exception ex) when (!ex.IsCriticalException())
                    {
                        // A vertex is already there.
                        result.BoundaryPiPointsAlreadyPresent++;
                        continue;
                    }
                    result.BoundaryPiPointsInserted++;
                    // A crossing without elevation is still inserted and listed, but its landed
                    // elevation is not checked.
                    bool atZero = !ElevationResolutionPolicy.HasResolvedElevation(crossing.Z);
                    if (atZero) result.BoundaryPiPointsInsertedAtZero++;
                    result.InsertedPiPointDetail.Add($"{boundary.HandleId}@{crossing.X:0.###},{crossing.Y:0.###},{crossing.Z:0.###}");

                    // A PI point that cannot be found again within plan tolerance is counted as
                    // not landed and skipped.
                    int index = IndexAt(line, crossing, tolerance);
                    if (index < 0)
                    {
                        result.BoundaryPiPointsNotLanded++;
                        continue;
                    }
                    // Reads the Z the feature line actually stored. For example, a crossing at
                    // 100.50 that landed at 100.00 counts as drift and is set again; the value is
                    // then re-read to decide repaired or failed.
                    double landed = line.GetPoints(FeatureLinePointType.AllPoints)[index].Z;
                    if (atZero || Math.Abs(landed - crossing.Z) <= ElevationResolutionPolicy.ElevationTolerance) continue;
                    result.BoundaryPiPointsWithElevationDrift++;
                    // Counted in addition to the drift when the stored elevation is not a resolved
                    // one.
                    if (!ElevationResolutionPolicy.HasResolvedElevation(landed)) result.BoundaryPiPointsLandedAtZero++;
                    line.SetPointElevation(index, crossing.Z);
                    if (Math.Abs(line.GetPoints(FeatureLinePointType.AllPoints)[index].Z - crossing.Z) <= ElevationResolutionPolicy.ElevationTolerance)
                        result.BoundaryPiPointsElevationRepaired++;
                    else
                        result.BoundaryPiPointsElevationRepairFailed++;
                }

                // New nodes are the growth of the chain across the redrape, floored at 0 if the
                // chain got shorter.
                int before = boundary.Nodes?.Count ?? 0;
                boundary.AddNodesToEdgeFromExistingFeatureLine(line);
                result.BoundaryChainsRedraped++;
                result.BoundaryNodesFromRedrape += Math.Max(0, (boundary.Nodes?.Count ?? 0) - before);
                // After the redrape, each crossing with no boundary node within plan tolerance is
                // counted as missing.
                result.BoundaryCrossingsMissingAfterRedrape += crossings.Count(c => !(boundary.Nodes ?? new List<NodeWrapper>())
                    .Any(n => n?.OriginalPosition != null && PlanDistance(n.OriginalPosition, c) <= tolerance));
                context.Complete();
            }
        }

        /// <summary>
        /// Searches all feature-line points, PI and elevation points alike, and returns the first
        /// one within plan tolerance, or -1.
        /// </summary>
        private static int IndexAt(FeatureLine line, Point3dWrapper point, double tolerance)
        {
            var points = line.GetPoints(FeatureLinePointType.AllPoints);
            for (int i = 0; i < points.Count; i++)
            {
                if (PlanDistance(Point3dWrapper.ToPoint3dWrapper(points[i]), point) <= tolerance) return i;
            }
            return -1;
        }

        /// <summary>
        /// Plan distance only; Z is ignored on both sides.
        /// </summary>
        private static double PlanDistance(Point3dWrapper a, Point3dWrapper b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>One line per boundary node still without an elevation at the end of the 3D work.</summary>
        public static IEnumerable<string> AuditBoundaryElevationsFinal(BlockLotElements blockLotElements)
        {
            // Evaluated lazily, so it reports the node elevations as they are when the caller
            // enumerates it.
            foreach (var (kind, boundary) in Boundaries(blockLotElements))
            {
                foreach (var node in boundary.Nodes ?? new List<NodeWrapper>())
                {
                    if (node?.OriginalPosition == null || NodeElevationResolver.TryGetResolvedElevation(node, out _)) continue;
                    yield return $"{kind} {boundary.HandleId}: vertex ({node.OriginalPosition.X:0.###}, {node.OriginalPosition.Y:0.###}) has no elevation";
                }
            }
        }

        /// <summary>
        /// The order here fixes the order of processing in Run and of the audit lines; geometry
        /// that is not an edge wrapper is skipped.
        /// </summary>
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
            // The edges' plan geometry; a feature line (which the wrapper does not convert) is
            // intersected as it is.
            var lotLineCurve = lotLine.GetCachedPolyline();
            // A boundary without a cached polyline, such as a feature line, is opened from the
            // current top transaction; with no transaction open the result is null and no
            // crossings are found.
            Curve boundaryCurve = boundary.GetCachedPolyline()
                ?? DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction?.GetObject(boundary.ObjectId, OpenMode.ForRead) as Curve;
            if (lotLineCurve == null || boundaryCurve == null) return points;
            try
            {
                var found = new Point3dCollection();
                // In plan: the boundary carries elevations, the lot line may not.
                using (var plan = new Plane(Point3d.Origin, Vector3d.ZAxis))
                    lotLineCurve.IntersectWith(boundaryCurve, Intersect.OnBothOperands, plan, found, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in found) points.Add(p);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // A pair the host cannot intersect has no crossing here.
            }
            return points;
        }

        /// <summary>
        /// Each list on the lot line is created on first use; the default case handles limits of
        /// exclusion.
        /// </summary>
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

        /// <summary>The boundary's elevation at a plan point: linear between the two nodes of the nearest node-to-node span.</summary>
        private static bool TryBoundaryElevation(EdgeWrapperBase boundary, Point3d point, out double elevation)
        {
            // Starts at 0 and stays there when no span qualifies, for example when fewer than two
            // nodes have positions.
            elevation = 0;
            var nodes = (boundary.Nodes ?? new List<NodeWrapper>()).Where(n => n?.OriginalPosition != null).ToList();
            double best = double.MaxValue;
            bool found = false;
            // Only consecutive pairs in chain order are spans; the step from the last node back to
            // the first is not one.
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                Point3dWrapper a = nodes[i].OriginalPosition, b = nodes[i + 1].OriginalPosition;
                double vx = b.X - a.X, vy = b.Y - a.Y, lengthSquared = vx * vx + vy * vy;
                double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * vx + (point.Y - a.Y) * vy) / lengthSquared));
                double dx = a.X + t * vx - point.X, dy = a.Y + t * vy - point.Y;
                double distance = dx * dx + dy * dy;
                // A nearer span whose ends lack elevation does not lower best, so a farther span
                // with elevations can still supply the value. For example, nodes (0,0,100) and
                // (10,0,110) with point (4,1) give t 0.4 and elevation 104.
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
