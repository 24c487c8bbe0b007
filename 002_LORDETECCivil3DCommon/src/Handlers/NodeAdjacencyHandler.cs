using System;
using System.Linq;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Runs a graph action on a block's lot lines: Handle picks the action, ExecuteAction runs it with
/// the host's progress meter. ComputeNodeAdjacency builds GraphNetwork from the lot-line edges.
/// </summary>
public class NodeAdjacencyHandler : BaseNodeAdjacencyHandler
{
    private GraphActionType _graphActionType = GraphActionType.ComputeNodeAdjacency;

    public NodeAdjacencyHandler(BlockLotElements blockLotElements) : base(blockLotElements)
    {
    }

    public override GraphActionType GraphActionType => _graphActionType;

    public void Handle(GraphActionType graphActionType)
    {
        _graphActionType = graphActionType;
    }

    public override bool CanRun()
    {
        return _blockLotElements?.LotLines?.Item1 != null;
    }

    public override void Execute()
    {
        switch (_graphActionType)
        {
            case GraphActionType.ComputeNodeAdjacency:
                ComputeNodeAdjacency();
                break;
            default:
                throw new NotSupportedException($"Graph action {_graphActionType} is not run by {nameof(NodeAdjacencyHandler)}.");
        }
    }

    private void ComputeNodeAdjacency()
    {
        // Ending processing here keeps the progress state consistent even when nothing runs.
        if (!_canRun || _cancel)
        {
            OnProcessingEnded();
            return;
        }

        var edges = GetGeometryList().OfType<EdgeWrapperBase>().ToList();
        OnProcessingStarted($"{_computingMessage} node adjacency", edges.Count, true);

        GraphNetwork = new GraphWrapper();
        GraphNetwork.BuildGraph(edges, OnProcessingEnded, UpdateProgressWithThrottling, _cancel);

        // BuildGraph ends the processing itself only when it was cancelled.
        if (!_cancel)
        {
            OnProcessingEnded();
        }
    }
}
