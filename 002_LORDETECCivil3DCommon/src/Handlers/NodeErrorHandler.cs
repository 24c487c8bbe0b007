using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Services;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Flags the node errors (overhangs and underhangs) that the hang checks stored in each edge's
/// NodesResult and that have no flag in the drawing yet: one circle per error at its point,
/// through the same <see cref="HangLabelService"/> the hang handler draws with.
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
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        // Only errors not yet drawn are gathered; a flagged one keeps its flag.
        var pending = new Dictionary<EdgeWrapperBase, List<OperationResult>>();
        foreach (var edge in _geometryBase.OfType<EdgeWrapperBase>())
        {
            if (!(edge.Attributes?.NodesResult?.Value is List<OperationResult> results)) continue;
            var unflagged = results
                .Where(r => r?.Value is global::Dtos.PointDistanceError && string.IsNullOrEmpty(r.FlagHandleId))
                .ToList();
            if (unflagged.Count > 0) pending[edge] = unflagged;
        }

        OnProcessingStarted(message, pending.Count, true);
        try
        {
            if (pending.Count == 0 || !_displayFlags) return;
            var doc = DocumentManager.ActiveDocument;
            using (var transaction = TransactionContext.StartTransaction(doc, nameof(NodeErrorHandler)))
            {
                int drawn = new HangLabelService(_labelManager, _layerManager).DrawLabelsForValidHangs(pending);
                OnProcessingProgressed($"Flagged {drawn} node errors on {pending.Count} edges");
                GradingFeatureLinesLogger.Debug($"\nNode error processing complete: {drawn} flags on {pending.Count} edges\n");
                transaction.Complete();
            }
        }
        finally
        {
            OnProcessingEnded();
        }
    }
}
