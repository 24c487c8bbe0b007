/*
 * Defines the JSON shape of a block-lot state document using Newtonsoft.Json. BlockLots maps fixed
 * snake_case and camelCase keys onto identifiers, geometry handles, lots, issues, preset
 * references, export settings and zone data. PresetReference is the id/name pair held in its
 * preset list. Every collection property and ExportSettings starts as a new instance, so a freshly
 * built object serializes empty arrays and an empty settings object instead of null. Two
 * properties are routed through custom converters instead of default serialization: Lots and
 * PresetParameters.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class BlockLots
    {
        // Basic Properties

        [JsonProperty("type")]
        public string Type { get; set; } // "current_state" | "export_window_state" | "modal_state"

        [JsonProperty("uuid")]
        public string Uuid { get; set; } // From Base.UUID

        [JsonProperty("version")]
        public string Version { get; set; } // "1.0"

        [JsonProperty("project_id")]
        public string ProjectId { get; set; } // From Project.ID

        [JsonProperty("lot_set_id")]
        public string LotSetId { get; set; }

        [JsonProperty("lot_set_name")]
        public string LotSetName { get; set; }

        [JsonProperty("solution_id")]
        public string SolutionId { get; set; }

        [JsonProperty("job_id")]
        public string JobId { get; set; }

        /// <summary>
        /// Nullable so that a missing key or a JSON null reads back as null instead of 0.
        /// </summary>
        [JsonProperty("export_session_id")]
        public int? ExportSessionId { get; set; }

        [JsonProperty("area_id")]
        public string AreaId { get; set; }

        [JsonProperty("export_item_type")]
        public string ExportItemType { get; set; }

        [JsonProperty("testing_file_id")]
        public string TestingFileId { get; set; }

        [JsonProperty("testing_file_version_id")]
        public string TestingFileVersionId { get; set; }

        // Geometry Properties
        [JsonProperty("lotset_polygon")]
        public object LotSetPolygon { get; set; }

        [JsonProperty("active_project_export_ids")]
        public List<string> ActiveProjectExportIds { get; set; } = new List<string>();

        /// <summary>
        /// The wire key is "elements", not "lots". Reading and writing go through
        /// BlockLotsElementsConverter instead of the default list handling.
        /// </summary>
        [JsonProperty("elements")]
        [JsonConverter(typeof(BlockLotsElementsConverter))]
        public List<Lot> Lots { get; set; } = new List<Lot>();

        /// <summary>
        /// The JSON key "curb_handles" is what is exchanged. Renaming the C# property is harmless,
        /// but changing this attribute string changes the document format.
        /// </summary>
        [JsonProperty("curb_handles")]
        public List<string> CurbsIds { get; set; } = new List<string>();

        [JsonProperty("limit_of_grade_handles")]
        public List<string> LimitOfGradeHandles { get; set; } = new List<string>();

        [JsonProperty("adjacent_lot_line_handles")]
        public List<string> AdjacentLotLineHandles { get; set; } = new List<string>();

        /// <summary>
        /// Unlike Lots, this list of Lot uses default serialization with no custom converter.
        /// </summary>
        [JsonProperty("adjacent_lot_elevation_lots")]
        public List<Lot> AdjacentLotElevationLots { get; set; } = new List<Lot>();

        [JsonProperty("grade_issue")]
        public List<GradeIssue> GradeIssue { get; set; } = new List<GradeIssue>();

        [JsonProperty("drainage_check")]
        public List<ElevationPoint> DrainageCheck { get; set; } = new List<ElevationPoint>();

        /// <summary>
        /// Preset parameters for the subassemblies.
        /// Serialized as a single object if there's only one item (for backward compatibility/test expectations)
        /// or as an array if there are multiple.
        /// </summary>
        [JsonProperty("preset_parameters")]
        [JsonConverter(typeof(SingleOrArrayConverter<PresetReference>))]
        public List<PresetReference> PresetParameters { get; set; } = new List<PresetReference>();

        /// <summary>
        /// Starts as a default instance, so callers can read settings without a null check on a new
        /// object.
        /// </summary>
        [JsonProperty("export_settings")]
        public ExportSettings ExportSettings { get; set; } = new ExportSettings();


        /// <summary>
        /// The keys switch to camelCase from here on. The exact spelling in each attribute must
        /// match what the document producer writes.
        /// </summary>
        [JsonProperty("zoneWallStore")]
        public List<ZoneWall> ZoneWallStore { get; set; } = new List<ZoneWall>();

        /// <summary>
        /// Zone boundary polylines per zone.
        /// </summary>
        [JsonProperty("zoneBoundaries")]
        public List<ZoneBoundaryEntry> ZoneBoundaries { get; set; } = new List<ZoneBoundaryEntry>();

        /// <summary>
        /// Chosen "High" central grading point per zone.
        /// </summary>
        [JsonProperty("zoneHighCentralPoints")]
        public List<ZoneHighCentralPointEntry> ZoneHighCentralPoints { get; set; } = new List<ZoneHighCentralPointEntry>();
    }

    /// <summary>
    /// One id/name entry in PresetParameters. When the list has a single item, it is written as a
    /// bare object instead of an array.
    /// </summary>
    public class PresetReference
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
