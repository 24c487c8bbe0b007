using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Handlers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Reconciles one FeatureLine's points against a set of target JSON nodes —
/// matching, inserting, writing elevations, then deleting only still-unmatched
/// JSON-sourced inserts that the current payload no longer wants.
/// </summary>
internal sealed class FeatureLinePointReconciler
{
    internal const int ProgressInterval = 25;

    private readonly IReconciliationGateway _gateway;
    private readonly IDebugLog _log;
    private readonly ReconciliationCounters _counters;
    private readonly InsertedPointLedger _ledger;

    internal FeatureLinePointReconciler(
        IReconciliationGateway gateway,
        IDebugLog log,
        ReconciliationCounters counters,
        InsertedPointLedger ledger)
    {
        _gateway = gateway;
        _log = log;
        _counters = counters;
        _ledger = ledger;
    }

    internal void Reconcile(
        IFeatureLineEditor editor,
        FeatureLineWorkItem item,
        IReadOnlyList<PlanPoint> jsonNodes,
        bool isFirstRunForBlocklot,
        IReconciliationProfiler profiler)
    {
        var featureLine = item.FeatureLine;
        string handle = featureLine.HandleText;
        double tol = _gateway.EndpointMatchTolerance;

        _log.Debug($"\n[INFO] Featureline {featureLine.HandleValue} found for lots: {item.LotIds}\n");

        var featureLinePoints = editor.GetPoints(FeatureLinePointKind.All);
        _counters.ExistingPointCount += featureLinePoints.Count;
        _counters.JsonNodeCount += jsonNodes.Count;

        _log.Debug($"\n[INFO] {featureLinePoints.Count} points found in the featureline\n");
        _log.Debug($"\n[INFO] {jsonNodes.Count} points found from the JSON file\n");
        _log.Debug($"\n[POINTS-BEFORE] Featureline {handle} existing points " +
                   $"({featureLinePoints.Count}):\n{FeatureLineGeometry.Describe(featureLinePoints)}\n");
        _log.Debug($"\n[POINTS-JSON] Featureline {handle} target JSON points " +
                   $"({jsonNodes.Count}):\n{string.Join("\n", jsonNodes.Select((n, i) => $"  [{i}] ({n.X}, {n.Y}, {n.Z})"))}\n");

        // A line of only coincident points has nowhere to project nodes, so every node is counted
        // as skipped once here and none is reconciled.
        if (!FeatureLineGeometry.HasUsableSegment(featureLinePoints) && jsonNodes.Count > 0)
        {
            _counters.SkippedPointCount += jsonNodes.Count;
            _log.Debug($"\n[SKIP] Featureline {handle} has no usable (non-degenerate) " +
                       $"segment; skipping all {jsonNodes.Count} JSON node(s) for this featureline\n");
        }

        var nodesToReconcile = FeatureLineGeometry.HasUsableSegment(featureLinePoints)
            ? jsonNodes
            : Array.Empty<PlanPoint>();
        var timing = new PhaseTiming();
        var sw = Stopwatch.StartNew();
        // Targets keep node order; inserts are deferred so indices read in pass 1 stay valid for
        // the whole pass.
        var targets = new List<NodeTarget>(nodesToReconcile.Count);
        var pendingInserts = new List<PlanPoint>();
        var planVertices = ToPlan(featureLinePoints);

        // Pass 1 — match each JSON node to an existing PI vertex. Nodes with no
        // matching vertex are collected as pending inserts rather than inserted
        // one at a time, because per-point insertion shifts vertex indices and
        // forces a whole-line re-scan after every insert.
        for (int i = 0; i < nodesToReconcile.Count; i++)
        {
            // Cancellation is checked before every node in each pass and is never swallowed by the
            // per-node catch.
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, handle, "match", i, nodesToReconcile.Count, sw);
            var jsonNode = nodesToReconcile[i];
            try
            {
                long matchStart = Stopwatch.GetTimestamp();
                var target = MatchNode(
                    editor, featureLine, item.IsBorrowed, featureLinePoints, planVertices, pendingInserts,
                    jsonNode, i + 1, nodesToReconcile.Count);
                timing.MatchTicks += Stopwatch.GetTimestamp() - matchStart;

                if (target is { } resolved)
                    targets.Add(resolved);
            }
            catch (Exception ex) when (IsNodeFailure(ex))
            {
                RecordNodeFailure(profiler, handle, "match", jsonNode, ex);
            }
        }

