using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Matches/inserts/elevates points on a single feature line against a JSON
/// node set, with a fall-back insert-then-relocate when the planar projection
/// underneath the node has no matching endpoint. Lifted from
/// <c>FlattenAreasCommand.UpdateFeatureLinesWithinLayouts</c>'s former
/// <c>ProcessNode</c> helper.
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
        var featureLineHandle = featureLine.HandleText;
        var tolerance = _gateway.EndpointMatchTolerance;

        _log.Debug(
            $"\n[INFO] Featureline {featureLine.HandleValue} found for lots: {item.LotIds}\n");

        var featureLinePoints = editor.GetPoints(FeatureLinePointKind.All);
        // Counters accumulate across every featureline in the run and are never reset here.
        _counters.ExistingPointCount += featureLinePoints.Count;
        _counters.JsonNodeCount += jsonNodes.Count;
        _log.Debug($"\n[INFO] {featureLinePoints.Count} points found in the featureline\n");
        _log.Debug($"\n[INFO] {jsonNodes.Count} points found from the JSON file\n");

        _log.Debug(
            $"\n[POINTS-BEFORE] Featureline {featureLineHandle} existing points "
            + $"({featureLinePoints.Count}):\n{FeatureLineGeometry.Describe(featureLinePoints)}\n");

        _log.Debug(
            $"\n[POINTS-JSON] Featureline {featureLineHandle} target JSON points "
            + $"({jsonNodes.Count}):\n"
            + string.Join("\n", jsonNodes.Select((n, i) => $"  [{i}] ({n.X}, {n.Y}, {n.Z})"))
            + "\n");

        // A featureline whose snapshot came back as a line with no usable
        // segment makes ComputeZForNode assign an unmatched node elevation 0,
        // so every insert aborts. Skip the whole line instead.
        var lineHasUsableSegment = FeatureLineGeometry.HasUsableSegment(featureLinePoints);
        // An empty list makes all three phases below no-ops, while the delete and
        // unresolved-elevation passes still run.
        IReadOnlyList<PlanPoint> nodesToReconcile = lineHasUsableSegment
            ? jsonNodes
            : Array.Empty<PlanPoint>();

        if (!lineHasUsableSegment && jsonNodes.Count > 0)
        {
            _counters.SkippedPointCount += jsonNodes.Count;
            _log.Debug(
                $"\n[SKIP] Featureline {featureLineHandle} has no usable (non-degenerate) "
                + $"segment; skipping all {jsonNodes.Count} JSON node(s) for this featureline\n");
        }

        // --- Match phase (reads only; no writes) -----------------------------
        // Every unmatched node is projected against the PRE-INSERTION plan
        // vertices, so a node's fallback Z is identical whether it is processed
        // in JSON order or sorted spatially (the advancing chain scan in
        // ComputeZForNode would otherwise interpolate against an already-
        // inserted neighbour and move the surface depending on node order).
        var timing = new PhaseTiming();
        var matchStopwatch = Stopwatch.StartNew();
        var nodeTargets = new List<NodeTarget>(nodesToReconcile.Count);
        var pendingInserts = new List<PlanPoint>();
        // Taken from the snapshot before any insert and never updated during matching, so every
        // node is matched against the same vertex set.
        var vertices = ToPlan(featureLinePoints);

        for (int index = 0; index < nodesToReconcile.Count; index++)
        {
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, featureLineHandle, "match", index, nodesToReconcile.Count,
                matchStopwatch);

            PlanPoint jsonNode = nodesToReconcile[index];
            try
            {
                long started = Stopwatch.GetTimestamp();
                NodeTarget? target = MatchNode(
                    editor,
                    featureLine,
                    item.IsBorrowed,
                    featureLinePoints,
                    vertices,
                    pendingInserts,
                    jsonNode,
                    index + 1,
                    nodesToReconcile.Count);
                // Match time is only added when MatchNode returns; a node that throws contributes
                // no ticks.
                timing.MatchTicks += Stopwatch.GetTimestamp() - started;
                if (target.HasValue)
                {
                    nodeTargets.Add(target.Value);
                }
            }
            catch (Exception exception) when (IsNodeFailure(exception))
            {
                // One bad node must not discard the siblings that already
                // reconciled: record it, visibly, and move on.
                RecordNodeFailure(profiler, featureLineHandle, "match", jsonNode, exception);
            }
        }

        // --- Insert phase ----------------------------------------------------
        for (int index = 0; index < pendingInserts.Count; index++)
        {
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, featureLineHandle, "insert", index, pendingInserts.Count,
                matchStopwatch);

            long started = Stopwatch.GetTimestamp();
            try
            {
                InsertPoint(editor, featureLine, pendingInserts[index]);
            }
            catch (Exception exception) when (IsNodeFailure(exception))
            {
                // A failed insert is recorded and the remaining inserts go on.
                RecordNodeFailure(
                    profiler,
                    featureLineHandle,
                    "insert",
                    pendingInserts[index],
                    exception,
                    countAsSkipped: false);
            }
            finally
            {
                timing.InsertTicks += Stopwatch.GetTimestamp() - started;
            }
        }

        // One refresh per featureline instead of per insert: the elevation
        // pass needs every inserted PI indexed, and re-reading the whole
        // snapshot after each insert was the per-node N² cost.
        if (pendingInserts.Count > 0)
        {
            long started = Stopwatch.GetTimestamp();
            // Without this re-read, FindNearestVertex below would find no vertex for inserted
            // points and they would be skipped instead of elevated.
            featureLinePoints = editor.GetPoints(FeatureLinePointKind.All);
            timing.RefreshTicks += Stopwatch.GetTimestamp() - started;
        }

        // --- Elevation pass (one SetPointElevation per node, no re-reads) ----
        var workingPlanPoints = featureLinePoints.ToList();
        var workingVertices = ToPlan(workingPlanPoints);
        var keptPlanPoints = new List<PlanPoint>();
        int elevationWrites = 0;
        int elevationSkips = 0;

        for (int index = 0; index < nodeTargets.Count; index++)
        {
            _gateway.ThrowIfCancelled();
            ReportProgress(profiler, featureLineHandle, "write", index, nodeTargets.Count,
                matchStopwatch);

            NodeTarget target = nodeTargets[index];
            try
            {
                // Re-resolved against the snapshot refreshed after the inserts:
                // the projection X/Y is unchanged by inserting an
                // already-projected point, so this finds the node's own vertex.
                int vertexIndex = FindNearestVertex(workingVertices, target.Point);
                // Also covers an insert that failed or was soft-skipped: its point has no vertex
                // in the refreshed snapshot.
                if (vertexIndex < 0)
                {
                    _counters.SkippedPointCount++;
                    _log.Debug(
                        $"\n[SKIP] Point {FeatureLineGeometry.Format(target.Point)} could not be "
                        + $"inserted or located on featureline {featureLineHandle} after insert attempt\n");
                    continue;
                }

                // Kept points protect their vertex from the delete pass even when the elevation
                // write below fails or is skipped.
                keptPlanPoints.Add(target.Point);

                var existingPoint = workingPlanPoints[vertexIndex];
                // A fixed 0.001 tolerance, separate from the 0.05 plan tolerance, avoids rewriting
                // elevations that already match.
                if (Math.Abs(existingPoint.Z - target.Elevation) <= 0.001)
                {
                    elevationSkips++;
                    _log.Debug(
                        $"\n[OK] Point at index {vertexIndex} on featureline {featureLineHandle} "
                        + $"already at target elevation {target.Elevation} (within tolerance); no change\n");
                    continue;
                }

                long writeStarted = Stopwatch.GetTimestamp();
                try
                {
                    // Try/catch lives inside the timing block, NOT around it.
                    editor.SetPointElevation(vertexIndex, target.Elevation);
                    elevationWrites++;
                    _gateway.MarkReconciled(featureLine);
                    // Keep the cached snapshot in step with the graph so later
                    // structural edits see the elevation-applied geometry.
                    var updated = workingPlanPoints[vertexIndex];
                    workingPlanPoints[vertexIndex] = new PlanPoint(
                        updated.X, updated.Y, target.Elevation);
                    _log.Debug(
                        $"\nPoint ({target.Node.X}, {target.Node.Y}, {target.Elevation}) set at elevation "
                        + $"{target.Elevation} for featureline {featureLineHandle}\n");
                }
                catch (Exception exception) when (editor.IsCadException(exception))
                {
                    // already-written or unselectable — non-fatal.
                }
                finally
                {
                    timing.SetElevationTicks += Stopwatch.GetTimestamp() - writeStarted;
                }
            }
            catch (Exception exception) when (IsNodeFailure(exception))
            {
                RecordNodeFailure(profiler, featureLineHandle, "write", target.Node, exception);
            }
        }

        profiler.Mark(
            $"TIMING ReconcileFeatureLine.{featureLineHandle} "
            + $"nodes={jsonNodes.Count} points={workingPlanPoints.Count} "
            + $"matchMs={timing.Ms(timing.MatchTicks)} "
            + $"inserts={pendingInserts.Count} insertMs={timing.Ms(timing.InsertTicks)} "
            + $"refreshMs={timing.Ms(timing.RefreshTicks)} "
            + $"setElevationMs={timing.Ms(timing.SetElevationTicks)} "
            + $"elevationWrites={elevationWrites} elevationSkips={elevationSkips}");

        // Both the raw JSON nodes and the snapped kept points form the kept set, so a ledger point
        // near either survives.
        DeleteDroppedInsertedPoints(
            editor,
            featureLine,
            jsonNodes.Concat(keptPlanPoints).ToList(),
            tolerance,
            isFirstRunForBlocklot);

        var finalPiPoints = editor.GetPoints(FeatureLinePointKind.PI);
        var finalAllPoints = editor.GetPoints(FeatureLinePointKind.All);
        _log.Debug(
            $"\n[SUMMARY] Lots {item.LotIds}: "
            + $"{jsonNodes.Count} JSON nodes, {finalPiPoints.Count} PI points in featureline {featureLineHandle}\n");
        _log.Debug(
            $"\n[POINTS-AFTER] Featureline {featureLineHandle} final PI points "
            + $"({finalPiPoints.Count}):\n{FeatureLineGeometry.Describe(finalPiPoints)}\n"
            + $"[POINTS-AFTER] Featureline {featureLineHandle} final all points "
            + $"({finalAllPoints.Count}):\n{FeatureLineGeometry.Describe(finalAllPoints)}\n");

        // The final list includes every kind of point, so one unresolved vertex of any kind flags
        // the whole line.
        RecordUnresolvedElevations(featureLine, finalAllPoints);
    }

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
        var featureLineHandle = featureLine.HandleText;
        _log.Debug(
            $"\n[NODE {nodeNumber}/{nodeCount}] JSON target="
            + $"({jsonNode.X}, {jsonNode.Y}, {jsonNode.Z}) on featureline {featureLineHandle}\n");

        var fallbackPoint = FeatureLineGeometry.ComputeZForNode(featureLinePoints, jsonNode.X, jsonNode.Y);
        // Matching uses a 0.05 plan distance; nodes farther than that from the line are skipped,
        // not inserted.
        var closestOnLine = editor.ClosestPointOnLine(fallbackPoint, 0.05);
        if (!closestOnLine.HasValue)
        {
            _counters.SkippedPointCount++;
            _log.Debug(
                $"\n[SKIP] JSON node {FeatureLineGeometry.Point2dWrapperText} is more than "
                + $"{0.05} off featureline {featureLineHandle} in plan");
            return null;
        }

        PlanPoint matchedPoint = closestOnLine.Value;
        int matchedVertexIndex = FindNearestVertex(vertices, matchedPoint);
        int pendingInsertIndex = -1;

        if (matchedVertexIndex >= 0)
        {
            // Snap the plan position to the exact COM round-trip vertex
            // coordinate.
            matchedPoint = featureLinePoints[matchedVertexIndex];
        }
        else
        {
            // Looks in the pending inserts so two JSON nodes within tolerance of each other share
            // one insert rather than adding two near-duplicate points.
            pendingInsertIndex = FindNearestVertex(ToPlan(pendingInserts), matchedPoint);
            if (pendingInsertIndex >= 0)
            {
                matchedPoint = pendingInserts[pendingInsertIndex];
            }
        }

        // The label point is added before the borrowed-line check, so a node that is refused below
        // still gets one.
        _gateway.AddSurfaceLabelPoint(featureLine, matchedPoint.X, matchedPoint.Y);

        // On a borrowed line only existing vertices are elevated; pending-insert matches are
        // refused as well, since they also have no existing vertex.
        bool shouldSkipInsert = matchedVertexIndex < 0 && isBorrowedFeatureLine;
        if (shouldSkipInsert)
        {
            _counters.SkippedPointCount++;
            _counters.BorrowedVertexSkipCount++;
            _log.Debug(
                $"\n[BORROWED-NO-INSERT] {FeatureLineGeometry.Format(matchedPoint)} has no PI on featureline "
                + $"{featureLineHandle}; not adding one to a neighbour's line\n");
            return null;
        }
        else if (matchedVertexIndex < 0 && pendingInsertIndex < 0)
        {
            // Deferred: the whole featureline's point set is grown in one pass
            // after its full match phase (see FeatureLinePointReconciler.Reconcile).
            pendingInserts.Add(matchedPoint);
        }
        else if (matchedVertexIndex >= 0)
        {
            _log.Debug(
                $"\n[UPDATE-ELEV] Point {FeatureLineGeometry.Format(matchedPoint)} already exists "
                + "– checking/updating elevation");
        }

        // The elevation always comes from the JSON node, never from the interpolated fallback Z.
        return new NodeTarget(matchedPoint, jsonNode.Z, jsonNode);
    }

    private void InsertPoint(
        IFeatureLineEditor editor,
        FeatureLineRef featureLine,
        PlanPoint point)
    {
        var featureLineHandle = featureLine.HandleText;
        try
        {
            editor.InsertElevationPoint(point);
            _counters.InsertedPointCount++;
            _gateway.MarkReconciled(featureLine);
            // Only successful inserts enter the ledger, which is what later limits deletion to
            // points this add-in created.
            _ledger.Record(featureLine.Line, point);
            _log.Debug(
                $"\n[INSERT] Added elevation point at ({point.X}, {point.Y}, {point.Z}) to featureline {featureLineHandle}");
        }
        catch (Exception exception) when (editor.IsCadException(exception)
            && (exception.Message.Contains("already a PI point")
                || exception.Message.Contains("already an elevation point")))
        {
            // Race with a concurrent insert at the same location — treat as already present.
            _gateway.WriteCommandLine(
                $"\n[SKIP-INSERT] {exception.Message}: {FeatureLineGeometry.Format(point)} on featureline {featureLineHandle}\n");
        }
        catch (ArgumentException exception) when (exception.Message.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0
            || exception.Message.Contains("before or on the start point")
            || exception.Message.Contains("at or beyond the end point")
            || exception.Message.Contains("after or on the end point"))
        {
            // AddElevationPoint signatures (X, Y) or (X, Y, Z) – treat "already exists" style errors as soft skips.
            _gateway.WriteCommandLine(
                $"\n[SKIP-INSERT] {exception.Message} for point {FeatureLineGeometry.Format(point)} on featureline {featureLineHandle}\n");
        }
    }

    /// <summary>
    /// Per-point failures are survivable as documented skips; cancellation,
    /// low-memory conditions, and native thread aborts are the caller's
    /// business (an export abort must still surface as a cancel verdict).
    /// </summary>
    private static bool IsNodeFailure(Exception exception)
    {
        // All other exceptions, including CAD and argument errors, are treated as per-node
        // failures that are recorded and stepped over.
        return exception is not ExportCancelledException
            and not OutOfMemoryException
            and not StackOverflowException
            and not ThreadAbortException;
    }

    private void RecordNodeFailure(
        IReconciliationProfiler profiler,
        string handle,
        string phase,
        PlanPoint point,
        Exception exception,
        bool countAsSkipped = true)
    {
        if (countAsSkipped)
        {
            _counters.SkippedPointCount++;
        }

        _counters.FailedPointCount++;
        profiler.Mark(
            $"NODE-FAILED ReconcileFeatureLine.{handle} phase={phase} "
            + $"point={FeatureLineGeometry.Format(point)} "
            + $"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
    }

    private static void ReportProgress(
        IReconciliationProfiler profiler,
        string handle,
        string phase,
        int done,
        int total,
        Stopwatch started)
    {
        // Reports at 25, 50, 75 and so on; index 0 and a final partial batch are never reported.
        if (done == 0 || done % ProgressInterval != 0)
        {
            return;
        }

        profiler.Mark(
            $"PROGRESS ReconcileFeatureLine.{handle} phase={phase} {done}/{total} "
            + $"elapsedMs={started.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Removes elevation points this lot run previously inserted but the JSON
    /// no longer wants, recorded in the ledger. Anything in the kept set is
    /// left in place. Ledger lookup and the kept-set check are in-memory; the
    /// COM enumeration reads each existing point's coordinates once.
    /// </summary>
    private void DeleteDroppedInsertedPoints(
        IFeatureLineEditor editor,
        FeatureLineRef featureLine,
        List<PlanPoint> keptPoints,
        double tolerance,
        bool isFirstRunForBlocklot)
    {
        var elevationPoints = editor.GetPoints(FeatureLinePointKind.Elevation);

        // Walks backwards so the logged index still refers to the enumeration order as points are
        // deleted.
        for (int index = elevationPoints.Count - 1; index >= 0; index--)
        {
            var elevationPoint = elevationPoints[index];
            // Checks every kept point for every elevation point, so cost grows with the product of
            // the two counts.
            bool inKeptSet = keptPoints.Any(p => FeatureLineGeometry.SamePlan(p.X, p.Y, elevationPoint.X, elevationPoint.Y, tolerance));

            // Only ledger-recorded points are eligible; elevation points the user added are never
            // deleted here.
            if (inKeptSet || !_ledger.HasPointNear(featureLine.Line, elevationPoint.X, elevationPoint.Y, tolerance))
            {
                continue;
            }

            // On a first run the deletion is skipped but the ledger entry is still removed below,
            // so that point will never be deleted later.
            if (isFirstRunForBlocklot)
            {
                _log.Debug(
                    $"\n[INFO] Skipping elevation point deletion for first run of featureline {featureLine.HandleText}\n");
            }
            else
            {
                _gateway.ThrowIfCancelled();
                try
                {
                    editor.DeleteElevationPoint(elevationPoint);
                    _counters.DeletedPointCount++;
                    _gateway.MarkReconciled(featureLine);
                    _log.Debug(
                        $"\n[DELETE] Removed elevation point ({elevationPoint.X}, {elevationPoint.Y}) (index {index}) from featureline {featureLine.HandleText}\n");
                }
                catch (Exception exception) when (editor.IsCadException(exception))
                {
                    // Skip un-deletable points (e.g., endpoints / required geometry) but keep processing.
                    continue;
                }
            }

            // Dropped from the export either way: do not delete again next run.
            _ledger.RemovePointNear(featureLine.Line, elevationPoint.X, elevationPoint.Y, tolerance);
        }
    }

    /// <summary>
    /// Counts vertices on this featureline that still have no elevation after
    /// reconciliation (see <see cref="ElevationResolutionPolicy"/>); a
    /// featureline left in that state exports NaN/0 corners and drags its
    /// neighbours' rim down through TIN segment splitting.
    ///
    /// The hygiene is OBSERVATIONAL: it records these lines so the zone
    /// composer can leave them out of the surface input (removal deletes a
    /// featureline the user never asked to delete).
    /// </summary>
    private void RecordUnresolvedElevations(
        FeatureLineRef featureLine,
        IReadOnlyList<PlanPoint> finalPoints)
    {
        // The elevation rule is delegated to ElevationResolutionPolicy; this pass only counts.
        int unresolvedCount = finalPoints.Count(p => !ElevationResolutionPolicy.HasResolvedElevation(p.Z));

        if (unresolvedCount == 0)
        {
            // The flag is cleared explicitly so a line that was fixed by this run stops being
            // excluded.
            _gateway.SetUnresolvedElevations(featureLine, false);
            return;
        }

        _gateway.SetUnresolvedElevations(featureLine, true);
        _log.Debug(
            $"\n[UNRESOLVED-AFTER] Featureline {featureLine.HandleText} still has {unresolvedCount} of "
            + $"{finalPoints.Count} vertex/vertices without a resolved elevation after "
            + "reconciliation; it will not be used as a zone surface breakline.\n");
    }

    private static IReadOnlyList<(double X, double Y)> ToPlan(IReadOnlyList<PlanPoint> points)
    {
        return points.Select(p => (p.X, p.Y)).ToList();
    }

    private static int FindNearestVertex(
        IReadOnlyList<(double X, double Y)> vertices,
        PlanPoint point)
    {
        return PayloadPointMatching.FindNearestVertex(vertices, point.X, point.Y, tolerance: 0.05);
    }

    /// <summary>A JSON node resolved to its target vertex (existing or
    /// pending-insert) and elevation.</summary>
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

        /// <summary>The JSON node as exported (error-line coordinates).</summary>
        internal PlanPoint Node { get; }
    }

    /// <summary>Per-featureline phase timings in Stopwatch ticks.</summary>
    private sealed class PhaseTiming
    {
        internal long MatchTicks;
        internal long InsertTicks;
        internal long RefreshTicks;
        internal long SetElevationTicks;

        internal long Ms(long ticks)
        {
            // Multiplying before dividing keeps sub-millisecond precision; dividing first would
            // round small tick counts to 0.
            return ticks * 1000 / Stopwatch.Frequency;
        }
    }
}
