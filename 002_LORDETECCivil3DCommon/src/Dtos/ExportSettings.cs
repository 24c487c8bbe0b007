/*
 * Declares Newtonsoft.Json data shapes for export: a wall tied to a zone id with its geometry and
 * two metadata flags, a plain x/y/z point, and a flat settings object in which feature toggles sit
 * beside the layer and style names that go with them. Serialization depends only on the
 * JsonProperty strings, so C# property names can change freely while the quoted keys form the wire
 * contract. Nested objects start as new instances, so a payload that omits them still yields an
 * empty object rather than null.
 */
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// One wall record for each zone; ZoneId links it to a zone, and WallLocation and WallType are
    /// free strings with no validation here.
    /// </summary>
    public class ZoneWall
    {
        [JsonProperty("zoneId")]
        public int ZoneId { get; set; }

        [JsonProperty("wallHeight")]
        public double WallHeight { get; set; }

        [JsonProperty("wallLocation")]
        public string WallLocation { get; set; }

        [JsonProperty("wallType")]
        public string WallType { get; set; }

        /// <summary>
        /// Geometry and Metadata default to empty objects so readers can dereference them when the
        /// JSON leaves the key out; an explicit null in the JSON still replaces them with null.
        /// </summary>
        [JsonProperty("geometry")]
        public WallGeometry Geometry { get; set; } = new();

        [JsonProperty("metadata")]
        public WallMetadata Metadata { get; set; } = new();
    }

    /// <summary>
    /// Holds the wall outline as point lists. WallSegments is a list of point lists, so each inner
    /// list is a separate run of points, and nothing here requires the three lists to match in
    /// length.
    /// </summary>
    public class WallGeometry
    {
        [JsonProperty("bottomPoints")]
        public System.Collections.Generic.List<Point3D> BottomPoints { get; set; } = new();

        [JsonProperty("topPoints")]
        public System.Collections.Generic.List<Point3D> TopPoints { get; set; } = new();

        [JsonProperty("wallSegments")]
        public System.Collections.Generic.List<System.Collections.Generic.List<Point3D>> WallSegments { get; set; } = new();
    }

    public class WallMetadata
    {
        [JsonProperty("requiresEasement")]
        public bool RequiresEasement { get; set; }

        [JsonProperty("allowed")]
        public bool Allowed { get; set; }
    }

    /// <summary>
    /// Plain serializable point with lowercase keys and no behavior.
    /// </summary>
    public class Point3D
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }

    /// <summary>
    /// Export options arrive as snake_case keys. Most boolean toggles are followed by a layer name,
    /// and often a style name, used when that output is on. The retaining and stem groups carry a
    /// layer but no style.
    /// </summary>
    public class ExportSettings
    {
        [JsonProperty("surface_slope_labels")]
        public bool SurfaceSlopeLabels { get; set; }
        
        [JsonProperty("surface_slope_label_layer")]
        public string SurfaceSlopeLabelLayer { get; set; }

        [JsonProperty("surface_slope_label_style")]
        public string SurfaceSlopeLabelStyle { get; set; }

        /// <summary>
        /// Key spellings are not uniform: this group mixes surface_elevation_point_layer with
        /// surface_elevation_points_style, so a producer must send each key exactly as written
        /// here.
        /// </summary>
        [JsonProperty("surface_elevation_points")]
        public bool SurfaceElevationPoints { get; set; }

        [JsonProperty("surface_elevation_point_layer")]
        public string SurfaceElevationPointLayer { get; set; }

        [JsonProperty("surface_elevation_points_style")]
        public string SurfaceElevationPointsStyle { get; set; }

        [JsonProperty("surface_elevation_points_label_style")]
        public string SurfaceElevationPointsLabelStyle { get; set; }

        [JsonProperty("surface_prefix")]
        public string SurfacePrefix { get; set; }

        [JsonProperty("wall_labels")]
        public bool WallLabels { get; set; }

        [JsonProperty("wall_label_layer")]
        public string WallLabelLayer { get; set; }

        [JsonProperty("wall_label_style")]
        public string WallLabelStyle { get; set; }

        [JsonProperty("drainage_labels")]
        public bool DrainageLabels { get; set; }

        [JsonProperty("drainage_label_layer")]
        public string DrainageLabelLayer { get; set; }

        [JsonProperty("drainage_label_style")]
        public string DrainageLabelStyle { get; set; }

        [JsonProperty("setbacks_in_2d")]
        public bool SetbacksIn2d { get; set; }

        [JsonProperty("setback_layer")]
        public string SetbackLayer { get; set; }

        [JsonProperty("setback_label_style")]
        public string SetbackLabelStyle { get; set; }

        /// <summary>
        /// LotType is a toggle, not a type value; it pairs with the layer and label style strings
        /// that follow it.
        /// </summary>
        [JsonProperty("lot_type")]
        public bool LotType { get; set; }

        [JsonProperty("lot_type_layer")]
        public string LotTypeLayer { get; set; }

        [JsonProperty("lot_type_label_style")]
        public string LotTypeLabelStyle { get; set; }

        [JsonProperty("finished_floor")]
        public bool FinishedFloor { get; set; }

        [JsonProperty("finished_floor_layer")]
        public string FinishedFloorLayer { get; set; }

        [JsonProperty("finished_floor_label_style")]
        public string FinishedFloorLabelStyle { get; set; }

        [JsonProperty("pad_labels")]
        public bool PadLabels { get; set; }

        [JsonProperty("pad_label_layer")]
        public string PadLabelLayer { get; set; }

        [JsonProperty("pad_label_style")]
        public string PadLabelStyle { get; set; }

        [JsonProperty("retaining_top_of_wall")]
        public bool RetainingTopOfWall { get; set; }

        [JsonProperty("retaining_top_of_wall_layer")]
        public string RetainingTopOfWallLayer { get; set; }

        [JsonProperty("retaining_bottom_of_wall")]
        public bool RetainingBottomOfWall { get; set; }

        [JsonProperty("retaining_bottom_of_wall_layer")]
        public string RetainingBottomOfWallLayer { get; set; }

        [JsonProperty("retaining_wall_type")]
        public bool RetainingWallType { get; set; }

        [JsonProperty("retaining_wall_type_layer")]
        public string RetainingWallTypeLayer { get; set; }

        [JsonProperty("stem_top_of_wall")]
        public bool StemTopOfWall { get; set; }

        [JsonProperty("stem_top_of_wall_layer")]
        public string StemTopOfWallLayer { get; set; }

        [JsonProperty("stem_bottom_of_wall")]
        public bool StemBottomOfWall { get; set; }

        [JsonProperty("stem_bottom_of_wall_layer")]
        public string StemBottomOfWallLayer { get; set; }

        [JsonProperty("stem_wall_type")]
        public bool StemWallType { get; set; }

        [JsonProperty("stem_wall_type_layer")]
        public string StemWallTypeLayer { get; set; }
    }
}
