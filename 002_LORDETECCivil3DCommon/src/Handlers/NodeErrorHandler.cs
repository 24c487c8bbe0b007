/*
 * Execute opens one transaction, has StoreHangs record every edge's hangs, filters them with
 * HangAnalysisService, and draws flags only when displayFlags is set. StoreHangs gathers each
 * edge's hangs against the boundary lines, then against the nearby edges a spatial lookup returns,
 * and stores each one on the edge. The transaction is completed only when no step threw, and the
 * processing end is signalled on every path.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Services;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Finds each edge's overhangs and underhangs (against the boundary lines its ends run on to and
/// against the edges within reach), stores them in its NodesResult, keeps those the priority rules
/// keep, and flags the ones with no flag in the drawing yet: one circle per error at its point,
/// through <see cref="HangLabelService"/>.
/// </summary>
public class NodeErrorHandler : BaseErrorHandler
{
    public override ProcessType ProcessType => ProcessType.Nodes;

    public NodeErrorHandler(Editor editor, LayerManager layerManager, LabelManager labelManager, List<GeometryWrapperBase> geometryBase, bool displayFlags)
        : base(editor, layerManager, labelManager, geometryBase, displayFlags)
    {
    }

    public override bool CanRun()
    {
        return _geometryBase.Any();
    }

    public override void Execute()
    {
        string message = string.Format(_addingMessage, ProcessType.Nodes.ToString());
        // A skipped run still signals the processing end, so the host's progress meter is closed.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        var edges = _geometryBase.OfType<EdgeWrapperBase>().ToList();
        OnProcessingStarted(message, edges.Count, true);
        try
        {
            var doc = DocumentManager.ActiveDocument;
            using (var transaction = TransactionContext.StartTransaction(doc, nameof(NodeErrorHandler)))
            {
                // Runs before the analysis, which is given only the edges and so works from what
                // StoreHangs stored on them.
                StoreHangs(edges, doc.Database.TransactionManager.TopTransaction);
                var validHangs = new HangAnalysisService().AnalyzeAndFilterHangs(edges);
                // Without displayFlags the hangs are still stored and filtered; only the drawing
                // is skipped.
                if (_displayFlags)
                {
                    int drawn = new HangLabelService(_labelManager, _layerManager).DrawLabelsForValidHangs(validHangs);
                    OnProcessingProgressed($"Flagged {drawn} node errors on {validHangs.Count} edges");
                    GradingFeatureLinesLogger.Debug($"\nNode error processing complete: {drawn} flags on {validHangs.Count} edges\n");
                }
                transaction.Complete();
            }
        }
        finally
        {
            OnProcessingEnded();
        }
    }

    private static void StoreHangs(List<EdgeWrapperBase> edges, Transaction transaction)
    {
        // Both values are passed to every hang check as its length range; maxExtension also sizes
        // the spatial lookup and the candidate search.
        double minExtension = DocumentManager.CurveProjectionEqualPointTolerance;
        double maxExtension = DocumentManager.MaxIssueLengthToFlag;
        var computation = new HangComputationService();
        var storage = new HangStorageService();
        var spatial = new SpatialIndexService();
        var lookup = spatial.CreateSpatialLookup(edges, transaction, maxExtension);
        // One running count and log buffer serve all edges; the count is passed by reference, so
        // it keeps growing from edge to edge.
        int hangCount = 0;
        var logBuffer = new StringBuilder();
        foreach (var edge in edges)
        {
            var hangs = computation.CollectRightOfWayHangs(edge, minExtension, maxExtension);
            // Only the edges the lookup returns within maxExtension are checked against this edge,
            // not every other edge.
            foreach (var other in spatial.GetCandidateEdges(lookup, edge, maxExtension, transaction))
            {
                var hang = computation.CheckLotLineHangs(edge, other, minExtension, maxExtension);
                // A pair with no hang adds nothing.
                if (hang.HasValue) hangs.Add(hang.Value);
            }
            foreach (var hang in hangs)
                storage.StoreHang(edge, hang, edges, ref hangCount, logBuffer, GradingFeatureLinesLogger.Debug);
        }
    }
}
