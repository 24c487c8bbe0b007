/*
 * Defines the JSON shape of one grading edge. GradingEdgeWrapper holds identity, layer, node,
 * arc-geometry, elevation and grade-limit data. GradingNode and GradingPoint3D describe positions,
 * and GradingEdgeAttributes groups one GradingProcessResult per processing step. Keys are
 * PascalCase and match the property names exactly. Angles, radius and the min/max limits are
 * declared as strings, while elevations and coordinates are doubles, so consumers must parse the
 * string fields themselves.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class GradingEdgeWrapper
    {
        /// <summary>
        /// Collects every JSON key that matches no declared property on read and writes those keys
        /// back on write. Unknown fields therefore survive a round trip through this type.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }

        [JsonProperty("CurveId")]
        public string CurveId { get; set; }

        [JsonProperty("Handle")]
        public string Handle { get; set; }

        [JsonProperty("LayerName")]
        public string LayerName { get; set; }

        [JsonProperty("LayerColor")]
        public string LayerColor { get; set; }

        [JsonProperty("CodeName")]
        public string CodeName { get; set; }

        [JsonProperty("StartNode")]
        public GradingNode StartNode { get; set; }

        [JsonProperty("EndNode")]
        public GradingNode EndNode { get; set; }

        [JsonProperty("Nodes")]
        public List<GradingNode> Nodes { get; set; }

        /// <summary>
        /// StartAngle, EndAngle and Radius are kept as text rather than numbers, so any arithmetic
        /// needs an explicit parse.
        /// </summary>
        [JsonProperty("StartAngle")]
        public string StartAngle { get; set; }

        [JsonProperty("EndAngle")]
        public string EndAngle { get; set; }

        [JsonProperty("Center")]
        public GradingPoint3D Center { get; set; }

        [JsonProperty("Radius")]
        public string Radius { get; set; }

        [JsonProperty("MinimumElevation")]
        public string MinimumElevation { get; set; }

        [JsonProperty("MaximumElevation")]
        public string MaximumElevation { get; set; }

        [JsonProperty("MinimumGrade")]
        public string MinimumGrade { get; set; }

        [JsonProperty("MaximumGrade")]
        public string MaximumGrade { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft fills it with whatever JToken the JSON holds, such as an
        /// array or object, without mapping it to GradingEdgeWrapper.
        /// </summary>
        [JsonProperty("SubEdgeWrappers")]
        public object SubEdgeWrappers { get; set; }

        [JsonProperty("StartElevationCurveName")]
        public string StartElevationCurveName { get; set; }

        /// <summary>
        /// Non-nullable double, so a missing key reads as 0 and cannot be told apart from a real
        /// zero elevation.
        /// </summary>
        [JsonProperty("StartElevation")]
        public double StartElevation { get; set; }

        [JsonProperty("EndElevationCurveName")]
        public string EndElevationCurveName { get; set; }

        [JsonProperty("EndElevation")]
        public double EndElevation { get; set; }

        [JsonProperty("FeatureLineReferenceObjectId")]
        public string FeatureLineReferenceObjectId { get; set; }

        [JsonProperty("FeatureLineReferenceHandle")]
        public string FeatureLineReferenceHandle { get; set; }

        [JsonProperty("Attributes")]
        public GradingEdgeAttributes Attributes { get; set; }
    }

    public class GradingNode
    {
        [JsonProperty("Position")]
        public GradingPoint3D Position { get; set; }

        [JsonProperty("Elevation")]
        public double Elevation { get; set; }

        /// <summary>
        /// Defaults to false when the key is absent.
        /// </summary>
        [JsonProperty("IsNaked")]
        public bool IsNaked { get; set; }

        [JsonProperty("AdjacentBoundaryIds")]
        public List<string> AdjacentBoundaryIds { get; set; }
    }

    public class GradingPoint3D
    {
        [JsonProperty("X")]
        public double X { get; set; }

        [JsonProperty("Y")]
        public double Y { get; set; }

        [JsonProperty("Z")]
        public double Z { get; set; }
    }

    public class GradingEdgeAttributes
    {
        [JsonProperty("SplitResult")]
        public GradingProcessResult SplitResult { get; set; }

        /// <summary>
        /// Receives a raw JSON value of any shape. The string handle is carried separately in
        /// ObjectIdHandle.
        /// </summary>
        [JsonProperty("ObjectId")]
        public object ObjectId { get; set; }

        [JsonProperty("ExtendResult")]
        public GradingProcessResult ExtendResult { get; set; }

        [JsonProperty("FeatureLineResult")]
        public GradingProcessResult FeatureLineResult { get; set; }

        [JsonProperty("SiteResult")]
        public GradingProcessResult SiteResult { get; set; }

        [JsonProperty("PiPointsResult")]
        public GradingProcessResult PiPointsResult { get; set; }

        [JsonProperty("ElevationResult")]
        public GradingProcessResult ElevationResult { get; set; }

        [JsonProperty("NodesResult")]
        public GradingProcessResult NodesResult { get; set; }

        [JsonProperty("ProcessAttributes")]
        public List<object> ProcessAttributes { get; set; }

        [JsonProperty("ObjectIdHandle")]
        public string ObjectIdHandle { get; set; }
    }

    public class GradingProcessResult
    {
        /// <summary>
        /// ProcessType and ActionResultType are plain integers that read as 0 when absent.
        /// </summary>
        [JsonProperty("ProcessType")]
        public int ProcessType { get; set; }

        [JsonProperty("ActionResultType")]
        public int ActionResultType { get; set; }

        [JsonProperty("Value")]
        public object Value { get; set; }

        [JsonProperty("Error")]
        public string Error { get; set; }

        /// <summary>
        /// Set independently of Error; nothing in this type keeps HasError and Error consistent
        /// with each other.
        /// </summary>
        [JsonProperty("HasError")]
        public bool HasError { get; set; }

        [JsonProperty("HandleId")]
        public string HandleId { get; set; }
    }
}
