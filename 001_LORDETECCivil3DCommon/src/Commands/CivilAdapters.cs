/*
 * Adapts Civil 3D feature lines and the shared grading state to the reconciler's editor, gateway,
 * log and profiler interfaces. The gateway lists a site's feature lines as references and resolves
 * handles. For each edit it opens the line for write in its own transaction, tallies the surfaces
 * and other reactors attached to it, passes a CivilFeatureLineEditor to the caller's callback, and
 * then restyles the line. Results go into GradingStateManager collections: label points,
 * reconciled ids, unresolved ids and export ids. Every edit starts with a cancellation check and
 * throttled UI pumping, and per-run counters feed the two Describe methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// <see cref="IFeatureLineEditor"/> over a Civil <see cref="FeatureLine"/>. The explicit
/// transaction lifetime (OpenMode.ForWrite) passes to the caller's
/// <see cref="TransactionContext"/>. </summary>
internal sealed class CivilFeatureLineEditor : IFeatureLineEditor
{
	/// <summary>
	/// Not owned: the editor only calls into a line that was opened, and is held open, by the code
	/// that created the editor.
	/// </summary>
	private readonly FeatureLine _featureLine;

	internal CivilFeatureLineEditor(FeatureLine featureLine)
	{
		_featureLine = featureLine;
	}

	/// <summary>
	/// Copies the Civil points of the requested kind into PlanPoints, keeping X, Y and Z; the
	/// result list is presized to the Civil collection's count.
	/// </summary>
	public IReadOnlyList<PlanPoint> GetPoints(FeatureLinePointKind kind)
	{
		var points = _featureLine.GetPoints(ToCivil(kind));
		var result = new List<PlanPoint>(points.Count);
		foreach (Point3d point in points)
		{
			result.Add(new PlanPoint(point.X, point.Y, point.Z));
		}

		return result;
	}

	/// <summary>
	/// Returns null when Civil cannot project the point, or when the nearest point is farther than
	/// tolerance in plan. Squared XY distance is compared with squared tolerance, so Z is ignored
	/// and the bound is inclusive: with tolerance 0.01, dx 0.006 and dy 0.008 give 0.0001, which is
	/// not greater than 0.0001, so the point is accepted.
	/// </summary>
	public PlanPoint? ClosestPointOnLine(PlanPoint point, double tolerance)
	{
		Point3d closest;
		try
		{
			// Projects along the Z axis without extending the line, so a point beyond an end maps
			// to that end.
			closest = _featureLine.GetClosestPointTo(ToPoint3d(point), Vector3d.ZAxis, false);
		}
		catch (Autodesk.AutoCAD.Runtime.Exception)
		{
			return null; // cannot locate the point on this line
		}

		var dx = closest.X - point.X;
		var dy = closest.Y - point.Y;
		if ((dx * dx) + (dy * dy) > tolerance * tolerance)
			return null;

		return new PlanPoint(closest.X, closest.Y, closest.Z);
	}

	public void InsertElevationPoint(PlanPoint point) =>
		_featureLine.InsertElevationPoint(ToPoint3d(point));

	public void SetPointElevation(int index, double elevation) =>
		_featureLine.SetPointElevation(index, elevation);

	public void DeleteElevationPoint(PlanPoint point) =>
		_featureLine.DeleteElevationPoint(ToPoint3d(point));

	/// <summary>
	/// True only for AutoCAD runtime exceptions, the same type the methods above catch; `is` tests
	/// the exception itself, not any inner exception.
	/// </summary>
	public bool IsCadException(Exception exception) =>
		exception is Autodesk.AutoCAD.Runtime.Exception;

	private static Point3d ToPoint3d(PlanPoint point) => new Point3d(point.X, point.Y, point.Z);

	/// <summary>
	/// Any kind other than Elevation or PI, including an undefined enum value, falls back to all
	/// points.
	/// </summary>
	private static FeatureLinePointType ToCivil(FeatureLinePointKind kind) =>
		kind switch
		{
			FeatureLinePointKind.Elevation => FeatureLinePointType.ElevationPoint,
			FeatureLinePointKind.PI => FeatureLinePointType.PIPoint,
			_ => FeatureLinePointType.AllPoints,
		};
}

/// <summary>
/// The Civil/BlockLot-state backed gateway for reconciliation.
/// </summary>
internal sealed class CivilReconciliationGateway : IReconciliationGateway
{
	public double EndpointMatchTolerance => DocumentManager.EndpointMatchTolerance;

	/// <summary>
	/// Returns null, not an empty list, when the site is missing or the handler yields no id list,
	/// so callers must check for null before iterating.
	/// </summary>
	internal List<FeatureLineRef> GetSiteFeatureLines(string siteName)
	{
		var site = SiteManager.GetStaticSite(siteName);
		if (site == null)
		{
			GradingFeatureLinesLogger.Debug(
				"\nSite '"
					+ siteName
					+ "' not found. Please check if the site exists.\n"
			);
			return null;
		}

		// The operation is set with Handle before Execute, and FeatureLineIds is read only after
		// Execute.
		var handler = new FeatureLinesHandler(site);
		handler.Handle(FeatureLineProcessType.GetFeatureLinesFromSite);
		handler.Execute();

		var featureLines = handler.FeatureLineIds;
		if (featureLines == null)
		{
			return null;
		}

		return featureLines.Select(ToRef).ToList();
	}

	public bool BeginBlockLot(string blockLotId) =>
		GradingStateManager.SetBlockLotId(blockLotId);

	/// <summary>
	/// Succeeds whenever the handle maps to an object id; the object's type is not checked here, so
	/// a non-feature-line is only found and skipped later in EditFeatureLine.
	/// </summary>
	public bool TryResolveDrawingFeatureLine(string handle, out FeatureLineRef featureLine)
	{
		if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out var objectId))
		{
			featureLine = ToRef(objectId);
			return true;
		}

		featureLine = null;
		return false;
	}

	public bool IsResolvableHandle(string handle) =>
		ObjectHelpers.TryGetObjectIdFromHandle(handle, out _);

	public void EditFeatureLine(FeatureLineRef featureLine, Action<IFeatureLineEditor> edit)
	{
		// Per-line cancel point: the loop's other CAD work (elevation replay, surface dependency
		// walk) can be slow on huge datasets, so checking per line keeps cancel responsive.
		ThrowIfCancelled();
		var objectId = HandleConversions.ToObjectId(featureLine.Line);
		using var transaction =
			TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "EditFeatureLine");
		FeatureLine fl;
		try
		{
			// The null-conditional chain means a missing document, database or transaction manager
			// leaves fl null, which is handled as a skip below.
			fl = DocumentManager.ActiveDocument?.Database?.TransactionManager
				?.TopTransaction.GetObject(objectId, OpenMode.ForWrite) as FeatureLine;
		}
		catch (Autodesk.AutoCAD.Runtime.Exception ex)
		{
			// A line from the list may have been erased/unavailable since selection; skip it
			// rather than aborting the whole reconciliation.
			GradingFeatureLinesLogger.Debug(
				$"\n[SKIP] Cannot open FL {objectId.Handle}: {ex.Message}\n"
			);
			transaction.Complete();
			return;
		}

		// Reached when the object opened but is not a FeatureLine; the transaction is still
		// completed so a batch continues.
		if (fl == null)
		{
			transaction.Complete();
			return;
		}

		// Reactors are tallied from the line as opened, before the callback changes it.
		RecordEditDependents(fl);
		edit(new CivilFeatureLineEditor(fl));

		// Restyling runs only after the callback returns normally; if the callback throws, neither
		// this nor Complete runs and the transaction is only disposed by the using.
		try
		{
			fl.StyleName = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
		}
		catch (Autodesk.AutoCAD.Runtime.Exception)
		{
			// Preserve legacy style failure behavior.
		}

		transaction.Complete();
	}

	public void AddSurfaceLabelPoint(FeatureLineRef featureLine, double x, double y)
	{
		var objectId = HandleConversions.ToObjectId(featureLine.Line);
		// Each line's label points go into a set created on first use with a comparer built from
		// EndpointMatchTolerance, so that comparer, not exact equality, decides which points are
		// duplicates.
		if (!GradingStateManager.SurfaceElevationLabelPoints.TryGetValue(
				objectId,
				out var labelPoints))
		{
			labelPoints = new HashSet<Point2dWrapper>(
				new CustomPoint2dComparer(DocumentManager.EndpointMatchTolerance)
			);
			GradingStateManager.SurfaceElevationLabelPoints[objectId] = labelPoints;
		}

		labelPoints.Add(new Point2dWrapper(x, y));
	}

	public void MarkReconciled(FeatureLineRef featureLine) =>
		GradingStateManager.ReconciledFeatureLineIds.Add(HandleConversions.ToObjectId(featureLine.Line));

	public void SetUnresolvedElevations(FeatureLineRef featureLine, bool unresolved)
	{
		var objectId = HandleConversions.ToObjectId(featureLine.Line);
		if (unresolved)
			GradingStateManager.UnresolvedElevationFeatureLineIds.Add(objectId);
		else
			GradingStateManager.UnresolvedElevationFeatureLineIds.Remove(objectId);
	}

	public void AddExportFeatureLine(FeatureLineRef featureLine)
	{
		var objectId = HandleConversions.ToObjectId(featureLine.Line);
		// The list is created on first use and each id is added at most once; Contains is a linear
		// scan, so each call gets slower as more lines are recorded.
		if (GradingStateManager.FeatureLineIds == null)
			GradingStateManager.FeatureLineIds = new List<ObjectId>();

		if (!GradingStateManager.FeatureLineIds.Contains(objectId))
			GradingStateManager.FeatureLineIds.Add(objectId);
	}

	public void WriteCommandLine(string message) =>
		DocumentManager.DocumentEditor.WriteMessage(message);

	/// <summary>
	/// Pumps the UI message queue for responsiveness, at most once per
	/// <see cref="UiPumpInterval"/> of elapsed time, then honours a pending export cancellation.
	/// </summary>
	public void ThrowIfCancelled()
	{
		// Example: called every 40 ms, the pump runs about every seventh call, once 280 ms have
		// passed. The stopwatch restarts after the pump, so the pump's own duration does not count
		// toward the next interval.
		if (_sinceUiPump.Elapsed >= UiPumpInterval)
		{
			var pumpStopwatch = Stopwatch.StartNew();
			ProgressUiHelper.YieldToUi();
			RecordUiPump(pumpStopwatch.ElapsedMilliseconds);
			_sinceUiPump.Restart();
		}

		// The cancellation check runs on every call, whether or not the UI was pumped.
		CadExportCancellationService.ThrowIfRequested("feature_line_reconciliation");
	}

	/// <summary>
	/// Summarises which TinSurfaces and other reactors sit under the edited feature lines.
	/// </summary>
	internal string DescribeEditDependents(int siteFeatureLineCount)
	{
		// Surfaces are listed with those referenced by the most edited lines first; name, handle
		// and AutoRebuild are the values read when the surface was first seen.
		var surfaces = _editDependents.Count == 0
			? "none"
			: string.Join(
				", ",
				_editDependents.Values.OrderByDescending(d => d.Lines)
					.Select(d => $"{d.Name}[{d.Handle}] autoRebuild={d.AutoRebuild} lines={d.Lines}")
			);
		var other = _otherReactors.Count == 0
			? "none"
			: string.Join(
				", ",
				_otherReactors.OrderByDescending(r => r.Value).Select(r => $"{r.Key}x{r.Value}")
			);
		// reconciledLines is the number of lines opened for edit, not the number passed to
		// MarkReconciled.
		return $"EDIT-DEPENDENTS siteFeatureLines={siteFeatureLineCount} "
			+ $"reconciledLines={_editedLines} surfaces={surfaces} otherReactors={other}";
	}

	/// <summary>
	/// Tallies the persistent reactors of an edited feature line: TinSurfaces per surface,
	/// everything else by DXF class name. Observation only.
	/// </summary>
	private void RecordEditDependents(FeatureLine featureLine)
	{
		// Counted before the try, so a line whose reactor walk fails is still counted.
		_editedLines++;
		try
		{
			var transaction = featureLine.Database.TransactionManager.TopTransaction;
			var reactorIds = featureLine.GetPersistentReactorIds();
			if (reactorIds == null)
				return;
			foreach (ObjectId reactorId in reactorIds)
			{
				// Null, erased or invalid ids are skipped before opening, and GetObject is also
				// told not to open erased objects.
				if (reactorId.IsNull || reactorId.IsErased || !reactorId.IsValid)
					continue;
				var surface = transaction.GetObject(
					reactorId,
					OpenMode.ForRead,
					false
				) as TinSurface;
				if (surface == null)
				{
					// Reactors that are not TinSurfaces are counted by DXF class name, or "?" when
					// the class is unavailable; two reactors of class X show as "Xx2".
					var className = reactorId.ObjectClass?.DxfName ?? "?";
					_otherReactors[className] = _otherReactors.TryGetValue(
						className,
						out var n
					)
						? n + 1
						: 1;
					continue;
				}

				// Name, handle and AutoRebuild are captured once per surface; later lines only
				// raise Lines.
				if (!_editDependents.TryGetValue(reactorId, out var dep))
				{
					dep = new EditDependent
					{
						Name = surface.Name,
						Handle = reactorId.Handle.ToString(),
						AutoRebuild = surface.AutoRebuild,
					};
					_editDependents[reactorId] = dep;
				}

				dep.Lines++;
			}
		}
		catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
		{
			// Diagnostics stay on one line and must never derail the reconcile.
			GradingFeatureLinesLogger.Debug(
				$"\n[EDIT-DEPENDENTS] {featureLine.Handle}: {ex.Message}\n"
			);
		}
	}

	/// <summary>
	/// Per-run UI-pump accounting. Slow pumps are additionally written to the trace log.
	/// </summary>
	internal string DescribeUiPumps() =>
		$"UI-PUMPS count={_pumpCount} totalMs={_pumpTotalMs} maxMs={_pumpMaxMs} slow(>{SlowPumpMs}ms)={_slowPumpCount}";

	/// <summary>
	/// A pump of exactly 300 ms counts only toward the totals; from 301 ms it is also counted as
	/// slow and written to the trace log.
	/// </summary>
	private void RecordUiPump(long elapsedMs)
	{
		_pumpCount++;
		_pumpTotalMs += elapsedMs;
		if (elapsedMs > _pumpMaxMs)
			_pumpMaxMs = elapsedMs;
		if (elapsedMs <= SlowPumpMs)
			return;

		_slowPumpCount++;
		WebView2InitLogger.Instance.LogMessage(
			$"[CAD Export][ui-pump] slow pump {elapsedMs}ms during feature line reconciliation"
		);
	}

	/// <summary>
	/// Each reference carries the converted handle, the handle's text and its numeric value, all
	/// taken from the same object id.
	/// </summary>
	private static FeatureLineRef ToRef(ObjectId id) =>
		new FeatureLineRef(HandleConversions.ToFeatureLineHandle(id), id.Handle.ToString(), id.Handle.Value);

	private static readonly TimeSpan UiPumpInterval = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// Keyed by surface object id, so each surface appears once however many edited lines react to
	/// it.
	/// </summary>
	private readonly Dictionary<ObjectId, EditDependent> _editDependents =
		new Dictionary<ObjectId, EditDependent>();
	private readonly Dictionary<string, int> _otherReactors = new Dictionary<string, int>();
	/// <summary>
	/// Starts when the gateway is created, so no pump happens until 250 ms after construction.
	/// </summary>
	private readonly Stopwatch _sinceUiPump = Stopwatch.StartNew();
	private int _editedLines;
	private const long SlowPumpMs = 300;
	private int _pumpCount;
	private int _slowPumpCount;
	private long _pumpTotalMs;
	private long _pumpMaxMs;

	/// <summary>
	/// Mutable per-surface tally; Lines is the number of edited feature lines that listed this
	/// surface among their persistent reactors.
	/// </summary>
	private sealed class EditDependent
	{
		internal string Name;
		internal string Handle;
		internal bool AutoRebuild;
		internal int Lines;
	}
}

/// <summary>
/// Routes the reconciler's diagnostics to the grading feature-line logger.
/// </summary>
internal sealed class GradingFeatureLinesDebugLog : IDebugLog
{
	public void Debug(string message) => GradingFeatureLinesLogger.Debug(message);
}

/// <summary>
/// Adapts the runtime's <see cref="WorkflowProfiler"/> to the reconciler's profiler seam.
/// </summary>
internal sealed class WorkflowReconciliationProfiler : IReconciliationProfiler
{
	/// <summary>
	/// Calls are forwarded unchanged; the wrapper keeps no state of its own.
	/// </summary>
	private readonly WorkflowProfiler _profiler;

	internal WorkflowReconciliationProfiler(WorkflowProfiler profiler) => _profiler = profiler;

	public IDisposable StartOperation(string operationName) =>
		_profiler.StartOperation(operationName);

	public void Mark(string line) => _profiler.Mark(line);
}
