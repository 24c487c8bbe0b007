/*
 * Checks one boundary layer, chosen at construction, and returns Pre-File Check defects for it.
 * Detect pulls that layer's entries from the context and keeps only edge wrappers. When no edges
 * remain, it reports a missing-boundary defect only for Limit of Grade. Each edge is then tested
 * in order: not a Civil Feature Line (reported, then skipped), any vertex at zero elevation, and
 * finally plan-view closure of its first and last nodes. One edge can therefore carry both a
 * zero-elevation and an open-boundary defect.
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

/// <summary>Checks that a boundary layer is a closed Civil Feature Line with elevation. A missing
/// Limit of Grade hard-blocks; other missing boundary layers are skipped.</summary>
public sealed class ClosedBoundaryRule : IPreFileCheckRule
{
    public ClosedBoundaryRule(string jsonLayerName)
    {
        JsonLayerName = jsonLayerName;
        // The Limit of Grade match ignores case, so any casing of that name makes a missing layer
        // hard-blocking.
        _missingIsHard = string.Equals(
            jsonLayerName,
            LayerManager.LIMIT_OF_GRADE_JSON_NAME,
            StringComparison.OrdinalIgnoreCase);
    }

    public string JsonLayerName { get; }

    /// <summary>
    /// Embeds the layer name so instances for different layers report distinct ids, e.g. a layer
    /// named Basin yields closed-boundary/Basin.
    /// </summary>
    public string RuleId => $"closed-boundary/{JsonLayerName}";

    /// <summary>Severity of defects raised against collected boundary edges.</summary>
    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    private readonly bool _missingIsHard;

    /// <summary>Max |Z| that counts as "no real elevation" on a Limit of Grade (feature line) vertex.</summary>
    private const double ElevationZeroTolerance = 1e-6;

    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();

        // A null context or element set yields an empty list rather than a defect.
        if (context?.Elements == null)
            return defects;

        var elementsLayer = context.Elements.GetLayerElement(JsonLayerName);
        var entries = elementsLayer?.Item1;
        // Non-edge entries on the layer are ignored, and a missing layer or tuple becomes an empty
        // list, which the missing-boundary branch below handles.
        var edges = entries?.OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>();

        if (edges.Count == 0)
        {
            // Limit of Grade missing hard-blocks (grading has no clip boundary);
            // every other boundary layer is skipped here.
            if (!_missingIsHard)
                return defects;
            // Reached only for Limit of Grade, so the defect is Hard; it has no handle and sits at
            // the origin because there is no geometry to point at.
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = _missingIsHard ? PreFileCheckSeverity.Hard : PreFileCheckSeverity.Warning,
                Handle = null,
                X = 0.0,
                Y = 0.0,
                Message = PreFileCheckDefectMessages.MissingBoundary(JsonLayerName),
                ErrorType = GradingErrorType.MissingBoundaryLayer,
                LayerName = JsonLayerName
            });
            return defects;
        }

        foreach (var edge in edges)
        {
            // A boundary that is not a feature line gets only this defect; continue skips the
            // elevation and closure checks for it.
            if (!IsCivilFeatureLineEdge(edge))
            {
                var (anchorX, anchorY) = AnchorPoint(edge);
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edge.HandleId,
                    X = anchorX,
                    Y = anchorY,
                    Message = PreFileCheckDefectMessages.NotFeatureLineBoundary(JsonLayerName),
                    ErrorType = GradingErrorType.NotFeatureLineBoundary,
                    LayerName = JsonLayerName
                });
                continue;
            }

            // No continue follows this defect, so the same edge still goes through the closure
            // check.
            if (HasZeroElevation(edge))
            {
                var (zeroElevX, zeroElevY) = AnchorPoint(edge);
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edge.HandleId,
                    X = zeroElevX,
                    Y = zeroElevY,
                    Message = PreFileCheckDefectMessages.ZeroElevationBoundary(JsonLayerName),
                    ErrorType = GradingErrorType.ZeroElevationBoundary,
                    LayerName = JsonLayerName
                });
            }

            // Intrinsically closed kinds need no closure check.
            if (edge is PolyEdgeWrapperClosed || edge is CircleEdgeWrapper)
                continue;

            var nodes = edge.Nodes;

            // Fewer than two nodes leave no distinct ends to compare, so no open-boundary defect
            // is raised.
            if (nodes == null || nodes.Count < 2)
                continue;

            var oStart = nodes[0]?.OriginalPosition;
            var oEnd = nodes[^1]?.OriginalPosition;

            // Ends without a recorded position are skipped rather than reported.
            if (oStart == null || oEnd == null)
                continue;

            var threshold = DocumentManager.ClosedRingEqualPointTolerance;

            if (PlanClosureMath.ArePlanCoincident(oStart.X, oStart.Y, oEnd.X, oEnd.Y, threshold))
                continue;

            var dx = oEnd.X - oStart.X;
            var dy = oEnd.Y - oStart.Y;
            // The reported gap is the plan-view distance between the ends, e.g. start (0,0) and
            // end (3,4) give 5; the defect is placed at the end node.
            var gapLength = Math.Sqrt((dx * dx) + (dy * dy));

            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = Severity,
                Handle = edge.HandleId,
                X = oEnd.X,
                Y = oEnd.Y,
                Message = PreFileCheckDefectMessages.OpenBoundary(JsonLayerName, gapLength),
                ErrorType = GradingErrorType.OpenBoundary,
                LayerName = JsonLayerName
            });
        }

        return defects;
    }

    /// <summary>
    /// True for a FeatureLineWrapper, or for any other edge whose FeatureLineObjectId is valid,
    /// non-null and not erased.
    /// </summary>
    static bool IsCivilFeatureLineEdge(EdgeWrapperBase edge)
    {
        if (edge == null)
            return false;

        if (edge is FeatureLineWrapper)
            return true;

        return edge.FeatureLineObjectId is { IsValid: true, IsNull: false, IsErased: false };
    }

    // True when any vertex with a position has an elevation within tolerance of zero.
    static bool HasZeroElevation(EdgeWrapperBase edge)
    {
        var nodes = edge?.Nodes;

        if (nodes == null || nodes.Count == 0)
            return false;

        foreach (var node in nodes)
        {
            var p = node?.OriginalPosition;

            if (p != null && Math.Abs(p.Z) <= ElevationZeroTolerance)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers the last node's position, falls back to the first, and uses the origin when neither
    /// exists or there are no nodes.
    /// </summary>
    static (double x, double y) AnchorPoint(EdgeWrapperBase edge)
    {
        var nodes = edge?.Nodes;

        if (nodes != null && nodes.Count > 0)
        {
            var end = nodes[^1]?.OriginalPosition;
            if (end != null)
                return (end.X, end.Y);

            var start = nodes[0]?.OriginalPosition;
            if (start != null)
                return (start.X, start.Y);
        }

        return (0.0, 0.0);
    }
}
