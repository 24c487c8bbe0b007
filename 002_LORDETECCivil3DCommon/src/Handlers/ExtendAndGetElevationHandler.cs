using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.FeatureLine;

using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Handlers
{
	/// <summary>
	/// Extends the naked ends of the lot lines to the nearest valid target that
	/// <see cref="CollectExtensionDataHandler"/> recorded on each edge, and gives the moved end an
	/// elevation (3D only): the road surface of the projection elements at the new end, else the
	/// target edge's elevation there. A road element that receives an extension gets a split
	/// request queued at the meeting point; the commands apply the queue after corridor work.
	/// </summary>
	public class ExtendAndGetElevationHandler : BaseExtensionHandler, IExtendAndGetElevationHandler
	{
		private static readonly object _pendingLock = new object();
		private static readonly List<RoadElementSplitRequest> _pendingRoadElementSplits = new List<RoadElementSplitRequest>();

		private double _extensionAverageLimit = double.MaxValue;

		public double ExtensionAverageLimit
		{
			get => _extensionAverageLimit;
			set => _extensionAverageLimit = value;
		}

		public bool Is2D { get; set; }

		private readonly bool _shouldPrint;

		/// <summary>
		/// is2D (third, as in <see cref="CollectExtensionDataHandler"/>; also settable as Is2D)
		/// leaves elevations alone and only moves the ends. With shouldPrint each extension made is
		/// written to the debug log.
		/// </summary>
		public ExtendAndGetElevationHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null, bool is2D = false, bool shouldPrint = false)
			: base(blockLotElements, projectionElements)
		{
			Is2D = is2D;
			_shouldPrint = shouldPrint;
		}

		#region Pending road element splits

		public static IReadOnlyList<RoadElementSplitRequest> GetPendingRoadElementSplits()
		{
			lock (_pendingLock) return _pendingRoadElementSplits.ToList();
		}

		public static void ClearPendingRoadElementSplits()
		{
			lock (_pendingLock) _pendingRoadElementSplits.Clear();
		}

		/// <summary>Removes the given requests (the ones an apply pass used) from the queue.</summary>
		public static void RemovePendingRoadElementSplits(IEnumerable<RoadElementSplitRequest> applied)
		{
			if (applied == null) return;
			lock (_pendingLock)
			{
				foreach (var request in applied)
				{
					_pendingRoadElementSplits.Remove(request);
				}
			}
		}

		/// <summary>Queues a request once per dedupe key; requests without a key are dropped.</summary>
		private static void QueueRoadElementSplit(RoadElementSplitRequest request)
		{
			string key = request.BuildDedupeKey();
			if (key == null) return;
			lock (_pendingLock)
			{
				if (_pendingRoadElementSplits.Any(r => r.BuildDedupeKey() == key)) return;
				_pendingRoadElementSplits.Add(request);
			}
		}

		#endregion

		public override bool CanRun()
		{
			return _blockLotElements?.LotLines?.Item1?.Any() == true;
		}

		public override void Execute()
		{
			var lotLines = _blockLotElements?.LotLines?.Item1?.OfType<EdgeWrapperBase>().ToList();
			if (!_canRun || lotLines == null)
			{
				OnProcessingEnded();
				return;
			}

			OnProcessingStarted(_extendAndComputeElevationsProcessMessage, lotLines.Count, true);
			_lastProgressUpdate = DateTime.Now;
			ObjectId roadSurfaceId = RoadSurfaceId();
			int extended = 0;
			try
			{
				using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ExtendAndGetElevation");
				for (int i = 0; i < lotLines.Count && !_cancel; i++)
				{
					EdgeWrapperBase lotLine = lotLines[i];
					if (i % PROGRESS_UPDATE_FREQUENCY == 0)
					{
						UpdateProgressWithThrottling($"Extending lot line {i + 1}/{lotLines.Count}");
					}

					var extensions = new List<EdgeExtension>();
					var elevations = new List<EdgeElevation>();
					foreach (bool isStart in new[] { true, false })
					{
						var (extension, elevation) = ExtendEnd(lotLine, isStart, roadSurfaceId);
						if (extension.ActionResultType == ActionResultType.Valid) extended++;
						extensions.Add(extension);
						elevations.Add(elevation);
					}

					if (lotLine.Attributes != null)
					{
						lotLine.Attributes.ExtendResult.Value = extensions;
						lotLine.Attributes.ExtendResult.ActionResultType = extensions.Any(e => e.ActionResultType == ActionResultType.Invalid)
							? ActionResultType.Invalid
							: ActionResultType.Valid;
						if (!Is2D)
						{
							lotLine.Attributes.ElevationResult.Value = elevations;
						}
					}
				}
				transaction.Complete();
			}
			finally
			{
				_logger.LogOperation("ExtendAndGetElevation", $"Extended {extended} lot line ends", new Dictionary<string, object>
				{
					["LotLines"] = lotLines.Count,
					["Extended"] = extended,
					["Is2D"] = Is2D
				});
				OnProcessingEnded();
			}
		}

		/// <summary>
		/// One end: a naked end with a valid extension inside the average limit moves to the
		/// extension point; a non-naked end keeps its place and, in 3D, its own elevation.
		/// </summary>
		private (EdgeExtension, EdgeElevation) ExtendEnd(EdgeWrapperBase lotLine, bool isStart, ObjectId roadSurfaceId)
		{
			string side = isStart ? "Start" : "End";
			NodeWrapper node = isStart ? lotLine.StartNode : lotLine.EndNode;
			var elevation = new EdgeElevation { Name = side, HandleId = lotLine.HandleId, ActionResultType = ActionResultType.None };
			if (node == null || !node.IsNaked)
			{
				if (!Is2D && node != null && NodeElevationResolver.TryGetResolvedElevation(node, out double own))
				{
					elevation.Distance = own;
					elevation.ActionResultType = ActionResultType.Valid;
				}
				return (new EdgeExtension(side), elevation);
			}

			ExtensionInfo info = isStart ? lotLine.StartExtensionInfo : lotLine.EndExtensionInfo;
			Point3dWrapper target = info?.ClosestIntersection?.OriginalPosition;
			if (info == null || target == null || info.ClosestDistance > _extensionAverageLimit)
			{
				var missing = new EdgeExtension(side, info?.ClosestDistance ?? double.NaN, lotLine.HandleId, ActionResultType.Invalid)
				{
					Error = info == null ? "No extension target found" : "Extension longer than the average limit"
				};
				elevation.ActionResultType = Is2D ? ActionResultType.None : ActionResultType.Invalid;
				elevation.Error = missing.Error;
				return (missing, elevation);
			}

			double z = node.OriginalPosition?.Z ?? 0;
			if (!Is2D)
			{
				if (TryElevationAt(node, target, info.ClosestIntersectionEdgeWrapper, roadSurfaceId, out double found))
				{
					z = found;
					elevation.Distance = found;
					elevation.ActionResultType = ActionResultType.Valid;
				}
				else
				{
					elevation.ActionResultType = ActionResultType.Invalid;
					elevation.Error = "No elevation at the extension point";
				}
			}

			MoveEnd(lotLine, node, isStart, new Point3dWrapper(target.X, target.Y, z));
			if (_shouldPrint)
			{
				GradingFeatureLinesLogger.Debug($"\nExtended {lotLine.HandleId} {side} by {info.ClosestDistance:0.###} to ({target.X:0.###}, {target.Y:0.###}, {z:0.###})");
			}
			info.ToggleIsValid(ActionResultType.Valid);

			EdgeWrapperBase targetEdge = info.ClosestIntersectionEdgeWrapper;
			if (targetEdge != null && RoadLayer3DProfiles.FindByLayerName(targetEdge.JsonLayerName) != null)
			{
				QueueRoadElementSplit(new RoadElementSplitRequest
				{
					RoadEdgeHandleId = targetEdge.HandleId,
					LotLineHandleId = lotLine.HandleId,
					LotLineEndpointIndex = isStart ? 0 : 1,
					LayerName = targetEdge.JsonLayerName,
					IntersectionPoint = new Point3dWrapper(target.X, target.Y, z),
					LotLineElevation = z
				});
			}

			string targetName = targetEdge?.JsonLayerName ?? info.ElevationName ?? side;
			return (new EdgeExtension(targetName, info.ClosestDistance, targetEdge?.HandleId ?? lotLine.HandleId, ActionResultType.Valid), elevation);
		}

		/// <summary>
		/// The road surface first; else the target edge's end elevations, interpolated by plan
		/// distance along the target's chord.
		/// </summary>
		private static bool TryElevationAt(NodeWrapper node, Point3dWrapper point, EdgeWrapperBase targetEdge, ObjectId roadSurfaceId, out double elevation)
		{
			elevation = 0;
			if (!roadSurfaceId.IsNull)
			{
				var (ok, _) = node.UpdateNakedNodeElevation(roadSurfaceId, point, out double onSurface);
				if (ok && ElevationResolutionPolicy.HasResolvedElevation(onSurface))
				{
					elevation = onSurface;
					return true;
				}
			}

			if (targetEdge?.StartNode == null || targetEdge.EndNode == null) return false;
			if (!NodeElevationResolver.TryGetResolvedElevation(targetEdge.StartNode, out double a)) return false;
			if (!NodeElevationResolver.TryGetResolvedElevation(targetEdge.EndNode, out double b)) return false;
			Point3dWrapper p = targetEdge.StartNode.OriginalPosition, q = targetEdge.EndNode.OriginalPosition;
			double dx = q.X - p.X, dy = q.Y - p.Y, lengthSquared = dx * dx + dy * dy;
			double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - p.X) * dx + (point.Y - p.Y) * dy) / lengthSquared));
			elevation = a + (b - a) * t;
			node.Elevation = elevation;
			return true;
		}

		private static void MoveEnd(EdgeWrapperBase lotLine, NodeWrapper node, bool isStart, Point3dWrapper position)
		{
			node.OriginalPosition = position;
			node.OriginalPositions.Add(position);
			if (isStart) lotLine.StartPoint = position;
			else lotLine.EndPoint = position;
			lotLine.InvalidatePolylineCache();
		}

		private ObjectId RoadSurfaceId()
		{
			if (Is2D) return ObjectId.Null;
			return _projectionElements?.Roads.Item1?.OfType<SurfaceWrapper>()
				.Select(s => s.ObjectId)
				.FirstOrDefault(id => !id.IsNull) ?? ObjectId.Null;
		}

		#region Read-only probe (pre-file check)

		public enum ReadOnlyElevationOutcome
		{
			/// <summary>The endpoint itself lies on the surface.</summary>
			OnSurface,
			/// <summary>The endpoint is off the surface, but its extension point lies on it.</summary>
			ViaExtension,
			/// <summary>Neither the endpoint nor its extension point drapes on the surface.</summary>
			Unresolved
		}

		public sealed class ReadOnlyElevationResult
		{
			public ReadOnlyElevationOutcome Outcome { get; set; }
			public double? Elevation { get; set; }
			/// <summary>Short reason for the log.</summary>
			public string Reason { get; set; }
			/// <summary>The sentence shown to the user when unresolved.</summary>
			public string FailureText { get; set; }
		}

		/// <summary>
		/// Follows the same chain as grading without changing anything: the endpoint on the
		/// surface, then (for a naked end) the extension point the collect handler recorded.
		/// </summary>
		public ReadOnlyElevationResult ResolveElevationReadOnly(EdgeWrapperBase edge, bool isStart, ObjectId surfaceId, FullyEnclosedEndpointIndex ownershipIndex)
		{
			Point3dWrapper position = isStart ? edge.StartPoint : edge.EndPoint;
			NodeWrapper node = isStart ? edge.StartNode : edge.EndNode;
			if (position != null)
			{
				var (ok, reason) = NodeWrapper.TryProbeElevationAtSurface(surfaceId, position, out double z);
				if (ok)
				{
					return new ReadOnlyElevationResult { Outcome = ReadOnlyElevationOutcome.OnSurface, Elevation = z, Reason = "endpoint on surface" };
				}

				// An endpoint another edge measures is not extended from here.
				bool owned = node != null && ownershipIndex != null && ownershipIndex.MeetsDuplicate(node);
				ExtensionInfo info = owned || node == null || !node.IsNaked ? null : (isStart ? edge.StartExtensionInfo : edge.EndExtensionInfo);
				Point3dWrapper target = info?.ClosestIntersection?.OriginalPosition;
				if (target != null && info.ClosestDistance <= _extensionAverageLimit)
				{
					var (okExt, reasonExt) = NodeWrapper.TryProbeElevationAtSurface(surfaceId, target, out double zExt);
					if (okExt)
					{
						return new ReadOnlyElevationResult { Outcome = ReadOnlyElevationOutcome.ViaExtension, Elevation = zExt, Reason = "extension point on surface" };
					}
					return Unresolved($"extension point off surface: {reasonExt}",
						$"Neither the end of the lot line nor the point it extends to ({target.X:0.###}, {target.Y:0.###}) lies on the surface.");
				}

				return Unresolved($"endpoint off surface, no extension: {reason}",
					"The end of the lot line lies outside the surface and does not extend to any element on it.");
			}

			return Unresolved("no endpoint position", "The end of the lot line has no position.");
		}

		private static ReadOnlyElevationResult Unresolved(string reason, string failureText) =>
			new ReadOnlyElevationResult { Outcome = ReadOnlyElevationOutcome.Unresolved, Reason = reason, FailureText = failureText };

		#endregion
	}
}
