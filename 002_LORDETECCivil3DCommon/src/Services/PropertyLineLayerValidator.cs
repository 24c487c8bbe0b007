using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Per-entity evidence recorded during boundary validation.
    /// </summary>
    public sealed class BoundaryEntityDiagnostic
    {
        /// <summary>
        /// Serialized with camelCase JSON names; changing these names changes the contract with
        /// whatever reads the diagnostics.
        /// </summary>
        [JsonProperty("handle")] public string Handle { get; set; }
        [JsonProperty("entityType")] public string EntityType { get; set; }

        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("failureCode")] public string FailureCode { get; set; }

        /// <summary>
        /// Nullable so "not determined" for an entity stays distinct from false.
        /// </summary>
        [JsonProperty("nativeClosed")] public bool? NativeClosed { get; set; }
        [JsonProperty("hasElevations")] public bool? HasElevations { get; set; }
        [JsonProperty("startPoint")] public BoundaryPointSnapshot StartPoint { get; set; }
        [JsonProperty("endPoint")] public BoundaryPointSnapshot EndPoint { get; set; }
        /// <summary>
        /// Null when no gap was measured, as opposed to a measured gap of zero.
        /// </summary>
        [JsonProperty("endpointGap")] public double? EndpointGap { get; set; }
    }

    /// <summary>
    /// Overall outcome of a property-line layer check, plus aggregates and single-entity details
    /// kept nullable for cases with no single entity.
    /// </summary>
    public sealed class PropertyLineLayerValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsWarningOnly { get; set; }
        public string Message { get; set; }
        public string FailureCode { get; set; }
        public int BoundaryEntityCount { get; set; }
        public int TotalVertexCount { get; set; }
        public int MaxVerticesPerEntity { get; set; }

        public bool? NativeClosed { get; set; }
        public bool? HasElevations { get; set; }
        public BoundaryPointSnapshot StartPoint { get; set; }
        public BoundaryPointSnapshot EndPoint { get; set; }
        public double? EndpointGap { get; set; }

        /// <summary>
        /// Initialized to empty lists so callers can add to them or enumerate without null checks.
        /// </summary>
        public List<string> EntityHandles { get; set; } = new List<string>();

        public List<BoundaryEntityDiagnostic> EntityDiagnostics { get; set; } = new List<BoundaryEntityDiagnostic>();
    }

    /// <summary>
    /// Checks a boundary layer (pond top of bank, limit of grade, limit of exclusion) before it is
    /// used: every candidate must be a feature line, closed, with an elevation profile, and in
    /// the wizard's site. A picked entity is checked alone; a layer picked from the dropdown is
    /// checked entity by entity and must hold at least one candidate.
    /// </summary>
    public static class PropertyLineLayerValidator
    {
        private const double ClosureTolerance = 1e-6;

        public static PropertyLineLayerValidationResult ValidateSelectedEntity(Document doc, ObjectId objectId, string layerType, string wizardSiteName)
        {
            var result = new PropertyLineLayerValidationResult { IsValid = true };
            try
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var diagnostic = Inspect(tr, objectId, layerType, wizardSiteName);
                    Aggregate(result, new List<BoundaryEntityDiagnostic> { diagnostic }, tr, objectId);
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                return Unavailable(ex);
            }
            return result;
        }

        public static PropertyLineLayerValidationResult ValidateLayerForDropdownSelection(Document doc, string layerName, string layerType, string wizardSiteName)
        {
            var result = new PropertyLineLayerValidationResult { IsValid = true };
            try
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    var diagnostics = new List<BoundaryEntityDiagnostic>();
                    ObjectId single = ObjectId.Null;
                    foreach (ObjectId id in ms)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve)) continue;
                        if (!string.Equals(curve.Layer, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                        diagnostics.Add(Inspect(tr, id, layerType, wizardSiteName));
                        single = id;
                    }

                    if (diagnostics.Count == 0)
                    {
                        result.IsValid = false;
                        result.FailureCode = PropertyLineFailureCodes.InvalidBoundaryEntityCount;
                        result.Message = $"Layer '{layerName}' holds no boundary line.";
                    }
                    else
                    {
                        Aggregate(result, diagnostics, tr, diagnostics.Count == 1 ? single : ObjectId.Null);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                return Unavailable(ex);
            }
            return result;
        }

        /// <summary>One entity's evidence; Status is "valid" or "invalid" with the first failure's code.</summary>
        private static BoundaryEntityDiagnostic Inspect(Transaction tr, ObjectId id, string layerType, string wizardSiteName)
        {
            var diagnostic = new BoundaryEntityDiagnostic { Handle = id.Handle.ToString(), Status = "valid" };
            var entity = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
            diagnostic.EntityType = entity?.GetType().Name;
            if (!(entity is FeatureLine featureLine))
            {
                // Only the boundary layers need a feature line; other layers pass as they are.
                if (BoundaryLayer3DProfiles.RequiresClosedFeatureLine(layerType))
                    Fail(diagnostic, PropertyLineFailureCodes.NotFeatureLine);
                return diagnostic;
            }

            var points = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints).Cast<Autodesk.AutoCAD.Geometry.Point3d>().ToList();
            if (points.Count > 0)
            {
                var first = points[0];
                var last = points[points.Count - 1];
                diagnostic.StartPoint = new BoundaryPointSnapshot { X = first.X, Y = first.Y, Z = first.Z };
                diagnostic.EndPoint = new BoundaryPointSnapshot { X = last.X, Y = last.Y, Z = last.Z };
                double dx = last.X - first.X, dy = last.Y - first.Y;
                diagnostic.EndpointGap = Math.Sqrt(dx * dx + dy * dy);
            }
            diagnostic.NativeClosed = featureLine.Closed || (diagnostic.EndpointGap ?? double.MaxValue) <= ClosureTolerance;
            diagnostic.HasElevations = points.Any(p => ElevationResolutionPolicy.HasResolvedElevation(p.Z));

            if (diagnostic.NativeClosed != true && BoundaryLayer3DProfiles.RequiresClosedFeatureLine(layerType))
                Fail(diagnostic, PropertyLineFailureCodes.OpenBoundaryFeatureLine);
            else if (diagnostic.HasElevations != true)
                Fail(diagnostic, PropertyLineFailureCodes.ZeroElevationFeatureLine);
            else if (!string.IsNullOrWhiteSpace(wizardSiteName)
                && !FeatureLineSiteResolver.SitesMatch(wizardSiteName, FeatureLineSiteResolver.ResolveSiteName(id, tr, CivilApplication.ActiveDocument)))
                Fail(diagnostic, PropertyLineFailureCodes.SiteMismatch);
            return diagnostic;
        }

        private static void Fail(BoundaryEntityDiagnostic diagnostic, string code)
        {
            diagnostic.Status = "invalid";
            diagnostic.FailureCode = code;
        }

        private static void Aggregate(PropertyLineLayerValidationResult result, List<BoundaryEntityDiagnostic> diagnostics, Transaction tr, ObjectId single)
        {
            result.EntityDiagnostics = diagnostics;
            result.EntityHandles = diagnostics.Select(d => d.Handle).ToList();
            result.BoundaryEntityCount = diagnostics.Count;
            var vertexCounts = diagnostics.Select(d => VertexCount(tr, d.Handle)).ToList();
            result.TotalVertexCount = vertexCounts.Sum();
            result.MaxVerticesPerEntity = vertexCounts.Count == 0 ? 0 : vertexCounts.Max();
            if (!single.IsNull && diagnostics.Count == 1)
            {
                var only = diagnostics[0];
                result.NativeClosed = only.NativeClosed;
                result.HasElevations = only.HasElevations;
                result.StartPoint = only.StartPoint;
                result.EndPoint = only.EndPoint;
                result.EndpointGap = only.EndpointGap;
            }

            var failed = diagnostics.FirstOrDefault(d => d.Status != "valid");
            result.IsValid = failed == null;
            result.FailureCode = failed?.FailureCode;
            result.Message = failed == null
                ? $"{diagnostics.Count} boundary line(s) checked."
                : $"Boundary line {failed.Handle}: {Describe(failed.FailureCode)}";
        }

        private static int VertexCount(Transaction tr, string handle)
        {
            if (!Helpers.ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id)) return 0;
            return tr.GetObject(id, OpenMode.ForRead) is FeatureLine fl
                ? fl.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints).Count
                : 0;
        }

        private static string Describe(string code) => code switch
        {
            PropertyLineFailureCodes.NotFeatureLine => "it is not a feature line.",
            PropertyLineFailureCodes.OpenBoundaryFeatureLine => "the feature line is not closed.",
            PropertyLineFailureCodes.ZeroElevationFeatureLine => "the feature line has no elevations.",
            PropertyLineFailureCodes.SiteMismatch => "the feature line belongs to another site.",
            _ => code
        };

        private static PropertyLineLayerValidationResult Unavailable(Exception ex) => new PropertyLineLayerValidationResult
        {
            IsValid = false,
            FailureCode = PropertyLineFailureCodes.ValidationUnavailable,
            Message = "The boundary could not be inspected: " + ex.Message
        };
    }
}
