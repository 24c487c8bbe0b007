using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos;

// Pre-file-check defect: one failing rule instance, located by AutoCAD handle + screen position.
// Serialized to the frontend as-is (the report + camera navigation key off Handle / X / Y).
public sealed class PreFileCheckDefect
{
	[JsonProperty("ruleId")]
	public string RuleId { get; set; }

	[JsonProperty("severity")]
	[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public PreFileCheckSeverity Severity { get; set; }

	[JsonProperty("handle")]
	public string Handle { get; set; }

	[JsonProperty("x")]
	public double X { get; set; }

	[JsonProperty("y")]
	public double Y { get; set; }

	[JsonProperty("message")]
	public string Message { get; set; }

	[JsonProperty("errorType")]
	[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public GradingErrorType ErrorType { get; set; }

	[JsonProperty("layerName")]
	public string LayerName { get; set; }

	/// <summary>
	/// Identity used to match dismissals and live states across runs; see
	/// PreFileCheckDismissPayload and PreFileCheckLiveSnapshot.
	/// </summary>
	[JsonProperty("key")]
	public string Key { get; set; }

	// True when the defect has been dismissed. Dismissed defects stay in the result but no
	// longer count toward Passed.
	[JsonProperty("dismissed")]
	public bool Dismissed { get; set; }

	// The other end of a relational defect, so "zoom to pair" can fit-to-view the whole violation.
	// Omitted from JSON when null.
	[JsonProperty("partnerHandle", NullValueHandling = NullValueHandling.Ignore)]
	public string PartnerHandle { get; set; }
}

// Payload of the mark-defect-dismissed command. Handle/RuleId/ErrorType/X/Y are the type + location
// fallback when the key cannot be matched.
public class PreFileCheckDismissPayload
{
	[JsonProperty("key")]
	public string Key { get; set; }

	[JsonProperty("handle")]
	public string Handle { get; set; }

	[JsonProperty("ruleId")]
	public string RuleId { get; set; }

	/// <summary>
	/// Plain string here, while the defect serializes ErrorType through StringEnumConverter, so the
	/// value is the enum member name.
	/// </summary>
	[JsonProperty("errorType")]
	public string ErrorType { get; set; }

	/// <summary>
	/// Nullable so a dismissal without a position can be told apart from one at (0, 0).
	/// </summary>
	[JsonProperty("x")]
	public double? X { get; set; }

	[JsonProperty("y")]
	public double? Y { get; set; }
}

// Read/execute context for the pre-file-check runner.
public sealed class PreFileCheckContext
{
	public GraphWrapper Graph { get; set; }

	public IReadOnlyList<GeometryWrapperBase> SubEdges { get; set; }

	public BlockLotElements Elements { get; set; }
	/// <summary>
	/// Initialized empty; ObjectId values come from the open drawing's database and are not valid
	/// across sessions.
	/// </summary>
	public IReadOnlyList<ObjectId> SurfaceIds { get; set; } = new List<ObjectId>();

	// The single combined TIN surface handle, when present. Null when surfaces are individual or the
	// combined TIN is absent.
	public ObjectId? CombinedSurfaceId { get; set; }

	public IReadOnlyList<NodeWrapper> OpenEndNodes { get; set; }

	// Zones exempt from the close-overlap rule. Empty when nothing is defined.
	public LimitOfExclusionZones ExclusionZones { get; set; } = LimitOfExclusionZones.None;

	/// <summary>
	/// Internal, so only this assembly can supply resolved overlaps.
	/// </summary>
	internal IReadOnlyList<LORDETEC.Civil3D.Common.Core.PreFileCheck.ResolvedOverlap> Overlaps { get; set; }
	public double Tolerance { get; set; }
}

// Result of the pre-file check.
public sealed class PreFileCheckResult
{
	// Passed ≡ no non-dismissed Hard defect.
	[JsonProperty("passed")]
	public bool Passed { get; set; }

	[JsonProperty("defects")]
	public List<PreFileCheckDefect> Defects { get; set; } = new();

	[JsonProperty("contentHash")]
	public string ContentHash { get; set; }

	[JsonProperty("ranAtUtc")]
	public DateTime RanAtUtc { get; set; }

	/// <summary>
	/// True for a null sequence or when no Hard defect remains undismissed. Null entries and Soft
	/// or other severities never fail the check.
	/// </summary>
	public static bool ComputePassed(IEnumerable<PreFileCheckDefect> defects)
		=> defects is null || !defects.Any(d => d is not null && d.Severity == PreFileCheckSeverity.Hard && !d.Dismissed);
}

// Compact persisted form of a pre-file-check outcome.
public sealed class PreFileCheckResultSummary
{
	[JsonProperty("passed")]
	public bool Passed { get; set; }

	[JsonProperty("contentHash")]
	public string ContentHash { get; set; }

	[JsonProperty("ranAtUtc")]
	public DateTime RanAtUtc { get; set; }

	[JsonProperty("hardDefectCount")]
	public int HardDefectCount { get; set; }

	/// <summary>
	/// Hard defect counts keyed by rule id, serialized as "hardByRule".
	/// </summary>
	[JsonProperty("hardByRule")]
	public Dictionary<string, int> HardDefectsByRule { get; set; } = new();

	[JsonProperty("checkedLayers")]
	public List<string> CheckedLayers { get; set; } = new();

	[JsonProperty("dismissedKeys")]
	public List<string> DismissedKeys { get; set; } = new();

	/// <summary>
	/// Drawing handle seed recorded at check time, which allows later comparison with the drawing's
	/// current value.
	/// </summary>
	[JsonProperty("handseedAtCheck")]
	public string HandseedAtCheck { get; set; }
}

// Live state of one persisted defect for the "checked" indicator.
public sealed class PreFileCheckLiveEntry
{
	/// <summary>
	/// State values are these two string constants rather than an enum, so the frontend compares
	/// the literal text.
	/// </summary>
	public const string Resolved = "resolved";
	public const string NeedsRecheck = "needs_recheck";

	[JsonProperty("state")]
	public string State { get; set; }

	// The failing signal when state == needs_recheck.
	[JsonProperty("reason")]
	public string Reason { get; set; }
}

// Input of the findings indicator.
public sealed class PreFileCheckLiveSnapshot
{
	[JsonProperty("drawingChangedSinceCheck")]
	public bool DrawingChangedSinceCheck { get; set; }

	// defect.Key → live state for every persisted defect.
	[JsonProperty("liveStates")]
	public Dictionary<string, PreFileCheckLiveEntry> LiveStates { get; set; } = new(StringComparer.Ordinal);

	[JsonProperty("erasedHandles")]
	public List<string> ErasedHandles { get; set; } = new();
}
