/*
 * Creates Civil feature lines for the swales of all lots in a block-lot set, inside one
 * locked-document transaction. Each path from SwaleFeatureLinePaths becomes a temporary 3D
 * polyline in model space. A feature line is created from it on the given site, and the polyline
 * is erased whether that succeeded or not. The created ids are collected, the transaction is
 * committed, and the list is stored in GradingStateManager under the given name and returned. The
 * print helpers only write a swale's points to the grading log.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Commands;

internal static class SwaleManager
{
	private const bool DEBUG_PRINT = false; // usado apenas para debug local

	internal static List<ObjectId> GenerateSwaleFeaturelines(
		string name,
		BlockLots blockLots,
		ObjectId siteId
	)
	{
		var db = DocumentManager.ActiveDocument.Database;
		var swaleLinesIds = new List<ObjectId>();

		using (DocumentManager.ActiveDocument.LockDocument())
		using (var tr = db.TransactionManager.StartTransaction())
		{
			var ms = GetModelSpace(tr, db);

			// ===============================
			// Iterate lots
			// ===============================
			foreach (var lot in blockLots.Lots)
			{
				// Checked once per lot. If it throws, Commit is never reached and the transaction
				// is disposed uncommitted, so feature lines from earlier lots are not kept and
				// nothing is stored in GradingStateManager.
				CadExportCancellationService.ThrowIfRequested("swales");
				if (lot?.Elements?.Swales == null || lot.Elements.Swales.Count == 0)
					continue;

				foreach (var swale in lot.Elements.Swales)
				{
					if (swale == null)
						continue;

					var paths = SwaleFeatureLinePaths.Generate(swale);
					if (paths.Count == 0)
						continue;

					foreach (var path in paths)
					{
						if (path.Count < 2)
							continue;

						var poly = CreateTempPolyline(ms, tr, path);
						try
						{
							// The name joins the temporary polyline's handle with a new GUID, so
							// each created feature line gets a distinct name.
							var flId = FeatureLine.Create(
								$"Swale_{poly.Handle}_{Guid.NewGuid():N}",
								poly.ObjectId,
								siteId
							);
							// A null id is dropped. A thrown failure is logged with the lot id,
							// and the loop moves on to the next path.
							if (!flId.IsNull)
								swaleLinesIds.Add(flId);
						}
						catch (Exception ex)
						{
							GradingFeatureLinesLogger.Debug(
								$"\n[SwaleManager] Failed to create FeatureLine for Lot {lot.Id}: {ex.Message}"
							);
						}
						finally
						{
							// The polyline only serves as the source geometry and is erased in
							// every case, within the same transaction.
							EraseTemporaryPolyline(poly);
						}
					}
				}
			}

			tr.Commit();
		}

		// Replaces any list stored earlier under this name, even with an empty list when no swale
		// produced a feature line.
		GradingStateManager.SwalesFeatureline[name] = swaleLinesIds;
		return swaleLinesIds;
	}

	// =====================================================================
	// Helpers
	// =====================================================================

	private static BlockTableRecord GetModelSpace(Transaction tr, Database db)
	{
		// Model space is opened for write because the temporary polylines are appended to it.
		var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
		return (BlockTableRecord)
			tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
	}

	private static Polyline3d CreateTempPolyline(
		BlockTableRecord ms,
		Transaction tr,
		List<List<double>> points
	)
	{
		// The polyline starts empty and is added to model space and the transaction before its
		// vertices are appended; each vertex is then registered with the transaction too.
		var poly = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(), false);

		poly.SetDatabaseDefaults();
		ms.AppendEntity(poly);
		tr.AddNewlyCreatedDBObject(poly, true);

		// Adiciona os vértices do List<List<double>>
		foreach (var pt in points)
		{
			// Reads three coordinates from each point; paths from SwaleFeatureLinePaths contain
			// only points that passed its validity check.
			var vertex = new PolylineVertex3d(new Point3d(pt[0], pt[1], pt[2]));
			poly.AppendVertex(vertex);
			tr.AddNewlyCreatedDBObject(vertex, true);
		}

		return poly;
	}

	private static void EraseTemporaryPolyline(Polyline3d poly)
	{
		try
		{
			if (poly != null && !poly.IsErased)
			{
				// Upgrades to write only when needed; any failure, such as on an already erased
				// object, is ignored so cleanup never stops the loop.
				if (!poly.IsWriteEnabled)
					poly.UpgradeOpen();
				poly.Erase();
			}
		}
		catch
		{
			// Ignora falhas intencionalmente
		}
	}

	// =====================================================================
	// DEBUG PRINTS
	// =====================================================================

	private static void PrintSwaleSegment(Editor ed, double lotId, SwaleSegmentModel swale)
	{
		// Writes the lot id, the swale type and grade, the main segment, and then each
		// sub-segment's grade and points.
		GradingFeatureLinesLogger.Debug(
			"\n========================================"
				+ $"\nLot    : {lotId}"
				+ $"\nSwale  : Type={swale.Type}, Grade={swale.Grade}"
				+ "\n========================================"
		);

		PrintPointList(ed, "Main Segment", swale.Segment);

		if (swale.SubSegments == null || swale.SubSegments.Count == 0)
		{
			GradingFeatureLinesLogger.Debug("\n--- SubSegments ---\n  (None)");
			return;
		}

		for (int i = 0; i < swale.SubSegments.Count; i++)
		{
			var sub = swale.SubSegments[i];
			GradingFeatureLinesLogger.Debug($"\n--- SubSegment #{i} | Grade={sub.Grade} ---");

			PrintPointList(ed, $"SubSegment #{i} Points", sub.Segment);
		}
	}

	private static void PrintPointList(Editor ed, string title, List<List<double>> points)
	{
		GradingFeatureLinesLogger.Debug($"\n--- {title} ---");

		if (points == null || points.Count == 0)
		{
			GradingFeatureLinesLogger.Debug("\n  (No points)");
			return;
		}

		for (int i = 0; i < points.Count; i++)
		{
			var p = points[i];

			// Points with fewer than three values are reported as invalid instead of being
			// indexed; NaN values are printed as they are.
			if (p == null || p.Count < 3)
			{
				GradingFeatureLinesLogger.Debug($"\n  [{i}] Invalid point");
				continue;
			}

			GradingFeatureLinesLogger.Debug(
				$"\n  [{i}] X={p[0]:0.###}, Y={p[1]:0.###}, Z={p[2]:0.###}"
			);
		}
	}
}
