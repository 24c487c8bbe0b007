using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Builds the setback feature lines of each lot in the given site at the lot's pad elevation:
/// one per connected run of its setback segments (arcs kept), or, for a lot with only setback
/// lines, one through all their points in order. Names start with "setbackpoint". The ids are
/// recorded under the export name.
/// </summary>
internal static class SetbackManager
{
	internal const string FeatureLineNameStem = "setbackpoint";

	internal static List<ObjectId> GenerateSetbackFeaturelines(string name, BlockLots blockLots, ObjectId siteId)
	{
		var ids = new List<ObjectId>();
		var db = DocumentManager.ActiveDocument.Database;
		using (DocumentManager.ActiveDocument.LockDocument())
		using (var tr = db.TransactionManager.StartTransaction())
		{
			var ms = ExportFeatureLineBuilder.GetModelSpace(tr, db);
			foreach (var lot in blockLots?.Lots ?? new List<Lot>())
			{
				CadExportCancellationService.ThrowIfRequested("setbacks");
				if (lot?.Elements == null) continue;
				foreach (var (plan, layer, index) in Plans(lot))
				{
					try
					{
						var id = ExportFeatureLineBuilder.Create(tr, ms, $"{FeatureLineNameStem}_{lot.Uuid:N}_{index}", plan, siteId, layer);
						if (!id.IsNull) ids.Add(id);
					}
					catch (Exception ex)
					{
						GradingFeatureLinesLogger.Debug($"\n[SetbackManager] Failed to create setback FeatureLine for Lot {lot.Id}: {ex.Message}");
					}
				}
			}
			tr.Commit();
		}

		GradingStateManager.SetbackFeatureline[name] = ids;
		return ids;
	}

	private static IEnumerable<(CurbRunPlan, string, int)> Plans(Lot lot)
	{
		var segments = lot.Elements.SetbackSegments;
		if ((segments?.Count ?? 0) > 0)
		{
			var runs = SetbackGeometryCore.SplitIntoRuns(segments);
			for (int i = 0; i < runs.Count; i++)
			{
				var vertices = SetbackGeometryCore.Vertices(runs[i]);
				yield return (AtPad(vertices, lot.Pad), runs[i][0].LayerName, i);
			}
			yield break;
		}

		// Setback lines only: one feature line through every point, repeated points dropped.
		var points = new List<CurbRunVertex>();
		foreach (var p in (lot.Elements.SetbackLines ?? new List<List<List<double>>>()).Where(l => l != null).SelectMany(l => l))
		{
			if (p == null || p.Count < 2) continue;
			if (points.Count > 0 && Math.Abs(points[points.Count - 1].X - p[0]) <= SetbackGeometryCore.JoinTolerance
				&& Math.Abs(points[points.Count - 1].Y - p[1]) <= SetbackGeometryCore.JoinTolerance) continue;
			points.Add(new CurbRunVertex(p[0], p[1], 0));
		}
		if (points.Count >= 2) yield return (AtPad(points, lot.Pad), null, 0);
	}

	private static CurbRunPlan AtPad(List<CurbRunVertex> vertices, double pad) =>
		new CurbRunPlan(vertices, pad, vertices.Select(_ => (double?)pad).ToList());
}
