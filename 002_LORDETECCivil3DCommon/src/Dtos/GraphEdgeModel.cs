/*
 * JSON shapes for a drawing graph, serialized with Newtonsoft attributes. An edge carries its
 * handle, the node ids it joins, its layer, 3D start and end points, a length and flags, plus
 * optional arc and midpoint data. An overlap highlight pairs the two handles and layers involved
 * with an overlap length, optional arc data and a list of GraphPointDto points. Members map to
 * snake_case keys. Nullable members marked Ignore are left out of the JSON when null instead of
 * being written as null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace LORDETEC.Civil3D.Common.Dtos
{
    public class GraphEdgeDto
    {
        [JsonProperty("id")]
        public String Id { get; set; }
        
        [JsonProperty("handle")]
        public String HandleId { get; set; }

        [JsonProperty("from")]
        public String FromId { get; set; }

        [JsonProperty("to")]
        public String ToId { get; set; }

        [JsonProperty("type")]
        public String EdgeType { get; set; }

        [JsonProperty("layer_name")]
        public String LayerName { get; set; }

        /// <summary>
        /// Null means the key is absent from the output; any value, including 0, is written.
        /// </summary>
        [JsonProperty("sub_index", NullValueHandling = NullValueHandling.Ignore)]
        public int? SubIndex { get; set; }

        [JsonProperty("start_x")]
        public double StartX { get; set; }

        [JsonProperty("start_y")]
        public double StartY { get; set; }

        [JsonProperty("start_z")]
        public double StartZ { get; set; }

        [JsonProperty("end_x")]
        public double EndX { get; set; }

        [JsonProperty("end_y")]
        public double EndY { get; set; }

        [JsonProperty("end_z")]
        public double EndZ { get; set; }

        /// <summary>
        /// Each arc field below is dropped on its own when null, so a consumer should test each one
        /// instead of inferring one from another.
        /// </summary>
        [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)]
        public double? Radius { get; set; }

        [JsonProperty("center_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterX { get; set; }

        [JsonProperty("center_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterY { get; set; }

        [JsonProperty("start_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? EndAngle { get; set; }

        [JsonProperty("is_clockwise", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsClockwise { get; set; }

        /// <summary>
        /// The midpoint coordinates are likewise optional and independent of the arc fields.
        /// </summary>
        [JsonProperty("mid_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? MidX { get; set; }

        [JsonProperty("mid_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? MidY { get; set; }

        /// <summary>
        /// These three are non-nullable, so they are always written and default to false and 0 when
        /// never set.
        /// </summary>
        [JsonProperty("is_overlapping")]
        public bool IsOverlapping { get; set; }

        [JsonProperty("segment_length")]
        public double SegmentLength { get; set; }

        [JsonProperty("is_degenerate")]
        public bool IsDegenerate { get; set; }
    }

    public class GraphOverlapHighlightDto
    {
        [JsonProperty("id")]
        public String Id { get; set; }

        [JsonProperty("current_handle")]
        public String CurrentHandleId { get; set; }

        [JsonProperty("testing_handle")]
        public String TestingHandleId { get; set; }

        [JsonProperty("current_layer")]
        public String CurrentLayerName { get; set; }

        [JsonProperty("testing_layer")]
        public String TestingLayerName { get; set; }

        /// <summary>
        /// The overlap length is always written, while IssueKey below is dropped when null.
        /// </summary>
        [JsonProperty("overlap_length")]
        public double OverlapLength { get; set; }

        [JsonProperty("issue_key", NullValueHandling = NullValueHandling.Ignore)]
        public String IssueKey { get; set; }

        [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)]
        public double? Radius { get; set; }

        [JsonProperty("center_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterX { get; set; }

        [JsonProperty("center_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? CenterY { get; set; }

        [JsonProperty("start_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle", NullValueHandling = NullValueHandling.Ignore)]
        public double? EndAngle { get; set; }

        [JsonProperty("is_clockwise", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsClockwise { get; set; }

        /// <summary>
        /// Starts as an empty list, so an overlap with no points serializes as an empty array
        /// instead of null.
        /// </summary>
        [JsonProperty("points")]
        public List<GraphPointDto> Points { get; set; } = new List<GraphPointDto>();
    }

    /// <summary>
    /// A plain 3D point; all three axes are always written, with Z as 0 when unset.
    /// </summary>
    public class GraphPointDto
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }
}
