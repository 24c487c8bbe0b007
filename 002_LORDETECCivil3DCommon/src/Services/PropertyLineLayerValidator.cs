/*
 * Decides whether the entities chosen as a property-line boundary are usable, either one picked
 * entity or every model-space entity on a named layer, and returns a result with per-entity
 * diagnostics. Both entry points pass a candidate-id selector to Validate, which inspects each id
 * inside one read transaction, sums vertex counts and, when exactly one entity was found, copies
 * its geometry details to the top level. Each entity is Invalid on its first failed rule, Warning
 * when it is open but its endpoints meet within tolerance, and Valid otherwise. The first Invalid
 * entity decides the overall failure, and any Warning makes a valid result warning-only.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Per-entity evidence recorded during boundary validation.
    /// </summary>
    public sealed class BoundaryEntityDiagnostic
    {
        [JsonProperty("handle")] public string Handle { get; set; }
        [JsonProperty("entityType")] public string EntityType { get; set; }

        /// <summary>
        /// One of "Valid", "Warning" or "Invalid", as set by Inspect; Validate compares against
        /// these exact strings.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("failureCode")] public string FailureCode { get; set; }

        /// <summary>
        /// These stay null when the entity is not a curve, because Inspect returns before measuring
        /// it.
        /// </summary>
        [JsonProperty("nativeClosed")] public bool? NativeClosed { get; set; }
        [JsonProperty("hasElevations")] public bool? HasElevations { get; set; }
        [JsonProperty("startPoint")] public BoundaryPointSnapshot StartPoint { get; set; }
        [JsonProperty("endPoint")] public BoundaryPointSnapshot EndPoint { get; set; }
        /// <summary>
        /// The straight-line distance from start to end point, checked against EndpointTolerance
        /// only for curves not flagged closed.
        /// </summary>
        [JsonProperty("endpointGap")] public double? EndpointGap { get; set; }
    }

    public sealed class PropertyLineLayerValidationResult
    {
        public bool IsValid { get; set; }
        /// <summary>
        /// True only alongside IsValid, meaning the boundary is usable but closes only because its
        /// endpoints lie within tolerance.
        /// </summary>
        public bool IsWarningOnly { get; set; }
        public string Message { get; set; }
        public string FailureCode { get; set; }
        /// <summary>
        /// Set after inspection, so it stays 0 when the transaction throws, even if some
        /// diagnostics were already gathered.
        /// </summary>
        public int BoundaryEntityCount { get; set; }
        public int TotalVertexCount { get; set; }
        public int MaxVerticesPerEntity { get; set; }

        /// <summary>
        /// Copied from the diagnostic only when exactly one entity was inspected; with several
        /// entities they stay null.
        /// </summary>
        public bool? NativeClosed { get; set; }
        public bool? HasElevations { get; set; }
        public BoundaryPointSnapshot StartPoint { get; set; }
        public BoundaryPointSnapshot EndPoint { get; set; }
        public double? EndpointGap { get; set; }

        public List<string> EntityHandles { get; set; } = new List<string>();

        public List<BoundaryEntityDiagnostic> EntityDiagnostics { get; set; } = new List<BoundaryEntityDiagnostic>();
    }

    /// <summary>
    /// Checks the entities of a boundary layer (pond top of bank, limit of grade, limit of
    /// exclusion) before they are used as a property-line boundary: each must be a closed curve
    /// (endpoints that meet count, with a warning, when the curve is not flagged closed), a feature
    /// line where the layer's role asks for one (BoundaryLayer3DProfiles.RequiresClosedFeatureLine),
    /// and a feature line must carry elevations and belong to the wizard's site when one is named.
    /// </summary>
    public static class PropertyLineLayerValidator
    {
        /// <summary>Endpoints closer than this (drawing units) close the boundary.</summary>
        public const double EndpointTolerance = 0.01;

        /// <summary>
        /// Checks only the given entity, whatever layer it sits on.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateSelectedEntity(Document doc, ObjectId entityId, string layerType, string wizardSiteName)
        {
            return Validate(doc, layerType, wizardSiteName, tr => new List<ObjectId> { entityId });
        }

        /// <summary>
        /// Collects every model-space entity whose layer matches layerName, ignoring case; entities
        /// in other blocks or paper-space layouts are not included.
        /// </summary>
        public static PropertyLineLayerValidationResult ValidateLayerForDropdownSelection(Document doc, string layerName, string layerType, string wizardSiteName)
        {
            return Validate(doc, layerType, wizardSiteName, tr =>
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                var ids = new List<ObjectId>();
                foreach (ObjectId id in modelSpace)
                {
                    // Each object is opened for read to get its layer, and objects that are not
                    // entities fail the type test and are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity && string.Equals(entity.Layer, layerName, System.StringComparison.OrdinalIgnoreCase))
                        ids.Add(id);
                }
                return ids;
            });
        }

        /// <summary>
        /// The selector runs inside the transaction so it can open objects. Any exception from the
        /// selector, from Inspect or from the transaction becomes ValidationUnavailable, keeping
        /// the diagnostics gathered so far.
        /// </summary>
        private static PropertyLineLayerValidationResult Validate(Document doc, string layerType, string wizardSiteName, System.Func<Transaction, List<ObjectId>> candidates)
        {
            var result = new PropertyLineLayerValidationResult();
            try
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (var id in candidates(tr))
                    {
                        var diagnostic = Inspect(tr, id, layerType, wizardSiteName, out int vertexCount);
                        result.EntityDiagnostics.Add(diagnostic);
                        result.EntityHandles.Add(diagnostic.Handle);
                        result.TotalVertexCount += vertexCount;
                        result.MaxVerticesPerEntity = System.Math.Max(result.MaxVerticesPerEntity, vertexCount);
                    }
                    // Inspect opens objects for read only, so committing changes nothing in the
                    // drawing.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                return Fail(result, PropertyLineFailureCodes.ValidationUnavailable, "The boundary could not be inspected: " + ex.Message);
            }

            result.BoundaryEntityCount = result.EntityDiagnostics.Count;
            if (result.EntityDiagnostics.Count == 1)
            {
                var only = result.EntityDiagnostics[0];
                result.NativeClosed = only.NativeClosed;
                result.HasElevations = only.HasElevations;
                result.StartPoint = only.StartPoint;
                result.EndPoint = only.EndPoint;
                result.EndpointGap = only.EndpointGap;
            }

            // A layer with no matching entities fails here.
            if (result.EntityDiagnostics.Count == 0)
                return Fail(result, PropertyLineFailureCodes.InvalidBoundaryEntityCount, "No boundary entity was found.");

            // Only the first Invalid entity in candidate order is reported, even when several
            // fail.
            var failed = result.EntityDiagnostics.FirstOrDefault(d => d.Status == "Invalid");
            if (failed != null)
                return Fail(result, failed.FailureCode, $"Boundary entity {failed.Handle} ({failed.EntityType}) is not usable: {failed.FailureCode}.");

            result.IsValid = true;
            // For example, one Valid and one Warning entity together give IsValid true and
            // IsWarningOnly true.
            result.IsWarningOnly = result.EntityDiagnostics.Any(d => d.Status == "Warning");
            result.Message = result.IsWarningOnly
                ? "The boundary closes where its endpoints meet, but it is not flagged closed."
                : "The boundary is valid.";
            return result;
        }

        /// <summary>
        /// Rules are checked in order and the first failure wins: not a curve; then, for feature
        /// lines, site mismatch and flat elevations; for other curves, a layer type that needs a
        /// feature line; and finally closure. vertexCount stays 0 for non-curves.
        /// </summary>
        private static BoundaryEntityDiagnostic Inspect(Transaction tr, ObjectId id, string layerType, string wizardSiteName, out int vertexCount)
        {
            var dbObject = tr.GetObject(id, OpenMode.ForRead);
            var diagnostic = new BoundaryEntityDiagnostic { Handle = id.Handle.ToString(), EntityType = dbObject.GetType().Name, Status = "Valid" };
            vertexCount = 0;
            if (dbObject is not Curve curve)
                return Invalid(diagnostic, PropertyLineFailureCodes.NotFeatureLine);

            var points = Vertices(curve);
            vertexCount = points.Count;
            diagnostic.NativeClosed = curve.Closed;
            // A vertex with |Z| above 1e-9 counts as elevated, so points at Z 0, 0 and 12.5 give
            // true. This is recorded for every curve but enforced only for feature lines.
            diagnostic.HasElevations = points.Any(p => System.Math.Abs(p.Z) > 1e-9);
            diagnostic.StartPoint = Snapshot(curve.StartPoint);
            diagnostic.EndPoint = Snapshot(curve.EndPoint);
            diagnostic.EndpointGap = curve.StartPoint.DistanceTo(curve.EndPoint);

            if (curve is FeatureLine featureLine)
            {
                // The site check applies only when a wizard site is named and the feature line
                // belongs to a site; a feature line with no site passes.
                if (!string.IsNullOrEmpty(wizardSiteName) && !featureLine.SiteId.IsNull
                    && tr.GetObject(featureLine.SiteId, OpenMode.ForRead) is Site site
                    && !string.Equals(site.Name, wizardSiteName, System.StringComparison.OrdinalIgnoreCase))
                    return Invalid(diagnostic, PropertyLineFailureCodes.SiteMismatch);
                // Elevations are required of every feature line, whatever the layer type.
                if (diagnostic.HasElevations != true)
                    return Invalid(diagnostic, PropertyLineFailureCodes.ZeroElevationFeatureLine);
            }
            else if (BoundaryLayer3DProfiles.RequiresClosedFeatureLine(layerType))
                return Invalid(diagnostic, PropertyLineFailureCodes.NotFeatureLine);

            // A curve flagged closed is Valid without any check of its endpoint gap.
            if (curve.Closed) return diagnostic;
            // A gap of 0.005 is within 0.01 and gives Warning, while a gap of 0.02 is Invalid with
            // OpenBoundaryFeatureLine, even for a plain polyline.
            if (diagnostic.EndpointGap <= EndpointTolerance)
            {
                diagnostic.Status = "Warning";
                return diagnostic;
            }
            return Invalid(diagnostic, PropertyLineFailureCodes.OpenBoundaryFeatureLine);
        }

        /// <summary>
        /// Feature lines give all their points and polylines give each vertex as a 3D point. Any
        /// other curve gives only its start and end, so an arc counts as two vertices.
        /// </summary>
        private static List<Point3d> Vertices(Curve curve)
        {
            var points = new List<Point3d>();
            switch (curve)
            {
                case FeatureLine featureLine:
                    foreach (Point3d p in featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints)) points.Add(p);
                    break;
                case Polyline polyline:
                    for (int i = 0; i < polyline.NumberOfVertices; i++) points.Add(polyline.GetPoint3dAt(i));
                    break;
                default:
                    points.Add(curve.StartPoint);
                    points.Add(curve.EndPoint);
                    break;
            }
            return points;
        }

        private static BoundaryEntityDiagnostic Invalid(BoundaryEntityDiagnostic diagnostic, string failureCode)
        {
            diagnostic.Status = "Invalid";
            diagnostic.FailureCode = failureCode;
            return diagnostic;
        }

        /// <summary>
        /// The diagnostics and counts already in the result are kept, so callers can still see
        /// which entity failed and why.
        /// </summary>
        private static PropertyLineLayerValidationResult Fail(PropertyLineLayerValidationResult result, string failureCode, string message)
        {
            result.IsValid = false;
            result.FailureCode = failureCode;
            result.Message = message;
            return result;
        }

        private static BoundaryPointSnapshot Snapshot(Point3d point) => new BoundaryPointSnapshot { X = point.X, Y = point.Y, Z = point.Z };
    }
}
