using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
	public class LotLineSide : SegmentModel
	{
		[JsonProperty("side_setback_slope")]
		public double? SideSetbackSlope { get; set; }

		[JsonProperty("driveway_slope")]
		public double DrivewaySlope { get; set; }

		[JsonProperty("side_setback_elevation")]
		public List<double> SideSetbackElevation { get; set; } = new List<double>();

	}

	public class LotModelElement
	{
		[JsonProperty("zone")]
		public GradedZoneElement Zone { get; set; }

		[JsonProperty("lot_lines_side")]
		public List<LotLineSide> LotLinesSide { get; set; } = new List<LotLineSide>();

		[JsonProperty("lot_lines_central")]
		public List<SegmentModel> LotLinesCentral { get; set; } = new List<SegmentModel>();

		[JsonProperty("swales")]
		public List<SwaleSegmentModel> Swales { get; set; } = new List<SwaleSegmentModel>();

		[JsonProperty("setback_lines")]
		public List<List<List<double>>> SetbackLines { get; set; } = new List<List<List<double>>>();

		[JsonProperty("setback_segments")]
		public List<SetbackSegmentModel> SetbackSegments { get; set; } = new List<SetbackSegmentModel>();

		[JsonProperty("road_boundary_segments")]
		public List<CurbSegmentModel> RoadBoundarySegments { get; set; } = new List<CurbSegmentModel>();

		[JsonProperty("wall")]
		public List<WallSegmentModel> Wall { get; set; } = new List<WallSegmentModel>();

	}

	public class OperationResult
	{
		public ProcessType ProcessType { get; set; }

		/// <summary>
		/// Enum name of ProcessType, e.g. "Extensions"; null if ProcessType holds a value with no
		/// named member.
		/// </summary>
		public string OperationType => Enum.GetName(typeof(ProcessType), ProcessType);

		private ActionResultType _actionResultType;
		public ActionResultType ActionResultType
		{
			get => _actionResultType;
			set
			{
				_actionResultType = value;
			}
		}

		private object _value;
		public object Value
		{
			// Value is never null: a null read or write falls back to the per-ProcessType default.
			get => _value ?? GetDefaultValue();
			set => _value = value ?? GetDefaultValue();
		}

		private string _error;
		public string Error
		{
			get => _error ?? string.Empty;
			set => _error = value ?? string.Empty;
		}

		public bool HasError => !string.IsNullOrEmpty(Error);

		private string _handleId;
		public string HandleId
		{
			get => _handleId ?? string.Empty;
			set => _handleId = value ?? string.Empty;
		}

		/// <summary>
		/// Unlike HandleId, the getter has no fallback, so a null value only turns to empty through
		/// the setter or constructor.
		/// </summary>
		private string _flagHandleId;
		public string FlagHandleId
		{
			get => _flagHandleId;
			set => _flagHandleId = value ?? string.Empty;
		}

		public OperationResult(ProcessType type)
		{
			ProcessType = type;
			_actionResultType = ActionResultType.None;
			_value = GetDefaultValue();
			_handleId = string.Empty;
			_error = string.Empty;
			_flagHandleId = string.Empty;
		}

		/// <summary>
		/// Defaults by process: Extensions gets two empty EdgeExtension entries, Elevations gets
		/// [0, 0], Splits and PiPoints get 0, FeatureLines gets "None", and everything else gets a
		/// bare object.
		/// </summary>
		private object GetDefaultValue()
		{
			switch (ProcessType)
			{
				case ProcessType.Extensions:
					return new List<EdgeExtension>
					{
						new EdgeExtension(),
						new EdgeExtension()
					};
				case ProcessType.Splits:
				case ProcessType.PiPoints:
					return 0;
				case ProcessType.Elevations:
					return new List<double> { 0, 0 };
				case ProcessType.FeatureLines:
					return "None";
				case ProcessType.Nodes:
				case ProcessType.Remove:
				case ProcessType.AddAttributes:
				default:
					return new object();
			}
		}
	}

	public class PointDistancePair
	{
		public NodeWrapper Node;
		public double Distance;

		public PointDistancePair(NodeWrapper node, double distance)
		{
			Node = node;
			Distance = distance;
		}

		/// <summary>
		/// Null when Node is null.
		/// </summary>
		public Point3dWrapper Point => Node?.OriginalPosition;
	}

	// Plan_subdivision.bothsidescontour[0].segment_model[0].curveid	Curve id of the segment
	// Plan_subdivision.bothsidescontour[0].segment_model[0].line_type	Type of the segment. Central, side, Swale, Retaining wall, setback, road boundary
	// Plan_subdivision.bothsidescontour[0].segment (2D Point, List) list [ x ,y]
	//		The x, y coordinates of the two points that define the geometry of the segment. The segment is a linear geometry (avoid arcs or other geometries).
	//Plan_subdivision.bothsidescontour[0].gradeis the grade that must be applied to this segment
	// Plan_subdivision.bothsidescontour[0].maxvalue()and
	// Plan_subdivision.bothsidescontour[0].min_valueparameters exist in case of a random grade applied to the segment. They represent the max and min value of the random grade applied. The current version of the plan subdivision classes does not support random graded lots.
	public class SegmentModel
	{
		[JsonProperty("curveId")]
		public string CurveId { get; set; }

		/// <summary>
		/// Private but still serialized through JsonProperty, so older payloads carrying "handle"
		/// keep working; HandleId falls back to it.
		/// </summary>
		[JsonProperty("handle")]
		private string Handle { get; set; }

		[JsonProperty("handleId")]
		private string _handleId { get; set; }

		// Not a JSON member itself: with DefaultValueHandling.Populate (the panel's payload settings) it was set
		// to null as a missing member, wiping the "handleId" just read.
		[JsonIgnore]
		public string HandleId
		{
			// "handleId" takes precedence; "handle" is used only when "handleId" is absent.
			get => _handleId ?? Handle;
			set => _handleId = value;
		}

		[JsonProperty("featureline_reference_handleid")]
		public string FeatureLineReferenceHandleId { get; set; }

		// The x, y coordinates of the two points that define the geometry of the segment. The segment is a linear geometry (avoid arcs or other geometries).
		[JsonProperty("segment")]
		public List<List<double>> Segment { get; set; }

		[JsonProperty("max_value")]
		public double? MaxValue { get; set; }

		[JsonProperty("min_value")]
		public double? MinValue { get; set; }

		[JsonProperty("line_type")]
		private string _lineType { get; set; }

		[JsonIgnore]
		private LotLineType _lotLineType;

		// Required to avoid issues in case they are not set, due how we evaluate the line type calc in Subdivision
		public LotLineType LineType { 
			// Parsed on every read from the "line_type" string after capitalizing its first
			// letter, e.g. "swale" becomes "Swale". Unknown or missing text leaves the enum
			// default instead of throwing.
			get {
				Enum.TryParse(StringUtils.CapitalizeFirstLetter(_lineType), out LotLineType val);
				_lotLineType = val;
				return _lotLineType;
			} 
		}

		[JsonProperty("grade")]
		public double Grade { get; set; }

		[JsonProperty("sub_segments")]
		public List<SubSegment> SubSegments { get; set; } = new List<SubSegment>();
	}

	public class EdgeElevation : EdgeExtension
	{
		public string FlagHandleId { get; set; }

		public EdgeElevation() : base() { }
	}


	public class EdgeExtension
	{
		public string Name { get; set; }
		public double Distance { get; set; }
		public string HandleId { get; set; }
		public ActionResultType ActionResultType { get; set; }
		public string Error {  get; set; }
		/// <summary>
		/// A NaN distance, the default, becomes 0, and null name or handle becomes "None", so a
		/// default-built extension serializes without nulls.
		/// </summary>
		public EdgeExtension(string name = null, double distance = double.NaN, string handleId = null, ActionResultType resultType = ActionResultType.None)
		{
			Name = name ?? "None";
			Distance = double.IsNaN(distance) ? 0 : distance;
			HandleId = handleId ?? "None";
			ActionResultType = resultType;
		}

		public ExtensionInfo ToExtensionInfo()
		{
			var extensionInfo = new ExtensionInfo
			{
				ElevationName = Name,
				ClosestDistance = Distance,
				ExtensionResultType = ActionResultType,
                IsValid = ActionResultType != ActionResultType.None,
            };

			// ToggleIsValid runs after IsValid is set from ActionResultType and may override it.
			extensionInfo.ToggleIsValid(ActionResultType);

			return extensionInfo;
		}
	}

	public class ElevationPoint
	{
		[JsonProperty("x")]
		public double X { get; set; }

		[JsonProperty("y")]
		public double Y { get; set; }

		[JsonProperty("z")]
		public double Z { get; set; }

	}

	public class GradeIssue
	{
		[JsonProperty("id_lot")]
		public int LotId { get; set; }

		[JsonProperty("grade")]
		public double Grade { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }
	}
}
