using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Dtos;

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
}