        // Pass 2 — insert every pending point, then re-read the line once so the
        // written geometry is accounted for in the elevation pass.
        for (int i = 0; i < pendingInserts.Count; i++)
        {
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, handle, "insert", i, pendingInserts.Count, sw);
            long insertStart = Stopwatch.GetTimestamp();
            try
            {
                InsertPoint(editor, featureLine, pendingInserts[i]);
            }
            catch (Exception ex) when (IsNodeFailure(ex))
            {
                // An insert routinely fails on a duplicate elevation point; the
                // re-read below establishes whether the node is actually present.
                RecordNodeFailure(
                    profiler,
                    handle,
                    "insert",
                    pendingInserts[i],
                    ex,
                    countAsSkipped: false);
            }
            finally
            {
                timing.InsertTicks += Stopwatch.GetTimestamp() - insertStart;
            }
        }
        // Only re-read when something was attempted; otherwise the pass-1 points still describe
        // the line.
        if (pendingInserts.Count > 0)
        {
            long refreshStart = Stopwatch.GetTimestamp();
            featureLinePoints = editor.GetPoints(FeatureLinePointKind.All);
            timing.RefreshTicks += Stopwatch.GetTimestamp() - refreshStart;
        }

        // A mutable copy so written elevations are reflected locally without re-reading the line
        // after each write.
        var workingPoints = featureLinePoints.ToList();
        planVertices = ToPlan(workingPoints);
        var elevationApplied = new List<PlanPoint>();
        int elevationWrites = 0;
        int elevationSkips = 0;

        // Pass 3 — locate each target in the refreshed vertex set and write its
        // elevation, tracking isolated failures so one bad vertex never aborts
        // the rest of the line.
        for (int i = 0; i < targets.Count; i++)
        {
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, handle, "write", i, targets.Count, sw);
            var target = targets[i];
            try
            {
                // Index lookup must use the refreshed vertices, because inserts shifted indices
                // since pass 1.
                int nearestIndex = FindNearestVertex(planVertices, target.Point);
                if (nearestIndex < 0)
                {
                    _counters.SkippedPointCount++;
                    _log.Debug($"\n[SKIP] Point {FeatureLineGeometry.Format(target.Point)} could not be inserted or located on " +
                               $"featureline {handle} after insert attempt\n");
                    continue;
                }

                // Recorded before the elevation check so an unchanged point is still protected
                // from the delete pass.
                elevationApplied.Add(target.Point);

                var currentPoint = workingPoints[nearestIndex];
                // Writes within 0.001 of the target are skipped, avoiding needless edits and
                // reconciled marks.
                if (Math.Abs(currentPoint.Z - target.Elevation) <= 0.001)
                {
                    elevationSkips++;
                    _log.Debug($"\n[OK] Point at index {nearestIndex} on featureline {handle} " +
                               $"already at target elevation {target.Elevation} (within tolerance); no change\n");
                    continue;
                }

                long setElevationStart = Stopwatch.GetTimestamp();
                try
                {
                    editor.SetPointElevation(nearestIndex, target.Elevation);
                    elevationWrites++;
                    _gateway.MarkReconciled(featureLine);
                    var updated = workingPoints[nearestIndex];
                    workingPoints[nearestIndex] = new PlanPoint(updated.X, updated.Y, target.Elevation);
                    _log.Debug($"\nPoint ({target.Node.X}, {target.Node.Y}, {target.Elevation}) " +
                               $"set at elevation {target.Elevation} for featureline {handle}\n");
                }
                catch (Exception ex) when (editor.IsCadException(ex))
                {
                    // Quiet swallow: one bad vertex never aborts the rest of the line.
                }
                finally
                {
                    timing.SetElevationTicks += Stopwatch.GetTimestamp() - setElevationStart;
                }
            }
            catch (Exception ex) when (IsNodeFailure(ex))
            {
                RecordNodeFailure(profiler, handle, "write", target.Node, ex);
            }
        }
        profiler.Mark($"TIMING ReconcileFeatureLine.{handle} " +
                      $"nodes={jsonNodes.Count} points={workingPoints.Count} " +
                      $"matchMs={timing.Ms(timing.MatchTicks)} " +
                      $"inserts={pendingInserts.Count} insertMs={timing.Ms(timing.InsertTicks)} " +
                      $"refreshMs={timing.Ms(timing.RefreshTicks)} " +
                      $"setElevationMs={timing.Ms(timing.SetElevationTicks)} " +
                      $"elevationWrites={elevationWrites} elevationSkips={elevationSkips}");

        // A point a previous run inserted survives into the current run even
        // when the current payload no longer wants it. delete it, but only one
        // that (a) was inserted by *this* export on *this* line — the
        // line-scoped ledger keeps this off other vertices — and
        // (b) is not still wanted by the current payload.
        DeleteDroppedInsertedPoints(editor, featureLine, jsonNodes.Concat(elevationApplied).ToList(), tol, isFirstRunForBlocklot);

        // Read after deletion so the summary and the unresolved check see the final line.
        var finalPIPoints = editor.GetPoints(FeatureLinePointKind.PI);
        var finalAllPts = editor.GetPoints(FeatureLinePointKind.All);
        _log.Debug($"\n[SUMMARY] Lots {item.LotIds}: {jsonNodes.Count} JSON nodes, {finalPIPoints.Count} PI points in featureline {handle}\n");
        _log.Debug($"\n[POINTS-AFTER] Featureline {handle} final PI points " +
                   $"({finalPIPoints.Count}):\n{FeatureLineGeometry.Describe(finalPIPoints)}\n" +
                   $"[POINTS-AFTER] Featureline {handle} final all points " +
                   $"({finalAllPts.Count}):\n{FeatureLineGeometry.Describe(finalAllPts)}\n");
        RecordUnresolvedElevations(featureLine, finalAllPts);
    }

    /// <summary>
    /// Matches one JSON node to a vertex already on the FeatureLine, or sets
    /// aside an insert for it. Returns the node's final coordinates and target
    /// elevation, or <c>null</c> when the node was skipped.
    /// </summary>
    private NodeTarget? MatchNode(
        IFeatureLineEditor editor,
        FeatureLineRef featureLine,
        bool isBorrowedFeatureLine,
        IReadOnlyList<PlanPoint> featureLinePoints,
        IReadOnlyList<(double X, double Y)> vertices,
        List<PlanPoint> pendingInserts,
        PlanPoint jsonNode,
        int nodeNumber,
        int nodeCount)
    {
        string handle = featureLine.HandleText;
        _log.Debug($"\n[NODE {nodeNumber}/{nodeCount}] JSON target=" +
                   $"({jsonNode.X}, {jsonNode.Y}, {jsonNode.Z}) on featureline {handle}\n");

        // The node's X/Y get an interpolated Z from the current line before the plan-view
        // closest-point query with a 0.05 limit.
        var seedZ = FeatureLineGeometry.ComputeZForNode(featureLinePoints, jsonNode.X, jsonNode.Y);
        var closestPoint = editor.ClosestPointOnLine(seedZ, 0.05);
        if (closestPoint is not { } projected)
        {
            _counters.SkippedPointCount++;
            _log.Debug($"\n[SKIP] JSON node {FeatureLineGeometry.Point2dWrapperText} is more than {0.05} off featureline {handle} in plan");
            return null;
        }

        var point = projected;
        // An existing vertex wins over a pending insert; a pending insert within 0.05 is reused so
        // two nodes never queue duplicate inserts.
        int existingIndex = FindNearestVertex(vertices, point);
        int pendingIndex = -1;
        if (existingIndex >= 0)
            point = featureLinePoints[existingIndex];
        else
        {
            pendingIndex = FindNearestVertex(ToPlan(pendingInserts), point);
            if (pendingIndex >= 0)
                point = pendingInserts[pendingIndex];
        }

        // A SurfaceLabelPoint is attached independently of whether a PI exists here;
        // it never gated on existingIndex.
        _gateway.AddSurfaceLabelPoint(featureLine, point.X, point.Y);

        // Lines borrowed from neighbouring lots may have existing vertices re-elevated but never
        // gain new points.
        if (existingIndex < 0 && isBorrowedFeatureLine)
        {
            _counters.SkippedPointCount++;
            _counters.BorrowedVertexSkipCount++;
            _log.Debug($"\n[BORROWED-NO-INSERT] {FeatureLineGeometry.Format(point)} has no PI on featureline {handle}; not adding one to a neighbour's line\n");
            return null;
        }

        // A node snapped to a pending insert adds nothing new but still yields a target for the
        // write pass.
        if (existingIndex < 0 && pendingIndex < 0)
            pendingInserts.Add(point);
        else if (existingIndex >= 0)
            _log.Debug($"\n[UPDATE-ELEV] Point {FeatureLineGeometry.Format(point)} already exists – checking/updating elevation");

        // The elevation always comes from the JSON node, not from the snapped point's Z.
        return new NodeTarget(point, jsonNode.Z, jsonNode);
    }

    private void InsertPoint(IFeatureLineEditor editor, FeatureLineRef featureLine, PlanPoint point)
    {
        string handle = featureLine.HandleText;
        try
        {
            editor.InsertElevationPoint(point);
            _counters.InsertedPointCount++;
            _gateway.MarkReconciled(featureLine);
            // Only successful inserts reach the ledger, so later deletion can only touch points
            // this process inserted.
            _ledger.Record(featureLine.Line, point);
            _log.Debug($"\n[INSERT] Added elevation point at ({point.X}, {point.Y}, {point.Z}) to featureline {handle}");
        }
        catch (Exception ex) when (editor.IsCadException(ex) &&
                                   (ex.Message.Contains("already a PI point") ||
                                    ex.Message.Contains("already an elevation point")))
        {
            _gateway.WriteCommandLine($"\n[SKIP-INSERT] {ex.Message}: {FeatureLineGeometry.Format(point)} on featureline {handle}\n");
        }
        catch (ArgumentException ex) when
            (ex.Message.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0 ||
             ex.Message.Contains("before or on the start point") ||
             ex.Message.Contains("at or beyond the end point") ||
             ex.Message.Contains("after or on the end point"))
        {
            _gateway.WriteCommandLine($"\n[SKIP-INSERT] {ex.Message} for point " +
                                      $"{FeatureLineGeometry.Format(point)} on featureline {handle}\n");
        }
    }

    /// <summary>
    /// True for the exceptions whose job is to isolate one bad FeatureLine or
    /// one bad node. Cooperative cancellation and fatal/runtime-corruption
    /// errors are never treated that way, so a node loop cannot swallow them.
    /// </summary>
    private static bool IsNodeFailure(Exception exception)
        => exception is not ExportCancelledException
           and not OutOfMemoryException
           and not StackOverflowException
           and not ThreadAbortException;

    private void RecordNodeFailure(
        IReconciliationProfiler profiler,
        string handle,
        string phase,
        PlanPoint point,
        Exception exception,
        bool countAsSkipped = true)
    {
        if (countAsSkipped)
            _counters.SkippedPointCount++;
        _counters.FailedPointCount++;
        profiler.Mark(
            $"NODE-FAILED ReconcileFeatureLine.{handle} phase={phase} " +
            $"point={FeatureLineGeometry.Format(point)} " +
            $"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
    }

    private static void ReportProgress(
        IReconciliationProfiler profiler,
        string handle,
        string phase,
        int done,
        int total,
        Stopwatch started)
    {
        // Reports only at every 25th item after the first, e.g. 25, 50, 75; short loops report
        // nothing.
        if (done == 0 || done % ProgressInterval != 0)
            return;
        profiler.Mark(
            $"PROGRESS ReconcileFeatureLine.{handle} phase={phase} {done}/{total} " +
            $"elapsedMs={started.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Deletes elevation points that are no longer wanted — vertices with no
    /// matching JSON node and not applied this run, but still present because
    /// a previous run inserted them. A point is only eligible when its coordinates
    /// match an entry the ledger recorded for this exact line, so points without
    /// ledger evidence are never eligible and survive. Only elevation points are
    /// ever removed.
    /// </summary>
    private void DeleteDroppedInsertedPoints(
        IFeatureLineEditor editor,
        FeatureLineRef featureLine,
        List<PlanPoint> keptPoints,
        double tolerance,
        bool isFirstRunForBlocklot)
    {
        var elevationPoints = editor.GetPoints(FeatureLinePointKind.Elevation);

        // Walks backwards so deleting a point does not shift the indices of points still to be
        // visited.
        for (int i = elevationPoints.Count - 1; i >= 0; i--)
        {
            var elevationPoint = elevationPoints[i];
            bool isKept = keptPoints.Any(p => FeatureLineGeometry.SamePlan(p.X, p.Y, elevationPoint.X, elevationPoint.Y, tolerance));
            if (isKept)
                continue;
            if (!_ledger.HasPointNear(featureLine.Line, elevationPoint.X, elevationPoint.Y, tolerance))
                continue;

            // On a lot set's first run, dropped points are left on the line but their ledger
            // records are still cleared below.
            if (isFirstRunForBlocklot)
            {
                _log.Debug($"\n[INFO] Skipping elevation point deletion for first run of featureline {featureLine.HandleText}\n");
            }
            else
            {
                _gateway.ThrowIfCancelled();
                try
                {
                    editor.DeleteElevationPoint(elevationPoint);
                    _counters.DeletedPointCount++;
                    _gateway.MarkReconciled(featureLine);
                    _log.Debug($"\n[DELETE] Removed elevation point ({elevationPoint.X}, {elevationPoint.Y}) (index {i}) from featureline {featureLine.HandleText}\n");
                }
                catch (Exception ex) when (editor.IsCadException(ex))
                {
                    // A failed delete is swallowed quietly; the point and its
                    // ledger record both stay in place.
                    continue;
                }
            }

            // The point is gone from the line either way; its ledger record must not
            // outlive it, or that record would mask a later matching vertex by coordinates.
            _ledger.RemovePointNear(featureLine.Line, elevationPoint.X, elevationPoint.Y, tolerance);
        }
    }

    // Re-reads the FeatureLine after the delete loop so only vertices that are
    // genuinely absent (deleted or never created) are flagged as unresolved --
    // never one a fully-populated payload just wrote an estimated elevation to.
    private void RecordUnresolvedElevations(FeatureLineRef featureLine, IReadOnlyList<PlanPoint> finalPoints)
    {
        // Counts across all points, not just PI points, using the shared resolved-elevation rule.
        int unresolvedCount = finalPoints.Count(point => !ElevationResolutionPolicy.HasResolvedElevation(point.Z));
        if (unresolvedCount == 0)
        {
            _gateway.SetUnresolvedElevations(featureLine, false);
            return;
        }

        _gateway.SetUnresolvedElevations(featureLine, true);
        _log.Debug(
            $"\n[UNRESOLVED-AFTER] Featureline {featureLine.HandleText} still has " +
            $"{unresolvedCount} of {finalPoints.Count} vertex/vertices without a resolved elevation after " +
            $"reconciliation; it will not be used as a zone surface breakline.\n");
    }

    private static IReadOnlyList<(double X, double Y)> ToPlan(IReadOnlyList<PlanPoint> points)
        => points.Select(p => (p.X, p.Y)).ToList();

    private static int FindNearestVertex(IReadOnlyList<(double X, double Y)> vertices, PlanPoint point)
        => PayloadPointMatching.FindNearestVertex(vertices, point.X, point.Y, PayloadPointMatching.PlanTolerance);

    private readonly struct NodeTarget
    {
        internal NodeTarget(PlanPoint point, double elevation, PlanPoint node)
        {
            Point = point;
            Elevation = elevation;
            Node = node;
        }

        internal PlanPoint Point { get; }
        internal double Elevation { get; }
        internal PlanPoint Node { get; }
    }

    private sealed class PhaseTiming
    {
        internal long MatchTicks;
        internal long InsertTicks;
        internal long RefreshTicks;
        internal long SetElevationTicks;
        /// <summary>
        /// Converts Stopwatch ticks to whole milliseconds, truncating; e.g. 25,000,000 ticks at 10
        /// MHz is 2500 ms.
        /// </summary>
        internal long Ms(long ticks) => ticks * 1000L / Stopwatch.Frequency;
    }
}
