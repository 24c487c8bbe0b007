using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Utils.FeatureLine
{
    public class PiPointsPopulator
    {
        /// <summary>
        /// The logger is a shared singleton, so all lot lines write into the same log.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// What one candidate PI-point insertion knows beyond the neighbouring geometry, carried into
        /// the refusal report so a lost junction can be traced back to its node.
        /// </summary>
        private struct PiInsertContext
        {
            // Null when the candidate point belongs to no node the caller knows about.
            public NodeWrapper Node;
            /// <summary>
            /// The plan distances are NaN when not known. Describe prints NaN as "n/a" rather than
            /// as a number.
            /// </summary>
            public double DistToPrevNode;
            public double DistToNextNode;
            public double DistToPrevRequested;

            public static PiInsertContext None => new PiInsertContext {
                Node = null, DistToPrevNode = double.NaN,
                DistToNextNode = double.NaN, DistToPrevRequested = double.NaN,
            };

            public string Describe() =>
                $" nodeNaked={(Node == null ? "n/a" : Node.IsNaked.ToString())}" +
                $" nodeRoadEdgeCrossing={(Node == null ? "n/a" : Node.IsRoadEdgeCrossing.ToString())}" +
                $" nodeCollinear={(Node == null ? "n/a" : Node.IsCollinearContinuation.ToString())}" +
                $" nodeAdjacentEdges={(Node == null || Node.AdjacentEdges == null ? "n/a" : Node.AdjacentEdges.Count.ToString())}" +
                $" distPrevNode={Format(DistToPrevNode)} distNextNode={Format(DistToNextNode)} distPrevRequested={Format(DistToPrevRequested)}";

            private static string Format(double value) =>
                double.IsNaN(value) ? "n/a" : value.ToString("G6");
        }

        /// <summary>
        /// This is a 2D plan distance that ignores Z. It returns NaN for a null list or an index
        /// out of range, so the first and last neighbours never throw.
        /// </summary>
        private static double PlanDistanceBetween(List<Point3dWrapper> points, int a, int b)
        {
            if (points == null || a < 0 || b < 0 || a >= points.Count || b >= points.Count)
            {
                return double.NaN;
            }

            Point3d start = points[a].GetAutocadPoint3d();
            Point3d end = points[b].GetAutocadPoint3d();
            double dx = start.X - end.X;
            double dy = start.Y - end.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        public static void AddPiPointsToFeatureLine(EdgeWrapperBase lotLine)
        {
            _logger.LogOperation("AddPiPointsToFeatureLine", "Starting PI point addition", new Dictionary<string, object>
            {
                { "EdgeId", lotLine.ObjectId.Handle.Value },
                { "NodeCount", lotLine.Nodes.Count }
            });

            if (!lotLine.FeatureLineObjectId.HasValue)
            {
                _logger.LogOperation("AddPiPointsToFeatureLine", "Cannot add PI points - FeatureLineObjectId is null");
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = "FeatureLineObjectId is null";
                return;
            }

            // Derive the transaction from the document, as the surface-build path does.
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Error = "No active transaction for PI points";
                return;
            }
            // The object is opened ForWrite inside the caller's top transaction. Nothing is
            // committed here, so the changes last only if that transaction commits.
            var featureLine = transaction.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.FeatureLine;
            if (featureLine == null)
            {
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = "Feature line not found";
                return;
            }
            var pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            List<Point3d> addedPoints = new List<Point3d>();
            // NaN marks an empty feature line, so the logged endpoint-elevation flag comes out
            // false instead of throwing.
            double initialFirstZ = pointsOnCurve.Count > 0 ? pointsOnCurve[0].Z : double.NaN;
            double initialLastZ = pointsOnCurve.Count > 0 ? pointsOnCurve[pointsOnCurve.Count - 1].Z : double.NaN;
            _logger.LogOperation("InitialPoints", "Retrieved initial points", new Dictionary<string, object>
            {
                { "PointCount", pointsOnCurve.Count },
                { "FirstZ", initialFirstZ },
                { "LastZ", initialLastZ },
                { "EndpointsCarryElevation", ElevationResolutionPolicy.HasResolvedElevation(initialFirstZ) || ElevationResolutionPolicy.HasResolvedElevation(initialLastZ) }
            });

            try
            {
                _logger.LogOperation("ComputePoints", "Computing points on curve");

                int skippedUnrepresentableCount = 0;
                int elevatedInsertCount = 0;
                int elevationDroppedCount = 0;
                int redundantInsertCount = 0;
                int lostJunctionInsertCount = 0;
                int elevationRepairedCount = 0;
                int elevationRepairFailedCount = 0;
                Point3d previousRequestedPoint = Point3d.Origin;
                int previousRequestedIndex = -1;
                var lotLinePoints2d = lotLine.Nodes.Select(node => node.Node2D).ToList();
                // The points come from the node plan positions, with Z taken from the feature
                // line. They are matched to lotLine.Nodes by index, so both lists must stay the
                // same length and order.
                List<Point3dWrapper> lotLinePointsWithZ = Point3dUtils.ComputeZCoordinates(featureLine, lotLinePoints2d);
                _logger.LogOperation("PointsComputed", "Points computed on curve", new Dictionary<string, object>
                {
                    { "ComputedPoints", lotLinePointsWithZ.Count }
                });

                // Skip index 0 (first endpoint) and last index (last endpoint) to avoid duplicates and out of range errors
                for (int i = 1; i < lotLinePointsWithZ.Count - 1; i++)
                {
                    // The point list is re-read on every pass because each insert shifts vertex
                    // indices and can add vertices, so a list captured before the loop would go
                    // stale.
                    pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                    Point3d adjustedPointZ = lotLinePointsWithZ[i].GetAutocadPoint3d();
                    // This result is never read. The closest point is looked up again inside
                    // TryPointAtLineElevation along the Z axis.
                    var closePointOnCurve = featureLine.GetClosestPointTo(adjustedPointZ, false);
                    var lotLineNode = lotLine.Nodes[i];
                    // A node flagged as a road-edge crossing without elevation is refused here and
                    // counted, so no vertex is inserted and the line interpolates through that
                    // junction.
                    if (!TryResolvePiInsertPoint(lotLineNode, adjustedPointZ, out Point3d insertPoint))
                    {
                        skippedUnrepresentableCount++;
                        continue;
                    }
                    _logger.LogOperation($"AddPoint_{i}", "Adding PI point", new Dictionary<string, object>
                    {
                        { "Point", Point3dUtils.RoundPointCoordinates(Point3dWrapper.ToPoint3dWrapper(insertPoint), 2).ToString() },
                        { "Elevation", insertPoint.Z }
                    });
                    addedPoints.Add(insertPoint);

                    // Candidate and its immediate neighbours, captured before the cursors advance.
                    var context = new PiInsertContext
                    {
                        Node = lotLineNode,
                        DistToPrevNode = PlanDistanceBetween(lotLinePointsWithZ, i, i - 1),
                        DistToNextNode = PlanDistanceBetween(lotLinePointsWithZ, i, i + 1),
                        DistToPrevRequested = previousRequestedIndex < 0
                            ? double.NaN
                            : System.Math.Sqrt(
                                (insertPoint.X - previousRequestedPoint.X) * (insertPoint.X - previousRequestedPoint.X) +
                                (insertPoint.Y - previousRequestedPoint.Y) * (insertPoint.Y - previousRequestedPoint.Y))
                    };
                    previousRequestedPoint = insertPoint;
                    previousRequestedIndex = i;

                    // Only an insert with a resolved elevation takes part in the coincident-vertex
                    // check and in the dropped-elevation counts below.
                    bool carriesElevation = ElevationResolutionPolicy.HasResolvedElevation(insertPoint.Z);
                    // Read before the insert: when a vertex already sits at these plan coordinates the
                    // insert adds none, and SetElevationAtPoint then writes that pre-existing vertex.
                    bool hadCoincidentVertex = false;
                    double coincidentZ = double.NaN;
                    double coincidentGap = double.NaN;
                    if (carriesElevation)
                    {
                        hadCoincidentVertex = TryFindCoincidentVertex(featureLine, insertPoint, out coincidentZ, out coincidentGap);
                    }

                    // Snap onto the line at the line's own elevation before inserting.
                    if (!TryPointAtLineElevation(featureLine, insertPoint, out Point3d insertAt))
                    {
                        _logger.LogWarning(
                            "PI point skipped | edge=" + lotLine?.HandleId +
                            " featureLine=" + featureLine.ObjectId.Handle.ToString() +
                            " index=" + i +
                            " reason=plan projection onto the line failed");
                        continue;
                    }
                    // "The point is already a PI point or elevation point." is the one refusal that is
                    // classified here; any other refusal is left to the verify that follows.
                    bool landedCoincidentAtElevation = false;
                    try
                    {
                        featureLine.InsertPIPoint(insertAt);
                        // This flag is true only when a vertex already sat at these plan
                        // coordinates with a different Z and the write changed it. The audit then
                        // counts it as a dropped and repaired elevation, even though verification
                        // reports Landed.
                        landedCoincidentAtElevation = SetElevationAtPoint(featureLine, insertPoint) && hadCoincidentVertex
                                                      && System.Math.Abs(coincidentZ - insertPoint.Z) > ElevationMatchTolerance;
                    }
                    catch (System.Exception insertEx)
                    {
                        // The refusal is matched on the exact message text, so a change in that
                        // wording makes every refusal fall through to the verify step
                        // unclassified.
                        if (insertEx.Message == "The point is already a PI point or elevation point.")
                        {
                            switch (ReportUnrepresentablePiPoint(lotLine, featureLine, insertPoint, i, insertEx.Message, context))
                            {
                                case PiRefusal.Lost:
                                    lostJunctionInsertCount++;
                                    // A lost junction skips verification and the node write-back,
                                    // so the node keeps whatever elevation it had before.
                                    continue;
                                case PiRefusal.Redundant:
                                    redundantInsertCount++;
                                    // A redundant refusal still goes on to verification, which
                                    // reads the vertex that already sits there and may repair its
                                    // elevation.
                                    break;
                            }
                        }
                    }

                    // Read back what the feature line kept at the requested coordinate.
                    PiPointLanding landing = VerifyPiPointLanded(
                        lotLine, featureLine, insertPoint,
                        i, hadCoincidentVertex, coincidentZ, coincidentGap, context,
                        out double landedZ);

                    if (carriesElevation)
                    {
                        elevatedInsertCount++;
                        switch (landing)
                        {
                            case PiPointLanding.ElevationRepaired:
                                elevationDroppedCount++;
                                elevationRepairedCount++;
                                break;
                            case PiPointLanding.Landed when landedCoincidentAtElevation:
                                // No new vertex was written and the pre-existing coincident one now
                                // carries the insert's elevation.
                                elevationDroppedCount++;
                                elevationRepairedCount++;
                                break;
                            case PiPointLanding.ElevationRepairFailed:
                                elevationDroppedCount++;
                                elevationRepairFailedCount++;
                                break;
                        }
                    }
                    // Missing is counted whether or not the insert carried an elevation. A refusal
                    // already counted as Lost above never reaches this point, so the same junction
                    // is not counted twice.
                    if (landing == PiPointLanding.Missing)
                    {
                        lostJunctionInsertCount++;
                    }

                    // Copy the landed elevation back onto the node.
                    if (lotLineNode.IsNaked || carriesElevation)
                    {
                        // When verification found no vertex (landedZ is NaN), the requested Z is
                        // used instead. For example, if 12.5 was requested and a vertex landed at
                        // 12.4999, the node takes 12.4999.
                        double nodeZ = double.IsNaN(landedZ) ? insertPoint.Z : landedZ;
                        lotLineNode.Elevation = nodeZ;
                        if (lotLineNode.OriginalPosition != null)
                        {
                            lotLineNode.OriginalPosition.Z = nodeZ;
                        }
                    }

                    LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug($"\nLot Line {featureLine.ObjectId.Handle} added pi point {Point3dUtils.RoundPointCoordinates(Point3dWrapper.ToPoint3dWrapper(insertPoint), 2)} at index {i}\n");
                }

                if (skippedUnrepresentableCount > 0)
                {
                    _logger.LogWarning(
                        "PI points refused | edge=" + lotLine?.HandleId +
                        " featureLine=" + featureLine.ObjectId.Handle.ToString() +
                        " refused=" + skippedUnrepresentableCount +
                        " — the road edge carries no elevation at these crossings, so no vertex is inserted and the feature line interpolates through");
                }

                if (elevatedInsertCount > 0 || redundantInsertCount > 0 || lostJunctionInsertCount > 0)
                {
                    _logger.LogWarning(
                        "PI point audit | edge=" + lotLine?.HandleId +
                        " featureLine=" + featureLine.ObjectId.Handle.ToString() +
                        " elevatedInserts=" + elevatedInsertCount +
                        " elevationDropped=" + elevationDroppedCount +
                        " elevationRepaired=" + elevationRepairedCount +
                        " elevationRepairFailed=" + elevationRepairFailedCount +
                        " redundantInserts=" + redundantInsertCount +
                        " lostJunctions=" + lostJunctionInsertCount);
                }

                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Valid;
                // The value counts the inserts that were attempted, not the ones confirmed.
                // Skipped, lost and projection-failed points are not counted, but redundant and
                // failed-repair points are.
                lotLine.Attributes.PiPointsResult.Value = addedPoints.Count;
            }
            catch (System.Exception ex)
            {
                lotLine.Attributes.PiPointsResult.ActionResultType = ActionResultType.Invalid;
                lotLine.Attributes.PiPointsResult.Value = ex.Message;
            }
        }
        /// <summary>
        /// How a requested PI-point insert resolved once the feature line was read back.
        /// </summary>
        private enum PiPointLanding
        {
            /// <summary>One vertex now sits at the requested coordinate and carries its elevation.</summary>
            Landed,
            /// <summary>The vertex landed without its elevation; it was written back.</summary>
            ElevationRepaired,
            /// <summary>The vertex landed without its elevation and writing it back did not take.</summary>
            ElevationRepairFailed,
            /// <summary>No vertex sits at the requested coordinate.</summary>
            Missing,
            /// <summary>The outcome could not be determined.</summary>
            Unknown
        }

        /// <summary>
        /// Reads the feature line back after a PI-point insert and reports what was actually kept.
        /// When the vertex at the requested plan position lost the requested elevation, the elevation
        /// is written back.
        /// </summary>
        private static PiPointLanding VerifyPiPointLanded(
            EdgeWrapperBase lotLine, Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            Point3d requested, int index, bool hadCoincidentVertex, double coincidentZ, double coincidentGap,
            PiInsertContext context, out double landedZ)
        {
            landedZ = double.NaN;
            try
            {
                double tolerance = DocumentManager.GlobalEqualPointTolerance;
                int landedIndex = -1;
                Point3d landed = Point3d.Origin;
                using (Point3dCollection check = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    for (int c = 0; c < check.Count; c++)
                    {
                        Point3d candidate = check[c];
                        // The match test compares X and Y separately with the global point
                        // tolerance, so the match region is a square, and the first vertex in line
                        // order wins.
                        if (System.Math.Abs(candidate.X - requested.X) <= tolerance && System.Math.Abs(candidate.Y - requested.Y) <= tolerance)
                        {
                            landedIndex = c;
                            landed = candidate;
                            break;
                        }
                    }
                }

                if (landedIndex >= 0)
                {
                    landedZ = landed.Z;
                    // ElevationMatchTolerance (1e-4) is tighter than the point tolerance, so a
                    // vertex can count as landed in plan while its Z still counts as dropped.
                    if (System.Math.Abs(landed.Z - requested.Z) <= ElevationMatchTolerance)
                    {
                        return PiPointLanding.Landed;
                    }
                    // Nothing to repair: the caller asked for a vertex with no elevation.
                    if (!ElevationResolutionPolicy.HasResolvedElevation(requested.Z))
                    {
                        return PiPointLanding.Landed;
                    }

                    _logger.LogWarning(
                        "PI point elevation lost | edge=" + lotLine?.HandleId +
                        " featureLine=" + featureLine?.Handle +
                        " index=" + index +
                        " at=(" + requested.X.ToString("F3") + "," + requested.Y.ToString("F3") + ")" +
                        " requestedZ=" + requested.Z.ToString("F3") +
                        " landedZ=" + landed.Z.ToString("F3") +
                        " preExistingVertex=" + hadCoincidentVertex +
                        " preExistingZ=" + (double.IsNaN(coincidentZ) ? "n/a" : coincidentZ.ToString("F3")) +
                        " preExistingGap=" + (double.IsNaN(coincidentGap) ? "n/a" : coincidentGap.ToString("G6")));
                    return RepairDroppedElevation(lotLine, featureLine, requested, index, landedIndex, ref landedZ);
                }

                // When no vertex sits within the global tolerance, the wider endpoint tolerance
                // decides. A vertex inside that looser box yields Redundant, which maps to
                // Unknown, not Missing.
                return ReportUnrepresentablePiPoint(lotLine, featureLine, requested, index, "merged_into_neighbour", context) == PiRefusal.Lost
                    ? PiPointLanding.Missing
                    : PiPointLanding.Unknown;
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(
                    "AddPiPointsToFeatureLine.VerifyFailed | edge=" + lotLine?.HandleId +
                    " index=" + index + " error=" + ex.Message);
                return PiPointLanding.Unknown;
            }
        }

        /// <summary>
        /// Projects the requested point onto the feature line along Z and keeps the requested plan
        /// position at the line's elevation there. Returns false when the projection fails.
        /// </summary>
        private static bool TryPointAtLineElevation(
            Autodesk.Civil.DatabaseServices.FeatureLine featureLine, Point3d requested, out Point3d insertAt)
        {
            try
            {
                // Projecting along Z finds the point on the line directly above or below the
                // requested plan position, rather than the nearest point in 3D.
                Point3d onLine = featureLine.GetClosestPointTo(requested, Vector3d.ZAxis, false);
                insertAt = new Point3d(requested.X, requested.Y, onLine.Z);
                return true;
            }
            catch (System.Exception)
            {
                insertAt = Point3d.Origin;
                return false;
            }
        }

        /// <summary>
        /// Writes the requested elevation onto the vertex at the requested plan position. Returns false
        /// when no vertex shares the plan position or its elevation already matches.
        /// </summary>
        private static bool SetElevationAtPoint(Autodesk.Civil.DatabaseServices.FeatureLine featureLine, Point3d requested)
        {
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            int matchIndex = -1;
            double existingZ = double.NaN;
            using (Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints))
            {
                for (int c = 0; c < points.Count; c++)
                {
                    Point3d candidate = points[c];
                    if (System.Math.Abs(candidate.X - requested.X) <= tolerance && System.Math.Abs(candidate.Y - requested.Y) <= tolerance)
                    {
                        matchIndex = c;
                        existingZ = candidate.Z;
                        break;
                    }
                }
            }

            // False means nothing was written. This is either because no vertex shares the plan
            // position or because its Z is already within 1e-4 of the request.
            if (matchIndex < 0 || System.Math.Abs(existingZ - requested.Z) <= ElevationMatchTolerance)
            {
                return false;
            }

            featureLine.SetPointElevation(matchIndex, requested.Z);
            return true;
        }

        /// <summary>
        /// Finds the vertex closest in plan to the requested point, before the insert, and reports its
        /// elevation and plan gap. Returns true when that vertex lies within the point tolerance.
        /// </summary>
        private static bool TryFindCoincidentVertex(
            Autodesk.Civil.DatabaseServices.FeatureLine featureLine, Point3d requested, out double existingZ, out double gap)
        {
            existingZ = double.NaN;
            gap = double.NaN;
            try
            {
                using (Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    foreach (Point3d candidate in points)
                    {
                        double dx = candidate.X - requested.X;
                        double dy = candidate.Y - requested.Y;
                        double candidateGap = System.Math.Sqrt(dx * dx + dy * dy);
                        // Plan gaps are Euclidean here, while other matches use a per-axis box. A
                        // vertex 0.8·tol away on both axes counts as coincident here but is
                        // outside a circular tolerance of tol, since its gap is about 1.13·tol.
                        if (double.IsNaN(gap) || candidateGap < gap)
                        {
                            gap = candidateGap;
                            existingZ = candidate.Z;
                        }
                    }
                }
                // If the collection is empty, gap stays NaN and the method returns false.
                return !double.IsNaN(gap) && gap <= DocumentManager.GlobalEqualPointTolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the requested elevation back onto a landed vertex. Reports the repair only once a
        /// read-back confirms it.
        /// </summary>
        private static PiPointLanding RepairDroppedElevation(
            EdgeWrapperBase lotLine, Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            Point3d requested, int index, int vertexIndex, ref double landedZ)
        {
            try
            {
                // The index is the one found just before this call. It stays valid only because
                // nothing inserts a vertex between that lookup and this write.
                featureLine.SetPointElevation(vertexIndex, requested.Z);
                double afterZ;
                using (Point3dCollection check = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    // A repair counts only after a read-back confirms it. An index that is now
                    // past the end reads as NaN and is reported as a failure.
                    afterZ = vertexIndex < check.Count ? check[vertexIndex].Z : double.NaN;
                }
                landedZ = afterZ;

                if (!double.IsNaN(afterZ) && System.Math.Abs(afterZ - requested.Z) <= ElevationMatchTolerance)
                {
                    return PiPointLanding.ElevationRepaired;
                }

                _logger.LogWarning(
                    "PI point elevation repair failed | edge=" + lotLine?.HandleId +
                    " featureLine=" + featureLine?.Handle +
                    " index=" + index +
                    " vertexIndex=" + vertexIndex +
                    " requestedZ=" + requested.Z.ToString("F3") +
                    " afterRepairZ=" + (double.IsNaN(afterZ) ? "n/a" : afterZ.ToString("F3")));
                return PiPointLanding.ElevationRepairFailed;
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(
                    "PI point elevation repair threw | edge=" + lotLine?.HandleId +
                    " index=" + index + " vertexIndex=" + vertexIndex + " error=" + ex.Message);
                return PiPointLanding.ElevationRepairFailed;
            }
        }

        private enum PiRefusal
        {
            Redundant,    // a vertex already sits within endpoint tolerance of the requested plan position
            Lost,         // no vertex does
            Unknown       // the feature line could not be read
        }

        /// <summary>
        /// Classifies a PI-point insert that has no vertex at its requested position. When no vertex lies
        /// within the endpoint tolerance, the junction is logged as lost together with the nearest
        /// surviving vertex and the candidate's context.
        /// </summary>
        private static PiRefusal ReportUnrepresentablePiPoint(
            EdgeWrapperBase lotLine, Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            Point3d requested, int index, string reason, PiInsertContext context)
        {
            double nearestPlanDistance = double.MaxValue;
            Point3d nearestSurviving = Point3d.Origin;
            int nearestVertexIndex = -1;
            int vertexCount = 0;
            bool hasVertexAtRequest = false;
            // The endpoint tolerance is used instead of the global point tolerance, so a vertex
            // that failed the exact plan match can still count as redundant here.
            double endpointTolerance = DocumentManager.EndpointMatchTolerance;

            try
            {
                using (Point3dCollection existing = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    vertexCount = existing.Count;
                    for (int e = 0; e < existing.Count; e++)
                    {
                        Point3d candidate = existing[e];
                        double dx = candidate.X - requested.X;
                        double dy = candidate.Y - requested.Y;
                        if (System.Math.Abs(dx) <= endpointTolerance && System.Math.Abs(dy) <= endpointTolerance)
                        {
                            hasVertexAtRequest = true;
                        }
                        double planDistance = System.Math.Sqrt(dx * dx + dy * dy);
                        if (planDistance < nearestPlanDistance)
                        {
                            nearestPlanDistance = planDistance;
                            nearestSurviving = candidate;
                            nearestVertexIndex = e;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(
                    "PI point refusal unclassified | edge=" + lotLine?.HandleId +
                    " featureLine=" + featureLine?.Handle +
                    " index=" + index + " reason=" + reason + " error=" + ex.Message);
                return PiRefusal.Unknown;
            }

            if (hasVertexAtRequest)
            {
                // A vertex already carries this coordinate; the refusal lost nothing.
                return PiRefusal.Redundant;
            }

            // Index 0 and index vertexCount - 1 are the feature line's endpoints.
            bool nearestIsEndpoint =
                nearestVertexIndex == 0 || (vertexCount > 0 && nearestVertexIndex == vertexCount - 1);
            _logger.LogWarning(
                "PI point lost | edge=" + lotLine?.HandleId +
                " featureLine=" + featureLine?.Handle +
                " index=" + index + " reason=" + reason +
                " requested=(" + requested.X.ToString("F6") + "," + requested.Y.ToString("F6") + ")" +
                " nearestSurviving=(" + nearestSurviving.X.ToString("F6") + "," + nearestSurviving.Y.ToString("F6") + ")" +
                " gap=" + (nearestPlanDistance >= double.MaxValue ? "n/a" : nearestPlanDistance.ToString("G6")) +
                " nearestIndex=" + nearestVertexIndex + "/" + vertexCount +
                " nearestIsEndpoint=" + nearestIsEndpoint +
                context.Describe() +
                " — the feature line holds no vertex for this junction; Final adjacency keeps it only if the node chain preserves it (NodeChainMerge.PreserveUnrepresentedNodes)");
            return PiRefusal.Lost;
        }

        /// <summary>
        /// Summary of the <see cref="ClearNonNakedLotLineElevations"/> elevation sweep.
        /// </summary>
        public struct LotLineElevationSweepResult
        {
            /// <summary>NodeWrapper elevation/OriginalPosition properties zeroed.</summary>
            public int NodesCleared;

            /// <summary>Feature-line vertex elevations zeroed.</summary>
            public int FeatureLineVerticesCleared;

            /// <summary>Lot lines whose feature line mixes zero and elevated vertices.</summary>
            public int FeatureLinesWithMixedElevations;

            /// <summary>
            /// One line per mixed-elevation lot line (handle, point count, zeroed count, highest
            /// elevated Z) in sweep order; capped at 25 entries while FeatureLinesWithMixedElevations
            /// keeps the full total.
            /// </summary>
            public System.Collections.Generic.List<string> MixedElevationDetail;
        }

        /// <summary>
        /// This state is static and shared. It is reset at the start of each sweep, so overlapping
        /// sweeps would mix their counts and details.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _mixedElevationDetail = new System.Collections.Generic.List<string>();
        private static int _mixedElevationLineCount;

        private const double ElevationZeroTolerance = 1e-6;

        private const double ElevationMatchTolerance = 1e-4;

        /// <summary>
        /// A line with zeroed vertices is reported as mixed only when some other vertex has an
        /// absolute Z of at least 1.0. For example, zeros mixed with a Z of 0.4 are not reported.
        /// </summary>
        private const double MixedElevationReportingThreshold = 1.0;

        private const int MixedElevationDetailCap = 25;

        /// <summary>
        /// Zeroes the node elevations and feature-line vertex elevations of every lot-line node on which
        /// an elevation is not allowed, and reports the lot lines left with mixed zero and elevated
        /// vertices.
        /// </summary>
        public static LotLineElevationSweepResult ClearNonNakedLotLineElevations(BlockLotElements blockLotElements)
        {
            LotLineElevationSweepResult swept = new LotLineElevationSweepResult();
            _mixedElevationDetail.Clear();
            _mixedElevationLineCount = 0;
            var lotLines = blockLotElements.LotLines?.Item1;
            if (lotLines == null)
            {
                return swept;
            }

            // Built once per sweep so the per-node duplicate-endpoint tests are lookups.
            FullyEnclosedEndpointIndex duplicateEndpoints = FullyEnclosedEndpointIndex.Current;

            using TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ClearNonNakedLotLineElevations");
            // The transaction is taken as the document's top transaction after the context starts.
            // When it is null, the feature-line clearing returns 0 and only the nodes are cleared.
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            foreach (EdgeWrapperBase lotLine in lotLines.OfType<EdgeWrapperBase>())
            {
                // A node shared by an edge and its sub-edges, or appearing as both an endpoint and
                // in Nodes, can be visited more than once. Only the first visit clears it, because
                // later visits see zero and skip.
                foreach (NodeWrapper node in EnumerateAllNodes(lotLine))
                {
                    if (node == null)
                    {
                        continue;
                    }
                    Point3dWrapper position = node.OriginalPosition;
                    // Nodes with neither an elevation nor an elevated position need no clearing.
                    if (System.Math.Abs(node.Elevation) <= ElevationZeroTolerance &&
                        (position == null || System.Math.Abs(position.Z) <= ElevationZeroTolerance))
                    {
                        continue;
                    }
                    if (!IsElevationAllowedOnNode(node, duplicateEndpoints))
                    {
                        node.Elevation = 0;
                        if (position != null)
                        {
                            position.Z = 0;
                        }
                        swept.NodesCleared++;
                    }
                }

                // The feature line vertices are cleared as well as the nodes.
                swept.FeatureLineVerticesCleared += ClearNonNakedFeatureLineElevations(lotLine, transaction, duplicateEndpoints);
            }
            // Complete is reached only when the loop finishes. An exception from a lot line leaves
            // the transaction uncommitted when the context is disposed.
            transactionContext.Complete();

            swept.FeatureLinesWithMixedElevations = _mixedElevationLineCount;
            swept.MixedElevationDetail = new System.Collections.Generic.List<string>(_mixedElevationDetail);
            return swept;
        }

        /// <summary>
        /// Yields the edge's endpoints and nodes and, for a sub-edge container, the endpoints and
        /// nodes of each sub-edge too.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<NodeWrapper> EnumerateAllNodes(EdgeWrapperBase edge)
        {
            if (edge == null)
            {
                yield break;
            }
            if (edge.StartNode != null) { yield return edge.StartNode; }
            if (edge.EndNode != null) { yield return edge.EndNode; }
            if (edge.Nodes != null)
            {
                foreach (NodeWrapper node in edge.Nodes)
                {
                    yield return node;
                }
            }
            // A sub-edge container yields the nodes of its sub-edges as well, so these are
            // included in the sweep.
            if (edge is LORDETEC.Civil3D.Common.Wrappers.IPolySubEdgeContainer container && container.SubEdgeWrappers != null)
            {
                foreach (EdgeWrapperBase subEdge in container.SubEdgeWrappers.Where(subEdge => subEdge != null))
                {
                    if (subEdge.StartNode != null) { yield return subEdge.StartNode; }
                    if (subEdge.EndNode != null) { yield return subEdge.EndNode; }
                    if (subEdge.Nodes != null)
                    {
                        foreach (NodeWrapper node in subEdge.Nodes)
                        {
                            yield return node;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the curve-sampled point should be inserted as a PI vertex on the lot line's
        /// feature line, and at what elevation. Naked nodes keep the sampled elevation, crossings take
        /// their resolved elevation, crossings without a road-edge elevation are skipped and all other
        /// nodes go in at elevation 0.
        /// </summary>
        private static bool TryResolvePiInsertPoint(NodeWrapper piNode, Point3d pointOnCurve, out Point3d insertPoint)
        {
            // A null node is inserted at elevation 0 rather than skipped.
            if (piNode == null)
            {
                insertPoint = new Point3d(pointOnCurve.X, pointOnCurve.Y, 0.0);
                return true;
            }
            if (piNode.IsNaked)
            {
                insertPoint = pointOnCurve;
                return true;
            }
            // A crossing with no resolved elevation does not return here. It goes on to the flag
            // check below and, if not flagged, is inserted at 0.
            if (piNode.IsRoadEdgeCrossing || piNode.IsBoundaryCrossing)
            {
                if (LORDETEC.Civil3D.Common.Handlers.NodeElevationResolver.TryGetResolvedElevation(piNode, out double z))
                {
                    insertPoint = new Point3d(pointOnCurve.X, pointOnCurve.Y, z);
                    return true;
                }
            }
            if (piNode.IsRoadEdgeCrossingWithoutElevation)
            {
                // Flagged crossing with no road-edge value: no vertex is inserted, the feature line
                // interpolates through instead.
                insertPoint = Point3d.Origin;
                return false;
            }
            insertPoint = new Point3d(pointOnCurve.X, pointOnCurve.Y, 0.0);
            return true;
        }

        /// <summary>
        /// Whether a node may carry an elevation on a lot line: naked nodes and road-edge or boundary
        /// crossings may, unless they meet a duplicate endpoint.
        /// </summary>
        private static bool IsElevationAllowedOnNode(NodeWrapper node, FullyEnclosedEndpointIndex duplicateEndpoints = null)
        {
            if (node == null)
            {
                return false;
            }
            if (node.IsNaked || node.IsRoadEdgeCrossing || node.IsBoundaryCrossing)
            {
                // A permitted node loses permission when it meets a duplicate endpoint. With no
                // index passed, only the node flags decide.
                return duplicateEndpoints?.MeetsDuplicate(node) != true;
            }
            return false;
        }

        /// <summary>
        /// Zeroes the vertices of a lot line's live feature line that belong to a node on which an
        /// elevation is not allowed. Returns how many were written.
        /// </summary>
        private static int ClearNonNakedFeatureLineElevations(EdgeWrapperBase lotLine, Autodesk.AutoCAD.DatabaseServices.Transaction tr, FullyEnclosedEndpointIndex duplicateEndpoints)
        {
            // This guard also covers a lot line that has no feature line or no transaction. It
            // returns 0 without logging.
            if (tr == null || lotLine?.FeatureLineObjectId == null || !lotLine.FeatureLineObjectId.HasValue)
            {
                return 0;
            }
            Point3dCollection pointsOnCurve = null;
            try
            {
                Autodesk.Civil.DatabaseServices.FeatureLine featureLine = FeatureLineUtils.GetFeatureLineForWrite(tr, lotLine.FeatureLineObjectId.Value);
                if (featureLine == null)
                {
                    return 0;
                }
                pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                return ResetNonNakedFeatureLineVertexElevations(lotLine, featureLine, ref pointsOnCurve, duplicateEndpoints);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogOperation("ClearNonNakedFeatureLineElevations", "Failed to reset feature line elevations for lot line", new Dictionary<string, object>
                {
                    { "EdgeId", lotLine.ObjectId.Handle.Value },
                    { "Error", ex.Message }
                });
                return 0;
            }
            finally
            {
                pointsOnCurve?.Dispose();
            }
        }

        /// <summary>
        /// This method zeroes each elevated vertex whose plan position matches a node that may not
        /// carry an elevation. Vertices matching no node are left alone. The collection is passed
        /// by ref because it is replaced with a fresh read after writes, and the old one is
        /// disposed.
        /// </summary>
        private static int ResetNonNakedFeatureLineVertexElevations(
            EdgeWrapperBase lotLine,
            Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
            ref Point3dCollection pointsOnCurve,
            FullyEnclosedEndpointIndex duplicateEndpoints = null)
        {
            if (lotLine?.Nodes == null || pointsOnCurve == null || featureLine == null)
            {
                return 0;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            int wroteCount = 0;
            for (int vertexIndex = 0; vertexIndex < pointsOnCurve.Count; vertexIndex++)
            {
                Point3d vertex = pointsOnCurve[vertexIndex];
                // A vertex that is already zero needs no write and is never matched.
                if (System.Math.Abs(vertex.Z) <= ElevationZeroTolerance)
                {
                    continue;
                }

                NodeWrapper matchingNode = null;
                // Only lotLine.Nodes are matched, not the start and end nodes or sub-edge nodes.
                // Endpoint vertices therefore keep their Z unless they share a position with a
                // listed node.
                foreach (NodeWrapper node in lotLine.Nodes)
                {
                    Point3dWrapper nodePosition = node?.OriginalPosition;
                    if (nodePosition == null)
                    {
                        continue;
                    }
                    if (System.Math.Abs(nodePosition.X - vertex.X) <= tolerance &&
                        System.Math.Abs(nodePosition.Y - vertex.Y) <= tolerance)
                    {
                        matchingNode = node;
                        break;
                    }
                }
                if (matchingNode == null || IsElevationAllowedOnNode(matchingNode, duplicateEndpoints))
                {
                    continue;
                }

                try
                {
                    featureLine.SetPointElevation(vertexIndex, 0.0);
                    wroteCount++;
                    _logger.LogOperation("LotLineElevation.ZeroWrite", "Reset a non-naked lot-line feature-line vertex", new Dictionary<string, object>
                    {
                        { "EdgeId", lotLine.HandleId },
                        { "FeatureLineHandle", featureLine.ObjectId.Handle.ToString() },
                        { "VertexIndex", vertexIndex },
                        { "X", vertex.X },
                        { "Y", vertex.Y },
                        { "PreviousZ", vertex.Z },
                        { "IsNaked", matchingNode.IsNaked },
                        { "IsBoundaryCrossing", matchingNode.IsBoundaryCrossing },
                        { "IsRoadEdgeCrossing", matchingNode.IsRoadEdgeCrossing }
                    });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    _logger.LogOperation("ResetNonNakedFeatureLineVertexElevations", "Failed to reset feature line vertex elevation for non-naked node", new Dictionary<string, object>
                    {
                        { "EdgeId", lotLine.ObjectId.Handle.Value },
                        { "VertexIndex", vertexIndex },
                        { "Error", ex.Message }
                    });
                }
            }
            // The mixed-elevation check runs only when this call zeroed something. Lines that were
            // already mixed before the call are not recorded.
            if (wroteCount > 0)
            {
                // Re-read the committed points so the caller sees the zeros written above.
                Point3dCollection refreshed = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                pointsOnCurve.Dispose();
                pointsOnCurve = refreshed;
                double highestElevatedZ = 0.0;
                int zeroCount = 0;
                foreach (Point3d point in refreshed)
                {
                    if (System.Math.Abs(point.Z) <= ElevationZeroTolerance)
                    {
                        zeroCount++;
                    }
                    else if (System.Math.Abs(point.Z) > highestElevatedZ)
                    {
                        highestElevatedZ = System.Math.Abs(point.Z);
                    }
                }
                if (zeroCount > 0 && highestElevatedZ >= MixedElevationReportingThreshold)
                {
                    RecordMixedElevationLine(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0} points={1} zeroed={2} highestZ={3:0.###}",
                        lotLine.ObjectId.Handle.Value,
                        refreshed.Count,
                        zeroCount,
                        highestElevatedZ));
                }
            }
            return wroteCount;
        }

        private static void RecordMixedElevationLine(string entry)
        {
            _mixedElevationLineCount++;
            // Entries past the cap are dropped, but the count still includes them.
            if (_mixedElevationDetail.Count < MixedElevationDetailCap)
            {
                _mixedElevationDetail.Add(entry);
            }
        }

        /// <summary>
        /// Applies the elevation sync pass to one feature line: surface assignment (except on lot
        /// lines), clearing of disallowed lot-line vertices, copying of non-zero vertex elevations back
        /// to the nodes, and the endpoint check on naked nodes.
        /// </summary>
        private static void SyncElevationFromFeatureLine(EdgeWrapperBase lotLine, Autodesk.Civil.DatabaseServices.FeatureLine featureLine, ObjectId surfaceId, bool assignElevationsFromSurface)
        {
            bool isLotLineEdge = IsLotLineEdge(lotLine);
            // Lot lines never receive surface elevations. Their Z comes only from PI inserts and
            // the clearing step.
            if (assignElevationsFromSurface && !isLotLineEdge)
            {
                SurfaceUtils.AssignFeatureLineAtElevation(surfaceId, featureLine, false);
            }

            // A lot line feature line is reconciled to zero on disallowed nodes before its points are
            // read, so the copy below never restores a cleared elevation.
            var pointsOnCurve = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            // No duplicate-endpoint index is passed here, so only the node flags decide which
            // vertices are zeroed.
            if (isLotLineEdge)
            {
                ResetNonNakedFeatureLineVertexElevations(lotLine, featureLine, ref pointsOnCurve);
            }

            // Copy the feature line elevations back to the graph nodes so NodeWrapper.Elevation stays
            // consistent with the points. On lot lines, nodes that may not carry an elevation are skipped.
            if (lotLine.Nodes != null && lotLine.Nodes.Count >= 2 && pointsOnCurve != null && pointsOnCurve.Count >= 2)
            {
                // Each node is paired with the vertex at its plan position, as in the clearing step:
                // PI, curve and elevation points between the nodes match no node, and a node
                // matching no vertex keeps its elevation.
                double tolerance = DocumentManager.GlobalEqualPointTolerance;
                for (int i = 0; i < lotLine.Nodes.Count; i++)
                {
                    var currentNode = lotLine.Nodes[i];
                    if (isLotLineEdge && !IsElevationAllowedOnNode(currentNode))
                    {
                        continue;
                    }
                    Point3dWrapper nodePosition = currentNode.OriginalPosition;
                    Point3d? vertex = null;
                    foreach (Point3d point in pointsOnCurve)
                    {
                        if (nodePosition != null &&
                            System.Math.Abs(nodePosition.X - point.X) <= tolerance &&
                            System.Math.Abs(nodePosition.Y - point.Y) <= tolerance)
                        {
                            vertex = point;
                            break;
                        }
                    }
                    // Zero vertex elevations are not copied onto the node.
                    if (vertex == null || System.Math.Abs(vertex.Value.Z) <= ElevationZeroTolerance)
                    {
                        continue;
                    }
                    currentNode.Elevation = vertex.Value.Z;
                    nodePosition.Z = vertex.Value.Z;
                }
            }

            bool startNodeIsNaked = lotLine.StartNode != null && lotLine.StartNode.IsNaked;
            bool endNodeIsNaked = lotLine.EndNode != null && lotLine.EndNode.IsNaked;

            // The result is Invalid when a naked endpoint sits on a zero-elevation end of the
            // feature line. The && operator binds tighter than ||, so each end is tested on its
            // own.
            lotLine.Attributes.ElevationResult.ActionResultType =
                System.Math.Abs(featureLine.StartPoint.Z) <= ElevationZeroTolerance && startNodeIsNaked ||
                System.Math.Abs(featureLine.EndPoint.Z) <= ElevationZeroTolerance && endNodeIsNaked
                    ? ActionResultType.Invalid
                    : ActionResultType.Valid;
        }

        /// <summary>
        /// Lot lines are edges whose JSON layer name is the lot-line layer name.
        /// </summary>
        public static bool IsLotLineEdge(EdgeWrapperBase edge)
        {
            if (edge?.JsonLayerName == null)
            {
                return false;
            }
            return string.Equals(edge.JsonLayerName, LayerManager.LOTLINE_JSON_NAME, System.StringComparison.OrdinalIgnoreCase);
        }

        public static void AssignElevationFromSurface(EdgeWrapperBase lotLine, SurfaceWrapper roadSurface, bool useExistingTransaction = false, bool assignElevationsFromSurface = true)
        {
            try
            {
                if (lotLine == null || roadSurface == null || roadSurface.ObjectId.IsNull)
                {
                    if (lotLine?.Attributes != null)
                    {
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.ElevationResult.Error = "Surface or feature line is not available for elevation assignment";
                    }
                    return;
                }
                if (!lotLine.FeatureLineObjectId.HasValue)
                {
                    lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                    lotLine.Attributes.ElevationResult.Error = "FeatureLineObjectId is null";
                    return;
                }

                // An open transaction is reused only when the caller asks for it and one exists.
                bool hasActiveTransaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction != null;
                // The open transaction is reused only when the caller asks for it and one exists.
                // Otherwise a new transaction is started and committed here.
                if (useExistingTransaction && hasActiveTransaction)
                {
                    var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    if (transaction == null)
                    {
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.ElevationResult.Error = "No active transaction for elevation assignment";
                        return;
                    }
                    var featureLine = transaction.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.FeatureLine;
                    if (featureLine != null)
                    {
                        SyncElevationFromFeatureLine(lotLine, featureLine, roadSurface.ObjectId, assignElevationsFromSurface);
                    }
                }
                else
                {
                    using var transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AssignElevationFromSurface");
                    // Derive the transaction from the document, as the surface-build path does.
                    Autodesk.AutoCAD.DatabaseServices.Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    if (transaction == null)
                    {
                        lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                        lotLine.Attributes.ElevationResult.Error = "No active transaction for elevation assignment";
                        // Complete is called even on this failure path, so the empty transaction
                        // is committed rather than aborted.
                        transactionContext.Complete();
                        return;
                    }
                    var featureLine = transaction.GetObject(lotLine.FeatureLineObjectId.Value, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.FeatureLine;
                    if (featureLine != null)
                    {
                        SyncElevationFromFeatureLine(lotLine, featureLine, roadSurface.ObjectId, assignElevationsFromSurface);
                    }
                    transactionContext.Complete();
                }
            }
            catch (System.Exception ex)
            {
                if (lotLine?.Attributes != null)
                {
                    lotLine.Attributes.ElevationResult.ActionResultType = ActionResultType.Invalid;
                    lotLine.Attributes.ElevationResult.Error = ex.Message;
                }
            }
        }
    }
}
