/*
 * The public methods turn feature lines or boundary rings into ordered vertex lists. They pass
 * each vertex to AddSpot, which places one spot label per point, and each consecutive pair to
 * AddSlopes, which places one slope label per span midpoint. Both helpers check the caller's sets
 * before creating a label and add to them only after the create succeeds. A point or span whose
 * label could not be placed therefore stays free for a later pass. AddSpot also records every
 * placed point in the shared GradingStateManager map for its surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Puts the export's labels on a surface: a spot elevation label (with its marker) at each
/// vertex of the given feature lines or boundary rings, a drainage label at each saved drainage
/// point (snapped onto the surface when it lies up to <see cref="SurfaceEdgeSnap.MaxDistance"/>
/// off it), and a slope label at the middle of each span. The caller's sets carry what is already
/// labelled across passes, so a point or a span is labelled once; points off the surface get no
/// label. Spot-labelled points are recorded per surface in
/// <see cref="GradingStateManager.SurfaceElevationLabelPoints"/>.
/// </summary>
internal static class SurfaceLabelManager
{
    /// <summary>
    /// Spot labels run before drainage labels against the same sets. When labeledXY is given, a
    /// drainage point at the plan position of an already labelled vertex is skipped, so the vertex
    /// keeps its ordinary marker instead of the drainage marker.
    /// </summary>
    internal static void AddSpotElevationLabels(ObjectId surfaceId, List<FeatureLine> featureLines,
        ObjectId labelStyleId, ObjectId markerStyleId, ObjectId drainageMarkerStyleId,
        bool addSpotLabels, bool addDrainageLabels,
        HashSet<(double X, double Y, double Z)> labeledXYZ, HashSet<(double X, double Y)> labeledXY,
        HashSet<ObjectId> excluded)
    {
        if (addSpotLabels)
        {
            foreach (var line in Included(featureLines, excluded))
            {
                // Cancellation is checked once per line, so a request is honoured between lines,
                // not between the vertices of one line.
                CadExportCancellationService.ThrowIfRequested("labels-spot");
                foreach (Point3d point in Vertices(line))
                    AddSpot(surfaceId, point, labelStyleId, markerStyleId, labeledXYZ, labeledXY);
            }
        }

        if (addDrainageLabels)
        {
            // Each saved drainage entry is a coordinate list of x, y and an optional z; a missing
            // state list counts as empty.
            foreach (var p in GradingStateManager.DrainagePoints ?? new List<List<double>>())
            {
                // An entry with fewer than two values has no plan position and is skipped.
                if (p == null || p.Count < 2) continue;
                // A point just off the surface (often one exactly on its edge) is labelled where it
                // snaps onto it, as the export QA expects the marker.
                var at = SurfaceEdgeSnap.Find((x, y) => CivilExportQaDrawing.ElevationAt(surfaceId, x, y).HasValue, p[0], p[1]);
                // Null means that neither the point nor any ring position within
                // SurfaceEdgeSnap.MaxDistance reads an elevation, so no label is placed.
                if (at == null) continue;
                // Snapping moves only X and Y. Z comes from the saved entry, or 0 when it has
                // none, and only serves as the key into labeledXYZ, because the label itself is
                // created from the plan position.
                AddSpot(surfaceId, new Point3d(at.Value.X, at.Value.Y, p.Count > 2 ? p[2] : 0), labelStyleId, drainageMarkerStyleId, labeledXYZ, labeledXY);
            }
        }
    }

    internal static void AddSurfaceSlopeLabels(ObjectId surfaceId, List<FeatureLine> featureLines, ObjectId slopeStyleId,
        HashSet<(Point2d, Point2d)> labeledSegments, HashSet<ObjectId> excluded)
    {
        foreach (var line in Included(featureLines, excluded))
        {
            CadExportCancellationService.ThrowIfRequested("labels-slope");
            AddSlopes(surfaceId, Vertices(line), slopeStyleId, labeledSegments, null);
        }
    }

    internal static void AddSpotElevationLabelsForZoneBoundary(ObjectId surfaceId, List<List<Point3d>> rings,
        ObjectId labelStyleId, ObjectId markerStyleId, ObjectId drainageMarkerStyleId,
        bool addSpotLabels, bool addDrainageLabels,
        HashSet<(double X, double Y, double Z)> labeledXYZ, HashSet<(double X, double Y)> labeledXY)
    {
        if (addSpotLabels)
        {
            foreach (var ring in rings ?? new List<List<Point3d>>())
                foreach (var point in ring ?? new List<Point3d>())
                    AddSpot(surfaceId, point, labelStyleId, markerStyleId, labeledXYZ, labeledXY);
        }

        // This reuses only the drainage half of AddSpotElevationLabels: an empty line list with
        // addSpotLabels false means only drainage points are labelled, against the same sets as
        // the ring vertices.
        if (addDrainageLabels)
            AddSpotElevationLabels(surfaceId, new List<FeatureLine>(), labelStyleId, markerStyleId, drainageMarkerStyleId,
                false, true, labeledXYZ, labeledXY, null);
    }

    internal static void AddSlopeLabelsForZoneBoundary(ObjectId surfaceId, List<List<Point3d>> rings, ObjectId slopeStyleId,
        HashSet<(Point2d, Point2d)> labeledSegments)
    {
        foreach (var ring in rings ?? new List<List<Point3d>>())
        {
            // A ring needs at least two points to have a span.
            if (ring == null || ring.Count < 2) continue;
            var closed = ring.ToList();
            // The ring is closed on a copy so that the span from the last point back to the first
            // is labelled too, and the caller's ring stays as it is. For example, A, B, C gives
            // the spans AB, BC and CA.
            if (!closed[0].IsEqualTo(closed[closed.Count - 1])) closed.Add(closed[0]);
            AddSlopes(surfaceId, closed, slopeStyleId, labeledSegments, null);
        }
    }

    /// <summary>Every vertex of the lines that lies inside the boundary rings (all of them without rings).</summary>
    internal static void AddSpotElevationLabelsForAllPoints(ObjectId surfaceId, List<FeatureLine> featureLines,
        ObjectId labelStyleId, ObjectId markerStyleId, IReadOnlyList<IReadOnlyList<Point2dDto>> boundaryRings,
        HashSet<(double X, double Y, double Z)> labeledXYZ)
    {
        // Passing a null labeledXY means only an exact X, Y, Z match is skipped. Two vertices at
        // one plan position but at different elevations each get a label.
        foreach (var line in featureLines ?? new List<FeatureLine>())
        {
            CadExportCancellationService.ThrowIfRequested("labels-spot");
            foreach (Point3d point in Vertices(line).Where(p => Inside(boundaryRings, p)))
                AddSpot(surfaceId, point, labelStyleId, markerStyleId, labeledXYZ, null);
        }
    }

    internal static void AddSlopeLabelsForAllPoints(ObjectId surfaceId, List<FeatureLine> featureLines, ObjectId slopeStyleId,
        IReadOnlyList<IReadOnlyList<Point2dDto>> boundaryRings, HashSet<(Point2d, Point2d)> labeledSegments)
    {
        foreach (var line in featureLines ?? new List<FeatureLine>())
        {
            CadExportCancellationService.ThrowIfRequested("labels-slope");
            // Here the boundary filter is applied to each span's midpoint, not to its end
            // vertices.
            AddSlopes(surfaceId, Vertices(line), slopeStyleId, labeledSegments, boundaryRings);
        }
    }

    private static IEnumerable<FeatureLine> Included(List<FeatureLine> featureLines, HashSet<ObjectId> excluded) =>
        (featureLines ?? new List<FeatureLine>()).Where(l => l != null && !l.IsErased && (excluded == null || !excluded.Contains(l.ObjectId)));

    /// <summary>
    /// AllPoints takes elevation points as well as PI points, so spans run between every pair of
    /// consecutive vertices.
    /// </summary>
    private static List<Point3d> Vertices(FeatureLine line) =>
        line.GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToList();

    private static void AddSpot(ObjectId surfaceId, Point3d point, ObjectId styleId, ObjectId markerStyleId,
        HashSet<(double X, double Y, double Z)> labeledXYZ, HashSet<(double X, double Y)> labeledXY)
    {
        // Both duplicate checks compare exact doubles with no tolerance, so a point that differs
        // in the last digit counts as new.
        if (labeledXY != null && labeledXY.Contains((point.X, point.Y))) return;
        if (labeledXYZ != null && labeledXYZ.Contains((point.X, point.Y, point.Z))) return;
        // The label is created before anything is recorded, so a failed create leaves the point
        // out of both sets and out of the state map.
        try
        {
            SurfaceElevationLabel.Create(surfaceId, new Point2d(point.X, point.Y), styleId, markerStyleId);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            // Off the surface (or in a hole): no label there.
            GradingFeatureLinesLogger.Debug($"\n[SurfaceLabelManager] No spot label at ({point.X:0.###}, {point.Y:0.###}): {ex.Message}");
            return;
        }
        labeledXY?.Add((point.X, point.Y));
        labeledXYZ?.Add((point.X, point.Y, point.Z));
        // The per-surface set is created the first time a surface gets a spot label.
        if (!GradingStateManager.SurfaceElevationLabelPoints.TryGetValue(surfaceId, out var points))
            GradingStateManager.SurfaceElevationLabelPoints[surfaceId] = points = new HashSet<Point2dWrapper>();
        points.Add(new Point2dWrapper(point.X, point.Y));
    }

    private static void AddSlopes(ObjectId surfaceId, List<Point3d> vertices, ObjectId styleId,
        HashSet<(Point2d, Point2d)> labeledSegments, IReadOnlyList<IReadOnlyList<Point2dDto>> boundaryRings)
    {
        // A list with zero or one vertex has no span and labels nothing.
        for (int i = 0; i + 1 < vertices.Count; i++)
        {
            var a = new Point2d(vertices[i].X, vertices[i].Y);
            var b = new Point2d(vertices[i + 1].X, vertices[i + 1].Y);
            // Zero-length spans are skipped, since they have no slope to label.
            if (a.IsEqualTo(b)) continue;
            // Spans are matched in either direction, so AB and BA count as the same span.
            if (labeledSegments != null && (labeledSegments.Contains((a, b)) || labeledSegments.Contains((b, a)))) continue;
            // The label is placed at the span's plan midpoint; for example, (0,0) to (10,4) gives
            // (5,2). Z is 0 because only X and Y are used.
            var middle = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
            if (!Inside(boundaryRings, middle)) continue;
            try
            {
                SurfaceSlopeLabel.Create(surfaceId, new Point2d(middle.X, middle.Y), styleId, ObjectId.Null);
                // The span is recorded only after its label exists, so a failed span can be
                // labelled in a later pass.
                labeledSegments?.Add((a, b));
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                GradingFeatureLinesLogger.Debug($"\n[SurfaceLabelManager] No slope label at ({middle.X:0.###}, {middle.Y:0.###}): {ex.Message}");
            }
        }
    }

    /// <summary>Inside the first ring and outside the others (holes); everything is inside without rings.</summary>
    private static bool Inside(IReadOnlyList<IReadOnlyList<Point2dDto>> rings, Point3d point)
    {
        // With no usable outer ring (fewer than three points) every point counts as inside.
        if (rings == null || rings.Count == 0 || rings[0] == null || rings[0].Count < 3) return true;
        var polygons = rings.Where(r => r != null).Select(r => (IReadOnlyList<(double X, double Y)>)r.Select(p => (p.X, p.Y)).ToList()).ToList();
        // A point must pass the outer-ring test and fail the test for every later ring. The hole
        // tests run only once the outer test has passed.
        return PlanPolygonContainment.Contains(polygons[0], point.X, point.Y, 1e-6)
            && !polygons.Skip(1).Any(hole => PlanPolygonContainment.Contains(hole, point.X, point.Y, -1));
    }
}
