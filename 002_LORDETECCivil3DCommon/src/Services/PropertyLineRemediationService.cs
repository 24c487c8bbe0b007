/*
 * Records read-only geometry fingerprints for the edges behind each boundary layer profile, and
 * summarizes how lot line endpoints tie into their closest intersecting edges.
 * CaptureProtectedSourceFingerprints opens one transaction on the active document, walks every
 * profile in BoundaryLayer3DProfiles.All, and turns each live edge entity into a fingerprint of
 * its type, layer, closed flag, vertex text and bulge text. SummarizeLotLineTies needs no
 * transaction. It builds one observation per lot line endpoint that has a named closest
 * intersection, then hands the list to AutomationIntegrityEvidence.SummarizeTies. The two public
 * methods share no state and can be called in either order.
 */
namespace LORDETEC.Civil3D.Common.Services {

    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    using LORDETEC.Civil3D.Common.Core;
    using LORDETEC.Civil3D.Common.Dtos;
    using LORDETEC.Civil3D.Common.Loggers;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.Wrappers;

    public static class PropertyLineRemediationService {

        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        public static IReadOnlyList<ProtectedSourceFingerprint> CaptureProtectedSourceFingerprints(
            BlockLotElements blockLotElements
        ) {

            var fingerprints = new List<ProtectedSourceFingerprint>();
            var document = DocumentManager.ActiveDocument;
            // With no active document the caller gets an empty list rather than an exception.
            if (document == null) {
                return fingerprints;
            }

            using var tx = TransactionContext.StartTransaction(
                document,
                nameof(CaptureProtectedSourceFingerprints));
            Transaction transaction = tx.Transaction;
            // The context is completed even when it holds no transaction, and the empty list is
            // returned.
            if (transaction == null) {
                tx.Complete();
                return fingerprints;
            }

            foreach (BoundaryLayer3DProfile profile in BoundaryLayer3DProfiles.All) {
                // A profile that returns no edge list counts as empty. Null wrappers, and object
                // ids that are null, invalid or erased, are dropped so GetObject below is only
                // asked for live objects.
                IEnumerable<EdgeWrapperBase> edges =
                    (profile.GetEdges(blockLotElements) ?? new())
                    .OfType<EdgeWrapperBase>()
                    .Where(candidate => candidate != null &&
                                        !candidate.ObjectId.IsNull &&
                                        candidate.ObjectId.IsValid &&
                                        !candidate.ObjectId.IsErased)
                    ?? Enumerable.Empty<EdgeWrapperBase>();

                foreach (EdgeWrapperBase edge in edges) {
                    Entity entity = transaction.GetObject(edge.ObjectId, OpenMode.ForRead) as Entity;
                    ProtectedSourceFingerprint fingerprint = Fingerprint(
                        profile.JsonLayerName,
                        edge,
                        entity,
                        transaction);
                    if (fingerprint != null) {
                        fingerprints.Add(fingerprint);
                    }
                }
            }

            // Every read for every profile happens inside this single transaction, which is
            // completed only after the loops finish.
            tx.Complete();
            return fingerprints;
        }

        public static IReadOnlyList<LotLineTieEvidence> SummarizeLotLineTies(
            BlockLotElements blockLotElements
        ) {

            var observations = new List<LotLineTieObservation>();
            // Only Item1 of the LotLines tuple is read. A null anywhere in the chain yields no
            // observations, so SummarizeTies receives an empty list.
            IEnumerable<EdgeWrapperBase> lotLineEdges =
                blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>()
                ?? Enumerable.Empty<EdgeWrapperBase>();

            foreach (EdgeWrapperBase lotLine in lotLineEdges) {
                // Each lot line adds at most two observations, one for each end.
                AddTieObservation(observations, lotLine.StartNode, lotLine.StartExtensionInfo);
                AddTieObservation(observations, lotLine.EndNode, lotLine.EndExtensionInfo);
            }

            return AutomationIntegrityEvidence.SummarizeTies(observations);
        }

