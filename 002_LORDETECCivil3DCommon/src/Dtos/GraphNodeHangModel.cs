/*
 * JSON shapes for node hang checks. CloseHangDto records a pair of node ids, their distance and
 * whether that distance is within tolerance. GraphNodeHangDto records one hang of a given type at
 * a node, with its coordinates, a distance and the two entity handles involved. Every member is
 * serialized, and unset strings are written as null.
 */
using Newtonsoft.Json;


namespace LORDETEC.Civil3D.Common.Dtos
{
    public class CloseHangDto
    {
        [JsonProperty("node_a")]
        public string NodeAId { get; set; }
        
        [JsonProperty("node_b")]
        public string NodeBId { get; set; }
        
        [JsonProperty("distance")]
        public double Distance { get; set; }
        
        [JsonProperty("within_tolerance")]
        public bool WithinTolerance { get; set; }
    }

    public class GraphNodeHangDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("hang_type")]
        public string HangType { get; set; }

        [JsonProperty("node_id")]
        public string NodeId { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("distance")]
        public double Distance { get; set; }

        [JsonProperty("current_handle")]
        public string CurrentHandleId { get; set; }

        [JsonProperty("testing_handle")]
        public string TestingHandleId { get; set; }
    }
}
