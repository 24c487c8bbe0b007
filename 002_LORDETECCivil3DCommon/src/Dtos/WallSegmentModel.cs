/*
 * JSON models for drainage and wall output. A swale segment has a grade, a type, a point list and
 * graded sub-segments. A wall has a height, location, polygon, type, top and bottom values, and
 * flags for whether it is required, whether it needs an easement and which wall kinds are allowed.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class SwaleSegmentModel
    {
        [JsonProperty("grade")]
        public double Grade { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Starts empty, so a swale with no points serializes as an empty array.
        /// </summary>
        [JsonProperty("segment")]
        public List<List<double>> Segment { get; set; } = new List<List<double>>();

        [JsonProperty("sub_segments")]
        public List<SubSegment> SubSegments { get; set; } = new List<SubSegment>();
    }

    public class SubSegment
    {
        /// <summary>
        /// Has no initializer, unlike SwaleSegmentModel.Segment, so it stays null when the JSON
        /// omits it.
        /// </summary>
        [JsonProperty("segment")]
        public List<List<double>> Segment { get; set; }

        [JsonProperty("grade")]
        public double Grade { get; set; }
    }

    public class WallSegmentModel
    {
        [JsonProperty("wall_height")]
        public double Height { get; set; }

        [JsonProperty("wall_location")]
        public string Location { get; set; }

        /// <summary>
        /// Polygon points as inner lists of numbers; the list starts empty instead of null.
        /// </summary>
        [JsonProperty("wall_polygon")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();

        [JsonProperty("wall_type")]
        public string Type { get; set; }

        [JsonProperty("wall_required")]
        public bool Required { get; set; }

        [JsonProperty("top_wall")]
        public double TopWall { get; set; }

        [JsonProperty("bottom_wall")]
        public double BottomWall { get; set; }

        [JsonProperty("requires_easement")]
        public bool RequiresEasement { get; set; }

        [JsonProperty("stem_wall_allowed")]
        public bool StemWallAllowed { get; set; }

        [JsonProperty("retaining_wall_side_allowed")]
        public bool RetainingWallSideAllowed { get; set; }

        [JsonProperty("retaining_wall_rear_allowed")]
        public bool RetainingWallRearAllowed { get; set; }
    }
}
