/*
 * Defines the snake_case JSON shapes sent to the Graph tab: one top-level payload carrying the
 * stage, line work type, tolerance and defect counts beside lists of nodes, edges, close hangs,
 * overlap highlights, node hangs and issues, plus the node and issue records those lists hold. The
 * types carry no logic; the producer fills them and Json.NET writes the property names given in
 * each JsonProperty attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos;

// DTO for the frontend Graph visualization tab. Serialized snake_case.
public class GraphVisualizationData
{
	[JsonProperty("document_session_id")]
	public string DocumentSessionId { get; set; }

	[JsonProperty("stage")]
	public string Stage { get; set; }

	[JsonProperty("line_work_type")]
	public string LineWorkType { get; set; }

	[JsonProperty("tolerance")]
	public double Tolerance { get; set; }

	/// <summary>
	/// The four counts are plain values set by the producer; nothing here derives them from, or
	/// keeps them in step with, the lists below.
	/// </summary>
	[JsonProperty("overlap_count")]
	public int OverlapCount { get; set; }

	[JsonProperty("overhang_count")]
	public int OverhangCount { get; set; }

	[JsonProperty("underhang_count")]
	public int UnderhangCount { get; set; }

	[JsonProperty("node_error_count")]
	public int NodeErrorCount { get; set; }

	/// <summary>
	/// Every list starts as an empty list, so one the producer never fills serializes as [] rather
	/// than null.
	/// </summary>
	[JsonProperty("previous_steps")]
	public List<string> PreviousSteps { get; set; } = new();

	[JsonProperty("nodes")]
	public List<GraphNodeDto> Nodes { get; set; } = new();

	[JsonProperty("edges")]
	public List<GraphEdgeDto> Edges { get; set; } = new();

	[JsonProperty("close_hangs")]
	public List<CloseHangDto> CloseHangs { get; set; } = new();

	[JsonProperty("overlap_highlights")]
	public List<GraphOverlapHighlightDto> OverlapHighlights { get; set; } = new();

	[JsonProperty("node_hangs")]
	public List<GraphNodeHangDto> NodeHangs { get; set; } = new();

	// Pre-file-check defects as inspection marks. Initialized empty, never null.
	[JsonProperty("issues")]
	public List<GraphIssueDto> Issues { get; set; } = new();
}

// One pre-file-check defect as it appears on the Graph canvas: an inspection mark at the
// defect's (x, y), with the entity handle of the object.
public class GraphIssueDto
{
	[JsonProperty("id")]
	public string Id { get; set; }

	[JsonProperty("rule_id")]
	public string RuleId { get; set; }

	[JsonProperty("severity")]
	public string Severity { get; set; }

	[JsonProperty("error_type")]
	public string ErrorType { get; set; }

	[JsonProperty("handle")]
	public string Handle { get; set; }

	[JsonProperty("x")]
	public double X { get; set; }

	[JsonProperty("y")]
	public double Y { get; set; }

	[JsonProperty("message")]
	public string Message { get; set; }

	[JsonProperty("layer_name")]
	public string LayerName { get; set; }

	[JsonProperty("key")]
	public string Key { get; set; }

	[JsonProperty("dismissed")]
	public bool Dismissed { get; set; }
}

/// <summary>
/// One graph vertex at (x, y, z) with its adjacency count and independent boolean flags; nothing
/// here makes the flags mutually exclusive, so a node may be marked overlapping and overhang at
/// once.
/// </summary>
public class GraphNodeDto
{
	[JsonProperty("id")]
	public string Id { get; set; }

	[JsonProperty("x")]
	public double X { get; set; }

	[JsonProperty("y")]
	public double Y { get; set; }

	[JsonProperty("z")]
	public double Z { get; set; }

	[JsonProperty("adjacency")]
	public int Adjacency { get; set; }

	[JsonProperty("is_naked")]
	public bool IsNaked { get; set; }

	[JsonProperty("is_isolated")]
	public bool IsIsolated { get; set; }

	[JsonProperty("merged_count")]
	public int MergedCount { get; set; }

	[JsonProperty("is_overlapping")]
	public bool IsOverlapping { get; set; }

	[JsonProperty("is_overhang")]
	public bool IsOverhang { get; set; }

	[JsonProperty("is_underhang")]
	public bool IsUnderhang { get; set; }
}
