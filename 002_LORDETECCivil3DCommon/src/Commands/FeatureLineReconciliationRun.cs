/*
 * Runs FeatureLine reconciliation for one lot set. The ledger and the block-lot state are opened
 * under the lot set's UUID before the loop, because the single shared reconciler reads the ledger
 * and the first-run flag. For each planned FeatureLine, the run extracts target nodes from the
 * payload, edits the line through the gateway, records timing and registers the line for export.
 * It then reports adjacent-lot results from the counters.
 */
using System.Collections.Generic;
using System.Diagnostics;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Drives the whole FeatureLine-reconciliation phase: plans the matched
/// FeatureLines for a lot set, then edits and reconciles each one in turn.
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

    internal void Run(BlockLots blockLots, IReadOnlyList<FeatureLineRef> siteFeatureLines,
        IReconciliationProfiler profiler)
    {
        _log.Debug($"\nStarting feature line updates with transaction...\n");

        string blockLotsUuid = blockLots.Uuid.ToString();
        _ledger.BeginLotSet(blockLotsUuid);
        // On a first run the reconciler keeps previously inserted points it would otherwise
        // delete.
        bool isFirstRunForBlocklot = _gateway.BeginBlockLot(blockLotsUuid);
        // One reconciler serves every line, so counters and ledger entries accumulate across the
        // whole lot set.
        var reconciler = new FeatureLinePointReconciler(_gateway, _log, _counters, _ledger);
        int elevatedAdjacentFeatureLineCount = 0;

        foreach (var item in ReconciliationPlanner.Plan(blockLots, siteFeatureLines, _gateway, _editor, _log))
        {
            var lineStarted = Stopwatch.StartNew();
            using (profiler.StartOperation($"ReconcileFeatureLine.{item.FeatureLine.HandleText}"))
            {
                // Nodes are extracted before the edit opens. The borrowed flag and the endpoint
                // tolerance shape what is extracted.
                var jsonNodes = PayloadPointExtractor.Extract(
                    item.LotLines,
                    item.IsBorrowed,
                    _gateway.EndpointMatchTolerance);
                // Reconcile runs inside the gateway's edit callback, which provides the editor for
                // this line.
                _gateway.EditFeatureLine(item.FeatureLine, editor =>
                    reconciler.Reconcile(editor, item, jsonNodes, isFirstRunForBlocklot, profiler));
            }
            // The measured duration covers both node extraction and the edit.
            lineStarted.Stop();
            _counters.RecordFeatureLineDuration(item.FeatureLine.HandleText, lineStarted.ElapsedMilliseconds);
            // Only lines reached through adjacent lots add to the zone-adjacent count.
            if (item.FromSideChannel)
                elevatedAdjacentFeatureLineCount++;
            // Every planned line is registered for export, whether or not anything on it changed.
            _gateway.AddExportFeatureLine(item.FeatureLine);
        }

        // A null adjacent list counts as zero, so the summary appears only for exports that carry
        // adjacent lots.
        if ((blockLots.AdjacentLotElevationLots?.Count ?? 0) > 0)
        {
            _log.Debug($"\n[ZONE-ADJACENT-ELEV] elevationLots={blockLots.AdjacentLotElevationLots!.Count} " +
                       $"featureLinesElevated={elevatedAdjacentFeatureLineCount} " +
                       $"borrowedVerticesSkipped={_counters.BorrowedVertexSkipCount}\n");
            // The user sees a message only when some borrowed vertices were left without an
            // elevation write.
            if (_counters.BorrowedVertexSkipCount > 0)
            {
                _editor.WriteMessage(
                    $"\nZone export re-elevated {elevatedAdjacentFeatureLineCount} adjacent FeatureLine(s); " +
                    $"{_counters.BorrowedVertexSkipCount} graded vertex/vertices had no matching PI and were " +
                    $"left alone (a neighbour's line never gains geometry from a zone export).\n");
            }
        }

        _log.Debug($"\nTransaction completed successfully\n");
    }
}
