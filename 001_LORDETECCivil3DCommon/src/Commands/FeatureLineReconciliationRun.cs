using System;
using System.Collections.Generic;
using System.Diagnostics;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Top-level orchestration for reconciling elevation points on the feature
/// lines attached to a lot set. Lift of
/// <c>FlattenAreasCommand.UpdateFeatureLinesWithinLayouts</c> minus the
/// selection-set, dropout buffer, summary, and document-close responsibilities
/// (those stay in the CLI shell because they involve CAD UI or document
/// lifecycle). Progress and diagnostic output go through injected gateway and
/// logging ports; the CLI shell supplies the console implementations.
/// </summary>
internal sealed class FeatureLineReconciliationRun
{
    private readonly IReconciliationGateway _gateway;
    private readonly IEditorOutput _editor;
    private readonly IDebugLog _log;
    private readonly ReconciliationCounters _counters;
    private readonly InsertedPointLedger _ledger;

    internal FeatureLineReconciliationRun(
        IReconciliationGateway gateway,
        IEditorOutput editor,
        IDebugLog log,
        ReconciliationCounters counters,
        InsertedPointLedger ledger)
    {
        _gateway = gateway;
        _editor = editor;
        _log = log;
        _counters = counters;
        _ledger = ledger;
    }

    /// <summary>
    /// Walks the lot set's polylines, resolves the unique feature line each
    /// belongs to and elevates that featureline's points against the lot's
    /// JSON nodes. Each featureline is opened for editing in its own short
    /// transaction (<see cref="IReconciliationGateway.EditFeatureLine"/>) so the
    /// maintenance command's abort/rollback machinery only ever has a single
    /// open external transaction to reason about.
    /// </summary>
    internal void Run(
        BlockLots blockLots,
        IReadOnlyList<FeatureLineRef> siteFeatureLines,
        IReconciliationProfiler profiler)
    {
        _log.Debug("\nStarting feature line updates with transaction...\n");

        // The lot-set UUID keys both the ledger and the first-run state, so two exports sharing a
        // UUID share that state.
        string blocklotId = blockLots.Uuid.ToString();

        // Insertions ACCUMULATE across lot-set instances; duplicates at an
        // already-occupied spot are skipped at insert time (FindNearestVertex
        // tolerance) — the residue cost is one extra vertex at a spot the
        // lot's own outline also carries, and every vertex gets its JSON
        // elevation.
        _ledger.BeginLotSet(blocklotId);

        // True only on the first featureline this blocklot touches on its first
        // run after load; guards the delete-extra-points pass (see
        // IReconciliationGateway.BeginBlockLot).
        bool isFirstRunForBlocklot = _gateway.BeginBlockLot(blocklotId);

        var pointReconciler = new FeatureLinePointReconciler(_gateway, _log, _counters, _ledger);
        int sideChannelElevatedLineCount = 0;

        foreach (FeatureLineWorkItem item in ReconciliationPlanner.Plan(
            blockLots, siteFeatureLines, _gateway, _editor, _log))
        {
            List<PlanPoint> jsonNodes;
            var perLineTimer = Stopwatch.StartNew();

            using (profiler.StartOperation($"ReconcileFeatureLine.{item.FeatureLine.HandleText}"))
            {
                // Nodes are extracted before the edit transaction opens, so the transaction covers
                // only the featureline edits.
                jsonNodes = PayloadPointExtractor.Extract(
                    item.LotLines,
                    item.IsBorrowed,
                    _gateway.EndpointMatchTolerance);

                // Cancellation or a non-node exception thrown inside propagates out of Run and
                // ends the remaining featurelines.
                _gateway.EditFeatureLine(
                    item.FeatureLine,
                    editor => pointReconciler.Reconcile(
                        editor,
                        item,
                        jsonNodes,
                        isFirstRunForBlocklot,
                        profiler));
            }

            perLineTimer.Stop();
            _counters.RecordFeatureLineDuration(item.FeatureLine.HandleText, perLineTimer.ElapsedMilliseconds);

            // Counts lines, not nodes; a side-channel line is counted even if none of its vertices
            // changed.
            if (item.FromSideChannel)
            {
                sideChannelElevatedLineCount++;
            }

            // Every planned line is added to the export, including one whose nodes were all
            // skipped.
            _gateway.AddExportFeatureLine(item.FeatureLine);
        }

        // Observability for zone exports: how many adjacent lots' graded lines
        // were also elevated, and how many vertices refused to be inserted onto
        // a neighbour's line.
        if ((blockLots.AdjacentLotElevationLots?.Count ?? 0) > 0)
        {
            _log.Debug(
                $"\n[ZONE-ADJACENT-ELEV] elevationLots={blockLots.AdjacentLotElevationLots!.Count} "
                + $"featureLinesElevated={sideChannelElevatedLineCount} "
                + $"borrowedVerticesSkipped={_counters.BorrowedVertexSkipCount}\n");

            if (_counters.BorrowedVertexSkipCount > 0)
            {
                _editor.WriteMessage(
                    $"\nZone export re-elevated {sideChannelElevatedLineCount} adjacent FeatureLine(s); "
                    + $"{_counters.BorrowedVertexSkipCount} graded vertex/vertices had no matching PI and were "
                    + "left alone (a neighbour's line never gains geometry from a zone export).\n");
            }
        }

        _log.Debug("\nTransaction completed successfully\n");
    }
}
