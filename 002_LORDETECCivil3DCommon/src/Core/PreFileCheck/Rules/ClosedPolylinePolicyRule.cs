/*
 * Scans the edges collected across all layers for closed polylines and reports those on layers
 * missing from AllowedClosedLayers. An edge counts as closed when it is a PolyEdgeWrapperClosed,
 * or when it has at least three nodes and its first and last coincide in plan. Lot-line edges get
 * a Hard ClosedLotLine defect. Edges on any other non-allowed layer get a Warning, even though the
 * rule's Severity property reads Hard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Flags closed polylines in the collected set. Closed lot lines are
/// <see cref="PreFileCheckSeverity.Hard"/> errors; other closed layers warn, except the
/// negotiable boundary layers in the allow-list below, which may legitimately be closed.
/// </summary>
public sealed class ClosedPolylinePolicyRule : IPreFileCheckRule
{
    /// <summary>The negotiable boundary layers that may be closed.</summary>
    private static readonly HashSet<string> AllowedClosedLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        LayerManager.PROPERTY_LINE_JSON_NAME,
        LayerManager.POND_TOP_OF_BANK_JSON_NAME,
        LayerManager.LIMIT_OF_GRADE_JSON_NAME,
        LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME,
        LayerManager.BASIN_JSON_NAME,
        LayerManager.WETLAND_BUFFER_LINE_JSON_NAME
    };

    public string RuleId => "closed-polyline-policy";

    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    /// <summary>
    /// A null context or element set yields no defects.
    /// </summary>
    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();

        if (context?.Elements == null)
            return defects;

        var edges = PreFileCheckCollectedEdges.All(context.Elements);

        foreach (var edge in edges.OfType<EdgeWrapperBase>())
        {
            if (edge == null || !IsClosedPolyline(edge))
                continue;

            // A null layer name becomes empty and is checked like any other name; the message then
            // calls it element.
            var layerName = edge.JsonLayerName ?? string.Empty;

            // The allow-list ignores case, so casing differences on these layer names never raise
            // a defect.
            if (AllowedClosedLayers.Contains(layerName))
                continue;

            var (x, y) = AnchorPoint(edge);
            var isLotLine = string.Equals(layerName, LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase);

            // Severity, message and error type all switch on the same lot-line test.
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = isLotLine ? PreFileCheckSeverity.Hard : PreFileCheckSeverity.Warning,
                Handle = edge.HandleId,
                X = x,
                Y = y,
                Message = isLotLine
                    ? PreFileCheckDefectMessages.ClosedLotLine()
                    : PreFileCheckDefectMessages.UnexpectedClosedPolyline(layerName),
                ErrorType = isLotLine
                    ? GradingErrorType.ClosedLotLine
                    : GradingErrorType.UnexpectedClosedPolyline,
                LayerName = layerName
            });
        }

        return defects;
    }

    /// <summary>
    /// A collected edge is effectively a closed polyline when its last node coincides with its first node
    /// (plan-view within <see cref="DocumentManager.ClosedRingEqualPointTolerance"/>).
    /// </summary>
    private static bool IsClosedPolyline(EdgeWrapperBase edge)
    {
        // Closed-kind polylines count as closed by type alone, with no node check.
        if (edge is PolyEdgeWrapperClosed)
            return true;

        var nodes = edge.Nodes;

        // A closed ring needs at least three nodes, so shorter open-kind edges never count as
        // closed here.
        if (nodes == null || nodes.Count < 3)
            return false;

        var oStart = nodes[0]?.OriginalPosition;
        var oEnd = nodes[^1]?.OriginalPosition;

        if (oStart == null || oEnd == null)
            return false;

        return PlanClosureMath.ArePlanCoincident(
            oStart.X,
            oStart.Y,
            oEnd.X,
            oEnd.Y,
            DocumentManager.ClosedRingEqualPointTolerance);
    }

    /// <summary>
    /// Anchors the defect on the first node, or on the origin when there is none;
    /// ClosedBoundaryRule anchors on the last node instead.
    /// </summary>
    private static (double x, double y) AnchorPoint(EdgeWrapperBase edge)
    {
        var nodes = edge?.Nodes;
        var start = nodes != null && nodes.Count > 0 ? nodes[0]?.OriginalPosition : null;

        return start != null ? (start.X, start.Y) : (0.0, 0.0);
    }
}
