/*
 * Groups grading edges by boundary category for JSON exchange. Each fixed snake_case key maps to a
 * list of GradingEdgeWrapper. Every list starts empty through target-typed new(), so a fresh
 * instance serializes all thirteen keys as empty arrays.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class GradingBlockLots
    {
        [JsonProperty("curb")]
        public List<GradingEdgeWrapper> Curb { get; set; } = new();

        [JsonProperty("lot_line")]
        public List<GradingEdgeWrapper> LotLine { get; set; } = new();

        [JsonProperty("right_of_way")]
        public List<GradingEdgeWrapper> RightOfWay { get; set; } = new();

        [JsonProperty("edge_of_pavement")]
        public List<GradingEdgeWrapper> EdgeOfPavement { get; set; } = new();

        [JsonProperty("edge_of_swale")]
        public List<GradingEdgeWrapper> EdgeOfSwale { get; set; } = new();

        [JsonProperty("road_center_line")]
        public List<GradingEdgeWrapper> RoadCenterLine { get; set; } = new();

        [JsonProperty("pond_top_of_bank")]
        public List<GradingEdgeWrapper> PondTopOfBank { get; set; } = new();

        [JsonProperty("basin")]
        public List<GradingEdgeWrapper> Basin { get; set; } = new();

        [JsonProperty("sidewalk")]
        public List<GradingEdgeWrapper> Sidewalk { get; set; } = new();

        [JsonProperty("property_line")]
        public List<GradingEdgeWrapper> PropertyLine { get; set; } = new();

        [JsonProperty("limit_of_grade")]
        public List<GradingEdgeWrapper> LimitOfGrade { get; set; } = new();

        [JsonProperty("limit_of_exclusion")]
        public List<GradingEdgeWrapper> LimitOfExclusion { get; set; } = new();

        /// <summary>
        /// The wire key is "wetland_buffer_line" while the property is WetlandBuffer. Consumers
        /// match on the attribute string, not on the property name.
        /// </summary>
        [JsonProperty("wetland_buffer_line")]
        public List<GradingEdgeWrapper> WetlandBuffer { get; set; } = new();
    }
}
