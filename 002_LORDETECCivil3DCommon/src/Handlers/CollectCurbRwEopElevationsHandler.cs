using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Handlers
{
	/// <summary>
	/// Gives elevations to the nodes of the road elements (curbs, right of ways, sidewalks, edge of
	/// pavement, and the road center line) before the lot lines are extended onto them: each node
	/// without a resolved elevation takes the road surface's elevation at its position. Nodes that
	/// already carry an elevation keep it.
	/// </summary>
	public class CollectCurbRwEopElevationsHandler : BaseExtensionHandler
	{
		private readonly Site _site;
		private readonly SiteManager _siteManager;

		public int ResolvedNodeCount { get; private set; }
		public int UnresolvedNodeCount { get; private set; }

		public CollectCurbRwEopElevationsHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements, Site site = null, SiteManager siteManager = null)
			: base(blockLotElements, projectionElements)
		{
			// The site is kept for the callers' sake; the elevations come from the road surface.
			_site = site;
			_siteManager = siteManager;
		}

		public override bool CanRun()
		{
			return _blockLotElements != null && RoadEdges().Any();
		}

		public override void Execute()
		{
			var edges = RoadEdges().ToList();
			ObjectId surfaceId = _projectionElements?.Roads.Item1?.OfType<SurfaceWrapper>()
				.Select(s => s.ObjectId)
				.FirstOrDefault(id => !id.IsNull) ?? ObjectId.Null;
			if (!_canRun || surfaceId.IsNull)
			{
				_logger.LogOperation("CollectCurbRwEopElevations.Skipped", surfaceId.IsNull ? "No road surface to read elevations from" : "No road elements");
				OnProcessingEnded();
				return;
			}

			OnProcessingStarted("Collecting elevations for curbs, right of ways, EOP and CL", edges.Count, true);
			try
			{
				using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CollectCurbRwEopElevations");
				var visited = new HashSet<NodeWrapper>();
				for (int i = 0; i < edges.Count && !_cancel; i++)
				{
					if (i % PROGRESS_UPDATE_FREQUENCY == 0)
					{
						UpdateProgressWithThrottling($"Road element {i + 1}/{edges.Count}");
					}
					foreach (NodeWrapper node in edges[i].Nodes ?? new List<NodeWrapper>())
					{
						if (node?.OriginalPosition == null || !visited.Add(node)) continue;
						if (NodeElevationResolver.TryNormalizeNode(node)) continue;

						var (ok, _) = node.TryGetElevationAtSurface(surfaceId, node.OriginalPosition, out double z);
						if (ok && ElevationResolutionPolicy.HasResolvedElevation(z))
						{
							node.OriginalPosition.Z = z;
							ResolvedNodeCount++;
						}
						else
						{
							UnresolvedNodeCount++;
						}
					}
				}
				transaction.Complete();
			}
			finally
			{
				_logger.LogOperation("CollectCurbRwEopElevations.Nodes", "Road element node elevations collected", new Dictionary<string, object>
				{
					["Edges"] = edges.Count,
					["Resolved"] = ResolvedNodeCount,
					["Unresolved"] = UnresolvedNodeCount
				});
				OnProcessingEnded();
			}
		}

		private IEnumerable<EdgeWrapperBase> RoadEdges()
		{
			if (_blockLotElements == null) yield break;
			foreach (var profile in RoadLayer3DProfiles.All)
			{
				foreach (var edge in (profile.GetEdges(_blockLotElements) ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>())
					yield return edge;
			}
			foreach (var edge in (_blockLotElements.RoadCL?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>())
				yield return edge;
		}
	}
}
