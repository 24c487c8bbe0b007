/*
 * Builds the graph-visualization payload from a GraphWrapper and then fills in extra details.
 * BuildSnapshot produces the data object, and most of the other public methods edit that object in
 * place: they align naked flags, add node hangs and pre-file issues, and append context-layer
 * edges. SyncGraphOverlapFlagsFromLotLines is the exception: it writes IsOverlapping onto the
 * graph's own nodes, not onto a data object. Every method is static and works only on its
 * arguments, and each one returns early on null or empty input.
 */
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
	public static class GraphVisualizationSnapshotService
	{
		public static GraphVisualizationData BuildSnapshot(GraphWrapper graph, string stage, string lineWorkType, IEnumerable<string> previousSteps)
		{
			return graph.ToVisualizationData(stage, lineWorkType, previousSteps);
		}

		/// <summary>
		/// Graph adjacency nodes can merge distinct naked positions within the snap tolerance.
		/// Align IsNaked with the open-end positions before streaming the graph.
		/// </summary>
		public static void AlignNakedFlagsToOpenEnds(
			GraphVisualizationData data,
			IReadOnlyList<NodeWrapper> openEnds)
		{
			// An empty openEnds list gets past this check, so every node with an adjacency of 1
			// then ends up with IsNaked set to false.
			if (data?.Nodes == null || openEnds == null)
				return;

			// Keys use exact round-trip text, so a node matches an open end only when both
			// coordinates are bit-identical; 10.5 and 10.5000001 do not match.
			var keys = new HashSet<string>();
			foreach (var end in openEnds)
			{
				var p = end?.OriginalPosition;
				if (p != null)
					keys.Add(PositionKey(p.X, p.Y));
			}

			foreach (var node in data.Nodes)
			{
				if (node == null)
					continue;

				// Nodes with any other adjacency keep the IsNaked value they already had.
				if (node.Adjacency == 1)
				{
					node.IsNaked = keys.Contains(PositionKey(node.X, node.Y));
				}
			}
		}

		/// <summary>
		/// The "R" format with the invariant culture keeps the text culture-independent, so a comma
		/// decimal separator cannot appear; the point (1.5, 2) becomes "1.5|2".
		/// </summary>
		private static string PositionKey(double x, double y)
		{
			return x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
				   y.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Lot line wrappers can flag overlaps after graph build; align graph nodes for visualization.
		/// </summary>
		public static void SyncGraphOverlapFlagsFromLotLines(GraphWrapper graph, IList<GeometryWrapperBase> lotLineGeometries)
		{
			if (graph?.AdjacencyList == null || lotLineGeometries == null || lotLineGeometries.Count == 0)
			{
				return;
			}

			// The tolerance never drops below 0.0001, even when the global tolerance is zero or
			// negative.
			var tol = Math.Max(DocumentManager.GlobalEqualPointTolerance, 0.0001);
			var graphNodes = graph.AdjacencyList.Keys.Where(n => n != null).ToList();

			foreach (var edge in lotLineGeometries.OfType<EdgeWrapperBase>().Where(e => e?.Nodes != null))
			{
				foreach (var node in edge.Nodes.Where(n => n != null && n.IsOverlapping))
				{
					// A match by reference is tried first. If there is none, the first graph node
					// whose X and Y are each within tol is used, which is a square window rather
					// than a radius.
					var graphNode = graphNodes.FirstOrDefault(n => ReferenceEquals(n, node));
					if (graphNode == null && node.OriginalPosition != null)
					{
						graphNode = graphNodes.FirstOrDefault(n =>
						{
							var p = n?.OriginalPosition;
							return p != null
								&& Math.Abs(p.X - node.OriginalPosition.X) <= tol
								&& Math.Abs(p.Y - node.OriginalPosition.Y) <= tol;
						});
					}

					if (graphNode != null)
					{
						// The flag is only ever set to true here, never cleared, so earlier
						// overlap flags stay.
						graphNode.IsOverlapping = true;
					}
				}
			}
		}
		public static void EnrichWithValidatedNodeHangs(GraphVisualizationData data, IList<GeometryWrapperBase> lotLineGeometries)
		{
			if (data == null || lotLineGeometries == null || lotLineGeometries.Count == 0)
			{
				return;
			}

			var edges = lotLineGeometries
				.OfType<EdgeWrapperBase>()
				.Where(edge => edge != null && !edge.FullyEnclosed)
				.ToList();
			if (edges.Count == 0)
			{
				return;
			}

			var tol = Math.Max(DocumentManager.GlobalEqualPointTolerance, 0.0001);
			var seen = new HashSet<string>();
			var hangIndex = 0;

			foreach (var edge in edges)
			{
				// If NodesResult is not a List of OperationResult, the cast yields null and the
				// edge is skipped.
				var nodesResult = edge.Attributes?.NodesResult?.Value as List<OperationResult>;
				if (nodesResult == null)
				{
					continue;
				}

				foreach (var operation in nodesResult.Where(op =>
					op != null
					&& op.ActionResultType == ActionResultType.Valid
					&& !string.IsNullOrEmpty(op.FlagHandleId)))
				{
					if (!(operation.Value is PointDistanceError distanceError))
					{
						continue;
					}

					if (distanceError.ErrorType != NodeErrorType.Overhang
						&& distanceError.ErrorType != NodeErrorType.Underhang)
					{
						continue;
					}

					// The naked node's original position is preferred over the error's own point.
					var point = distanceError.NakedNode?.OriginalPosition ?? distanceError.Point;
					if (point == null)
					{
						continue;
					}

					var hangType = distanceError.ErrorType == NodeErrorType.Overhang ? "overhang" : "underhang";
					// Hangs are deduplicated by handle pair across all edges, with a null HandleId
					// treated as empty, so the same pair reported by two edges is added once.
					var seenKey = (operation.HandleId ?? string.Empty) + "|" + operation.FlagHandleId;
					if (!seen.Add(seenKey))
					{
						continue;
					}

					// nodeId can be null when no node is close enough; the hang is still added,
					// but no node gets flagged.
					var nodeId = FindGraphNodeId(data.Nodes, point.X, point.Y, tol);
					var hang = new GraphNodeHangDto
					{
						Id = "nh" + hangIndex++,
						HangType = hangType,
						NodeId = nodeId,
						X = point.X,
						Y = point.Y,
						Z = point.Z,
						Distance = distanceError.Distance,
						CurrentHandleId = distanceError.CurrentCurveHandleId,
						TestingHandleId = distanceError.TestingCurveHandleId
					};

					data.NodeHangs.Add(hang);

					if (!string.IsNullOrEmpty(nodeId))
					{
						var graphNode = data.Nodes.FirstOrDefault(n => n.Id == nodeId);
						if (graphNode != null)
						{
							if (hangType == "overhang")
							{
								graphNode.IsOverhang = true;
							}
							else
							{
								graphNode.IsUnderhang = true;
							}
						}
					}
				}
			}

			// These counts are recomputed over all NodeHangs, including any that were present
			// before this call.
			data.OverhangCount = data.NodeHangs.Count(h => h.HangType == "overhang");
			data.UnderhangCount = data.NodeHangs.Count(h => h.HangType == "underhang");
			data.NodeErrorCount = data.OverhangCount + data.UnderhangCount;
		}

		/// <summary>
		/// Pre-file checks (naked ends, flags, lot overlaps) that exist on the drawing without graph node errors.
		/// </summary>
		public static void EnrichWithPreFileCheckIssues(GraphVisualizationData data, IReadOnlyList<PreFileCheckDefect> defects)
		{
			if (data == null || defects == null || defects.Count == 0)
			{
				return;
			}

			for (var i = 0; i < defects.Count; i++)
			{
				var d = defects[i];
				if (d == null)
					continue;
				// Ids come from the defect index, so a skipped null defect leaves a gap, for
				// example i0 followed by i2.
				data.Issues.Add(new GraphIssueDto
				{
					Id = "i" + i,
					RuleId = d.RuleId,
					Severity = d.Severity.ToString(),
					ErrorType = d.ErrorType.ToString(),
					Handle = d.Handle,
					X = d.X,
					Y = d.Y,
					Message = d.Message,
					LayerName = d.LayerName,
					Key = d.Key,
					Dismissed = d.Dismissed,
				});
			}
		}

		public static void AppendContextLayerEdges(GraphVisualizationData data, BlockLotElements blockLotElements)
		{
			if (data == null || blockLotElements == null)
			{
				return;
			}

			AppendLayer(data, LayerManager.RIGHT_OF_WAY_JSON_NAME, blockLotElements.RightOfAways);
			AppendLayer(data, LayerManager.CURB_JSON_NAME, blockLotElements.Curbs);
			AppendLayer(data, LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, blockLotElements.EdgeOfPavements);
			AppendLayer(data, LayerManager.SIDEWALK_JSON_NAME, blockLotElements.Sidewalks);
			AppendLayer(data, LayerManager.PROPERTY_LINE_JSON_NAME, blockLotElements.PropertyLines);
			AppendLayer(data, LayerManager.POND_TOP_OF_BANK_JSON_NAME, blockLotElements.PondTopOfBanks);
			AppendLayer(data, LayerManager.LIMIT_OF_GRADE_JSON_NAME, blockLotElements.LimitOfGrades);
			AppendLayer(data, LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, blockLotElements.LimitOfExclusions);
		}

		private static void AppendLayer(GraphVisualizationData data, string layerJsonName, BlockLotElementsStructure? structure)
		{
			// A missing structure and one that reports IsNull are both skipped.
			if (!structure.HasValue || structure.Value.IsNull)
			{
				return;
			}

			data.AppendContextEdges(layerJsonName, structure.Value.Item1);
		}

		/// <summary>
		/// Uses Euclidean distance, so the search area is a circle, unlike the per-axis check in
		/// SyncGraphOverlapFlagsFromLotLines. With a tolerance of 0.0001 and nodes at distances
		/// 0.00005 and 0.00002, the second node is returned.
		/// </summary>
		private static string FindGraphNodeId(IList<GraphNodeDto> nodes, double x, double y, double tolerance)
		{
			if (nodes == null || nodes.Count == 0)
			{
				return null;
			}

			GraphNodeDto best = null;
			var bestDist = double.MaxValue;
			foreach (var node in nodes)
			{
				var dx = node.X - x;
				var dy = node.Y - y;
				var dist = Math.Sqrt(dx * dx + dy * dy);
				// The strict less-than means that on a tie the node that comes first in the list
				// wins.
				if (dist <= tolerance && dist < bestDist)
				{
					best = node;
					bestDist = dist;
				}
			}

			return best?.Id;
		}
	}
}
