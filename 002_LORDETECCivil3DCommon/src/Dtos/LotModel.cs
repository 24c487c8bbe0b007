/*
 * JSON models for lots: a lot with its type, status, grading values, elements, centroid, driveway
 * slopes and adjacent open spaces; lot lines with segments and graded sub-segments; and a graded
 * segment with its points. The typed views LotType, LotGradingStatus and LineType are not stored.
 * Each read re-parses the raw JSON string with capitalization and Enum.TryParse.
 */
using System;
using System.Collections.Generic;
using Acsc = Autodesk.Civil.DataShortcuts;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Utils;
using Autodesk.Civil.DatabaseServices;
using GeD = Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public class Lot
    {
        [JsonProperty("uuid")]
        public Guid Uuid { get; set; }

        [JsonProperty("id_lot")]
        public double Id { get; set; }

        /// <summary>
        /// A public field, not a property; Newtonsoft maps it to lot_type, and LotType parses it.
        /// </summary>
        [JsonProperty("lot_type")]
        public string _type;
        private LotType _lotType;

        /// <summary>
        /// Private but still mapped by its JsonProperty attribute; this lot_status value, not the
        /// status key below, feeds LotGradingStatus.
        /// </summary>
        [JsonProperty("lot_status")]
        private string _status {  get; set; }

        [JsonProperty("status")]
        public string Status { 
            get; 
            set; 
        }

        [JsonProperty("preset_id")]
        public string PresetId { get; set; }

        [JsonProperty("open_space")]
        private bool OpenSpace { get; set; }

        [JsonProperty("is_corner")]
        public bool IsCorner { 
            get; 
            set; 
        }

        [JsonProperty("rw_distance")]
        public double RightOfWaysDistance { get; set; }

        [JsonProperty("FF")]
        public double FinishedFloor { get; set; } = 0;

        [JsonProperty("PAD")]
        public double Pad { get; set; } = 0;

        [JsonProperty("side_setback_slope")]
        public double? SideSetbackSlope { get; set; }

        [JsonProperty("rear_setback_slope")]
        public double? RearSetbackSlope { get; set; }

        /// <summary>
        /// Not serialized. Returns the largest value in DrivewaySlope, or null when the list is
        /// null or empty. For example, [0.02, 0.05, 0.03] gives 0.05, and [-0.04] gives -0.04,
        /// because the scan starts from the first element and not from zero.
        /// </summary>
        [JsonIgnore]
        public double? SteepestDrivewaySlope
        {
            get
            {
                if (DrivewaySlope == null || DrivewaySlope.Count == 0)
                    return null;

                double maxSlope = DrivewaySlope[0];

                for (int i = 1; i < DrivewaySlope.Count; i++)
                {
                    if (DrivewaySlope[i] > maxSlope)
                        maxSlope = DrivewaySlope[i];
                }

                return maxSlope;
            }
        }

        [JsonProperty("elements")]
        public LotModelElement Elements { get; set; } = new LotModelElement();

        /// <summary>
        /// Starts with x, y and z keys at 0, so a new lot already has all three.
        /// </summary>
        [JsonProperty("centroid")]
        public Dictionary<string, double> Centroid { get; set; } = new Dictionary<string, double>
        {
            { "x", 0.0 },
            { "y", 0.0 },
            { "z", 0.0 }
        };

        [JsonProperty("driveway_slope")]
        [JsonConverter(typeof(SingleOrArrayConverter<double>))]
        public List<double> DrivewaySlope { get; set; } = new List<double>();

        [JsonProperty("requires_easement")]
        public bool RequiresEasement { get; set; }

        [JsonProperty("adjacent_zones")]
        public List<Guid> AdjacentOpenSpaces { get; set; } = new List<Guid>();

        /// <summary>
        /// Each read capitalizes the first letter of _type and parses it. When TryParse fails, the
        /// enum's default value is returned instead of an exception, so an unknown type looks like
        /// the default member.
        /// </summary>
        public LotType LotType { get { Enum.TryParse<LotType>(StringUtils.CapitalizeFirstLetter(this._type), out _lotType); return _lotType; } }

        /// <summary>
        /// Same pattern over _status; the backing field is overwritten on every read, not cached.
        /// </summary>
        public LotGradeStatusType LotGradingStatus { get { Enum.TryParse<LotGradeStatusType>(StringUtils.CapitalizeFirstLetter(this._status), out _lotGradingStatus); return _lotGradingStatus; } }

        LotGradeStatusType _lotGradingStatus;
    }

    public class LotLine
    {
        [JsonProperty("curveId")]
        public string CurveId { get; set; }

        [JsonProperty("handleId")]
        public string HandleId { get; set; }

        [JsonProperty("featureline_reference_handleId")]
        public string FeatureLineReferenceHandleId { get; set; }

        [JsonProperty("segment")]
        public List<List<double>> Segment { get; set; }

        [JsonProperty("max_value")]
        public double MaxValue { get; set; }

        [JsonProperty("min_value")]
        public double MinValue { get; set; }

        /// <summary>
        /// Private and bound to line_type; LineType parses it the same way, falling back to the
        /// enum default.
        /// </summary>
        [JsonProperty("line_type")]
        private string _lotLineType { get; set; }

        [JsonProperty("grade")]
        public double Grade { get; set; }

        [JsonProperty("side_setback_slope")]
        public double SideSetbackSlope { get; set; }

        /// <summary>
        /// Both lists start empty, so readers need no null check unless the JSON sets them to null.
        /// </summary>
        [JsonProperty("sub_segments")]
        public List<Segment> SubSegments { get; set; } = new List<Segment>();

        [JsonProperty("side_setback_elevation")]
        public List<double> SideSetbackElevation { get; set; } = new List<double>();

        public LotLineType LineType { get { Enum.TryParse<LotLineType>(StringUtils.CapitalizeFirstLetter(this._lotLineType), out _lineType); return _lineType; } }

        LotLineType _lineType;
    }

    public class Segment
    {
        [JsonProperty("grade")]
        public double Grade { get; set; }

        [JsonProperty("segment")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();
    }
}
