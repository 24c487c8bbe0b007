/*
 * Estimates the elevation at a plan point on a property edge by finding the nearest segment of a
 * 3D point chain in plan and interpolating Z along it. TrySampleElevationAtXY tries chains in a
 * fixed order: the linked feature line opened through the transaction, the edge's own object if it
 * is a feature line, the edge's stored nodes, then a feature line held by a FeatureLineWrapper.
 * Both chain forms feed the shared segment search, which keeps the closest segment, applies the
 * plan tolerance and rejects NaN or near-zero results. A closed edge adds a segment from the last
 * point back to the first.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Samples Z at a 2D location on a property edge. Prefers the live <see cref="FeatureLine"/> when available,
/// otherwise interpolates edge <see cref="EdgeWrapperBase.Nodes"/>.
/// </summary>
public static class PropertyLineElevationSampler
{
    /// <summary>
    /// Plan-space projection tolerance (drawing units) for polyline fallbacks.
    /// </summary>
    private const double MaxPlanSampleDistance = 0.05;

    public static bool TrySampleElevationAtXY(
        EdgeWrapperBase propertyEdge,
        Point2dWrapper xy,
        Autodesk.AutoCAD.DatabaseServices.Transaction? tr,
        out double elevation)
    {
        // Later attempts overwrite elevation, and a rejected attempt can leave its value here, so
        // callers should read it only when true is returned.
        elevation = 0;
        if (propertyEdge == null || xy == null)
            return false;

        var isClosed = propertyEdge is PolyEdgeWrapperClosed;

        // Without a transaction the first two attempts are skipped, and sampling falls to the
        // nodes and then the wrapper's feature line.
        if (tr != null && propertyEdge.FeatureLineObjectId is { } id && id.IsValid && !id.IsErased)
        {
            var fl = tr.GetObject(id, OpenMode.ForRead) as FeatureLine;
            if (fl != null && TrySampleFromCivilFeatureLine(fl, xy.X, xy.Y, isClosed, out elevation))
                return true;
        }

        // Fallback: open the edge's own object as a FeatureLine.
        if (tr != null && propertyEdge.ObjectId.IsValid && !propertyEdge.ObjectId.IsErased)
        {
            if (tr.GetObject(propertyEdge.ObjectId, OpenMode.ForRead) is FeatureLine fl)
            {
                if (TrySampleFromCivilFeatureLine(fl, xy.X, xy.Y, isClosed, out elevation))
                    return true;
            }
        }

        // Nodes are read through OriginalPosition, so this step samples the stored edge geometry
        // rather than the live object.
        if (propertyEdge.Nodes is { Count: >= 2 })
        {
            if (TryInterpolateZFromNodes(
                    propertyEdge.Nodes,
                    xy.X,
                    xy.Y,
                    isClosed,
                    out elevation))
                return true;
        }

        if (propertyEdge is FeatureLineWrapper fw && fw.FeatureLine != null)
        {
            if (TrySampleFromCivilFeatureLine(fw.FeatureLine, xy.X, xy.Y, isClosed, out elevation))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Interpolates Z from the feature line point profile.
    /// </summary>
    public static bool TrySampleFromCivilFeatureLine(
        FeatureLine featureLine,
        double x,
        double y,
        bool includeClosingSegment,
        out double elevation)
    {
        elevation = 0;
        if (featureLine == null)
            return false;

        try
        {
            // AllPoints returns both PI and elevation points; fewer than two points gives false.
            var collection = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            if (collection == null || collection.Count < 2)
                return false;

            var raw = new List<Point3d>(collection.Count);
            foreach (Point3d p in collection)
                raw.Add(p);

            return TryInterpolateZFromPoint3dList(raw, x, y, includeClosingSegment, out elevation);
        }
        catch (global::Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
        catch (AccessViolationException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryInterpolateZFromPoint3dList(
        List<Point3d> points,
        double x,
        double y,
        bool includeClosingSegment,
        out double elevation)
    {
        elevation = 0;
        if (points == null || points.Count < 2)
            return false;

        var bestDistSq = double.MaxValue;
        var found = false;

        // The update uses a strict less-than, so on a tie, such as at a shared vertex, the earlier
        // segment keeps the result.
        for (var i = 0; i < points.Count - 1; i++)
            TryUpdateBestSegment(points[i], points[i + 1], x, y, ref bestDistSq, ref elevation, ref found);

        if (includeClosingSegment && points.Count >= 3)
            TryUpdateBestSegment(points[^1], points[0], x, y, ref bestDistSq, ref elevation, ref found);

        // The tolerance is compared squared: 0.05 gives 0.0025, so a point 0.03 off the chain
        // (0.0009) passes and one 0.06 off (0.0036) fails.
        if (!found || bestDistSq > MaxPlanSampleDistance * MaxPlanSampleDistance)
            return false;

        return IsUsableElevation(elevation);
    }

    /// <summary>
    /// Linear interpolation along the 3D polyline formed by stored edge nodes (<see cref="NodeWrapper.OriginalPosition"/>).
    /// </summary>
    public static bool TryInterpolateZFromNodes(
        List<NodeWrapper> nodes,
        double x,
        double y,
        out double elevation)
        => TryInterpolateZFromNodes(nodes, x, y, false, out elevation);

    public static bool TryInterpolateZFromNodes(
        List<NodeWrapper> nodes,
        double x,
        double y,
        bool includeClosingSegment,
        out double elevation)
    {
        elevation = 0;
        if (nodes == null || nodes.Count < 2)
            return false;

        var bestDistSq = double.MaxValue;
        var found = false;

        for (var i = 0; i < nodes.Count - 1; i++)
        {
            var p0 = nodes[i].OriginalPosition;
            var p1 = nodes[i + 1].OriginalPosition;
            TryUpdateBestSegment(p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z, x, y, ref bestDistSq, ref elevation, ref found);
        }

        // The closing segment runs from the last node to the first, matching the Point3d version,
        // and needs at least three nodes.
        if (includeClosingSegment && nodes.Count >= 3)
        {
            var p0 = nodes[0].OriginalPosition;
            var p1 = nodes[^1].OriginalPosition;
            TryUpdateBestSegment(p1.X, p1.Y, p1.Z, p0.X, p0.Y, p0.Z, x, y, ref bestDistSq, ref elevation, ref found);
        }

        if (!found || bestDistSq > MaxPlanSampleDistance * MaxPlanSampleDistance)
            return false;

        return IsUsableElevation(elevation);
    }

    private static void TryUpdateBestSegment(
        Point3d a,
        Point3d b,
        double x,
        double y,
        ref double bestDistSq,
        ref double elevation,
        ref bool found)
    {
        TryUpdateBestSegment(a.X, a.Y, a.Z, b.X, b.Y, b.Z, x, y, ref bestDistSq, ref elevation, ref found);
    }

    private static void TryUpdateBestSegment(
        double ax,
        double ay,
        double az,
        double bx,
        double by,
        double bz,
        double x,
        double y,
        ref double bestDistSq,
        ref double elevation,
        ref bool found)
    {
        // Worked example: A=(0,0,10), B=(10,0,20) and query (4,0.02) give t=0.4, closest point
        // (4,0), squared distance 0.0004 and elevation 10+0.4×10=14.
        var closest = ClosestPointOnSegment2d(x, y, ax, ay, bx, by, out var t);
        var dx = x - closest.X;
        var dy = y - closest.Y;
        var dist = dx * dx + dy * dy;
        if (dist < bestDistSq)
        {
            bestDistSq = dist;
            elevation = az + t * (bz - az);
            found = true;
        }
    }

    /// <summary>
    /// Rejects NaN and any value within 1e-6 of zero, so a real elevation of 0 is treated as no
    /// result.
    /// </summary>
    private static bool IsUsableElevation(double elevation)
    {
        if (double.IsNaN(elevation))
            return false;

        return Math.Abs(elevation) > 1e-6;
    }

    /// <summary>
    /// True when the plan point lies within tolerance of the polyline through the edge's nodes
    /// (<see cref="NodeWrapper.OriginalPosition"/>), the closing segment included for a closed edge.
    /// </summary>
    public static bool IsPointOnEdgeInPlan(EdgeWrapperBase edge, Point2dWrapper xy, double tolerance)
    {
        var nodes = edge?.Nodes;
        if (nodes == null || nodes.Count < 2 || xy == null)
            return false;

        // A closed edge with three or more nodes gets one segment per node, with the last one
        // wrapping back to node 0 through the modulo; any other edge gets Count-1 segments. The
        // test is inclusive, so a distance equal to the tolerance counts as on the edge.
        var segments = edge is PolyEdgeWrapperClosed && nodes.Count >= 3 ? nodes.Count : nodes.Count - 1;
        for (var i = 0; i < segments; i++)
        {
            var a = nodes[i].OriginalPosition;
            var b = nodes[(i + 1) % nodes.Count].OriginalPosition;
            var closest = ClosestOnSeg2d(xy.X, xy.Y, a.X, a.Y, b.X, b.Y);
            var dx = xy.X - closest.X;
            var dy = xy.Y - closest.Y;
            if (dx * dx + dy * dy <= tolerance * tolerance)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Closest point on segment AB to P (planar).
    /// </summary>
    public static Point2d ClosestOnSeg2d(double px, double py, double ax, double ay, double bx, double by)
        => ClosestPointOnSegment2d(px, py, ax, ay, bx, by, out _);

    /// <summary>
    /// Projects P onto AB and clamps t to [0,1]; for A=(0,0), B=(10,0) and P=(12,3), t is 1.2,
    /// which clamps to 1 and gives (10,0). A segment shorter than about 1e-6 returns A with t=0.
    /// </summary>
    private static Point2d ClosestPointOnSegment2d(double px, double py, double ax, double ay, double bx, double by, out double t)
    {
        var abx = bx - ax;
        var aby = by - ay;
        var apx = px - ax;
        var apy = py - ay;
        var lenSq = abx * abx + aby * aby;
        if (lenSq < 1e-12)
        {
            t = 0;
            return new Point2d(ax, ay);
        }

        t = (apx * abx + apy * aby) / lenSq;
        if (t < 0) t = 0;
        else if (t > 1) t = 1;

        return new Point2d(ax + t * abx, ay + t * aby);
    }
}
