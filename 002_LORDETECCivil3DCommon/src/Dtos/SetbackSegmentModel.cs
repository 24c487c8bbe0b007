/*
 * Newtonsoft.Json shapes for a setback segment: start and end nodes that each wrap a position,
 * plus optional arc data and a layer name.
 */
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class Position3D
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }

    public class SetbackNode
    {
        [JsonProperty("position")]
        public Position3D Position { get; set; } = new();
    }

    public class SetbackSegmentModel
    {
        [JsonProperty("start_node")]
        public SetbackNode StartNode { get; set; } = new();

        [JsonProperty("end_node")]
        public SetbackNode EndNode { get; set; } = new();

        /// <summary>
        /// Center is nullable yet starts as a new object, so a payload without the key reads as the
        /// origin rather than null; the angles and radius stay null when absent.
        /// </summary>
        [JsonProperty("center")]
        public Position3D? Center { get; set; } = new();

        [JsonProperty("start_angle")]
        public double? StartAngle { get; set; }

        [JsonProperty("end_angle")]
        public double? EndAngle { get; set; }

        [JsonProperty("radius")]
        public double? Radius { get; set; }

        [JsonProperty("layer_name")]
        public string LayerName { get; set; }
    }
}
