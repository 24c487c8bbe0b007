using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Services;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck;

/// <summary>
/// Read-only degree-1 node detection shared with PreFileCheck. Deliberately sequential:
/// <see cref="SpatialIndexService"/> keeps a single search buffer and is not thread-safe, and the
/// rewritten subedge geometry has not reached the AutoCAD database yet.
/// </summary>
internal static class PreFileCheckOpenEnds
{
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// Returns the degree-1 nodes that are free in plan. A node touching another curve in plan is
    /// dropped: the missing topological edge is the indicator this walk uses for a continuer, and
    /// that indicator is blind where the candidate graph dropped the node (self-crossings) or the
    /// candidate edge (unreadable curve type).
    /// </summary>
    public static List<NodeWrapper> Detect(
        GraphWrapper graph,
        BlockLotElements elements,
        Transaction transaction,
        double searchRadius,
        WorkflowProfiler profiler = null)
    {
        var freeEnds = new List<NodeWrapper>();
        // Missing inputs yield an empty list rather than an error, so callers treat them as "no
        // open ends".
        if (graph?.AdjacencyList == null || elements == null || transaction == null) return freeEnds;

        // Edges without a database object cannot be opened for the plan test below, so they are
        // kept out of the grid.
        var allEdges = PreFileCheckCollectedEdges.All(elements).OfType<EdgeWrapperBase>()
            .Where(e => e.ObjectId.IsValid && !e.ObjectId.IsNull)
            .ToList();

        var spatial = new SpatialIndexService();
        var lookup = spatial.CreateSpatialLookup(allEdges, transaction, searchRadius);
        if (profiler != null)
        {
            var entries = 0;
            foreach (var cell in lookup)
                entries += cell.Value?.Count ?? 0;
            // The grid cell size is reported as twice the search radius; with a radius of 0.5 the
            // cells are 1.0 wide.
            profiler.Mark(
                $"GRID   OpenEnds cellSize={(searchRadius * 2d).ToString("G4", CultureInfo.InvariantCulture)} "
                + $"edges={allEdges.Count} occupiedCells={lookup.Count} entries={entries} "
                + $"entriesPerEdge={(allEdges.Count == 0 ? "0" : ((double)entries / allEdges.Count).ToString("F1", CultureInfo.InvariantCulture))}");
        }

        var touchingDegreeOne = 0;
        var visited = 0;
        foreach (var pair in graph.AdjacencyList)
        {
            var edges = pair.Value;
            // Only degree-1 nodes are open-end candidates. A single closed edge (circle, or start
            // node equal to end node) also gives degree 1 but has no free end, so it is skipped.
            if (edges == null || edges.Count != 1 || IsClosedLoop(edges[0])) continue;

            var node = pair.Key;
            var position = node?.OriginalPosition;
            if (position == null) continue;

            // A degree-1 node is only reported when no other curve comes within tolerance of it in
            // plan; touching ones are counted for the diagnostic line only.
            if (TouchesAnotherCurveInPlan(edges[0], position, transaction, spatial, lookup, searchRadius, ref visited))
                touchingDegreeOne++;
            else
                freeEnds.Add(node);
        }

        if (profiler != null)
        {
            profiler.RecordCount("OpenEnds.CandidateVisits", visited);
            profiler.RecordCount("OpenEnds.Free", freeEnds.Count);
            profiler.RecordCount("OpenEnds.Touching", touchingDegreeOne);
        }

        // Logged as a warning so the counts appear even when informational logging is off.
        _logger.LogWarning(
            $"PreFileCheck.Diag | Open ends | degree1Free={freeEnds.Count} degree1Touching={touchingDegreeOne} "
            + $"planTolerance={DocumentManager.CurveProjectionEqualPointTolerance.ToString("G4", CultureInfo.InvariantCulture)}");

        return freeEnds;
    }

    /// <summary>
    /// Closure is by node identity, not by coordinates: two distinct node objects at the same point
    /// do not count as a loop.
    /// </summary>
    private static bool IsClosedLoop(EdgeWrapperBase edge)
    {
        if (edge == null) return false;
        return edge is CircleEdgeWrapper
               || (edge.StartNode != null && ReferenceEquals(edge.StartNode, edge.EndNode));
    }

    private static bool TouchesAnotherCurveInPlan(
        EdgeWrapperBase edge,
        Point3dWrapper position,
        Transaction transaction,
        SpatialIndexService spatialService,
        Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
        double searchRadius,
        ref int candidateVisits)
    {
        var planEps = DocumentManager.CurveProjectionEqualPointTolerance;
        // The closest point is found along Z (in plan) and the comparison below drops Z on both
        // sides, so curves at different elevations that meet in plan still count as touching.
        var endPoint = new Point3d(position.X, position.Y, position.Z);
        var zeroedEnd = new Point3d(position.X, position.Y, 0d);

        foreach (var candidate in spatialService.GetCandidateEdges(spatialLookup, edge, searchRadius, transaction))
        {
            candidateVisits++;
            if (candidate == null || ReferenceEquals(candidate, edge)) continue;
            // Skips other wrappers of the same drawing object (same handle), so a curve split into
            // sub-edges never closes its own end.
            if (string.Equals(candidate.HandleId, edge.HandleId, StringComparison.Ordinal)) continue;

            try
            {
                // Objects that are not curves cannot be measured and are passed over.
                if (transaction.GetObject(candidate.ObjectId, OpenMode.ForRead) is not Curve curve) continue;
                var closest = curve.GetClosestPointTo(endPoint, Vector3d.ZAxis, false);
                var closestPlan = new Point3d(closest.X, closest.Y, 0d);
                if (closestPlan.DistanceTo(zeroedEnd) <= planEps) return true;
            }
            catch (Exception)
            {
                // Unreadable candidate curve: contributes no topological edge, so it cannot close
                // the node. Matches the walk's missing-indicator behaviour.
            }
        }

        return false;
    }
}