        private static ProtectedSourceFingerprint Fingerprint(
            string role,
            EdgeWrapperBase edge,
            Entity entity,
            Transaction transaction
        ) {

            if (edge == null || entity == null) {
                return null;
            }

            var points = new List<string>();
            var bulges = new List<string>();
            bool closed = false;

            // The specific polyline and feature line types are tested before the general Curve
            // branch, which records only the start and end points. An entity that matches no
            // branch still gets a fingerprint, with empty vertex and bulge lists.
            if (entity is Polyline polyline) {
                closed = polyline.Closed;
                for (int index = 0; index < polyline.NumberOfVertices; index++) {
                    points.Add(PointText(polyline.GetPoint3dAt(index)));
                    // One bulge is added per vertex, so for lightweight polylines Bulges has the
                    // same count as Vertices. The other types leave Bulges empty.
                    bulges.Add(polyline.GetBulgeAt(index).ToString(
                        "R",
                        CultureInfo.InvariantCulture));
                }
            } else if (entity is Polyline2d polyline2d) {
                closed = polyline2d.Closed;
                // Enumerating the polyline yields vertex ids. Objects that do not open as Vertex2d
                // are skipped.
                foreach (ObjectId vertexId in polyline2d) {
                    if (transaction.GetObject(vertexId, OpenMode.ForRead) is Vertex2d vertex) {
                        points.Add(PointText(vertex.Position));
                    }
                }
            } else if (entity is Polyline3d polyline3d) {
                closed = polyline3d.Closed;
                foreach (ObjectId vertexId in polyline3d) {
                    if (transaction.GetObject(vertexId, OpenMode.ForRead)
                        is PolylineVertex3d vertex) {
                        points.Add(PointText(vertex.Position));
                    }
                }
            } else if (entity is Autodesk.Civil.DatabaseServices.FeatureLine featureLine) {
                // Only elevation points are recorded, and closed stays false for feature lines.
                foreach (Point3d point in featureLine.GetPoints(
                    Autodesk.Civil.FeatureLinePointType.ElevationPoint)) {
                    points.Add(PointText(point));
                }
            } else if (entity is Curve curve) {
                points.Add(PointText(curve.StartPoint));
                points.Add(PointText(curve.EndPoint));
            }

            return new ProtectedSourceFingerprint {
                Role = role,
                HandleId = edge.HandleId,
                EntityType = entity.GetType().Name,
                Layer = entity.Layer ?? string.Empty,
                Closed = closed,
                Vertices = points,
                Bulges = bulges,
            };
        }

        /// <summary>
        /// The "R" format and the invariant culture keep the exact double value and a dot
        /// separator. For example, (1.5, 2, 0.1) becomes "1.5,2,0.1".
        /// </summary>
        private static string PointText(Point3d point) => string.Concat(
            point.X.ToString("R", CultureInfo.InvariantCulture),
            ",",
            point.Y.ToString("R", CultureInfo.InvariantCulture),
            ",",
            point.Z.ToString("R", CultureInfo.InvariantCulture));

        private static void AddTieObservation(
            List<LotLineTieObservation> observations,
            NodeWrapper endpoint,
            ExtensionInfo extension
        ) {
            string role = extension?.ClosestIntersectionEdgeWrapper?.JsonLayerName;
            // A null extension leaves role null, so this guard also covers that case. An
            // observation needs both a non-blank layer name and an intersection.
            if (string.IsNullOrWhiteSpace(role) || extension.ClosestIntersection == null) {
                return;
            }

            Point3dWrapper intersection =
                extension.ClosestIntersection.OriginalPosition;
            // A missing endpoint position becomes NaN, which forces ElevationMatched to false.
            double endpointZ = endpoint?.OriginalPosition?.Z ?? double.NaN;
            double intersectionZ = extension.ClosestIntersection.Elevation;
            // HasCandidate is always true because only endpoints that passed the guard reach this
            // point. The elevations match when they are within the tolerance. For example, Z
            // values of 10.0 and 10.0005 match only if the tolerance is at least 0.0005.
            observations.Add(new LotLineTieObservation {
                Role = role,
                HasCandidate = true,
                HasControl = extension.ClosestIntersectionObjectId.IsValid &&
                             !extension.ClosestIntersectionObjectId.IsNull &&
                             !extension.ClosestIntersectionObjectId.IsErased,
                IsValid = extension.IsValid,
                HasFiniteIntersection =
                    IsFinite(intersection?.X ?? double.NaN) &&
                    IsFinite(intersection?.Y ?? double.NaN) &&
                    IsFinite(intersection?.Z ?? double.NaN),
                ElevationMatched = IsFinite(endpointZ) &&
                                   IsFinite(intersectionZ) &&
                                   System.Math.Abs(endpointZ - intersectionZ) <=
                                   DocumentManager.ClosedRingEqualPointTolerance,
            });
        }

        /// <summary>
        /// NaN, positive infinity and negative infinity all count as not finite.
        /// </summary>
        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
