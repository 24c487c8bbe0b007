/*
 * Places wall labels for a block's lots and its zone walls. It drives an IAcadWallRenderer inside
 * one Begin/Commit bracket and rolls back and rethrows if anything fails. For lot walls, the
 * bottom and top come from WallLabelDomain.ResolveHeights, which is given the previous wall's top
 * within the same lot. Zone walls take their bottom and top from their own point lists. The static
 * overload builds a fresh WallLabelDomain for a single call, while an instance keeps its domain
 * and renderer for reuse.
 */
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Contracts;

namespace LORDETEC.Civil3D.Common;

public sealed class WallLabelManager
{
    private readonly WallLabelDomain _domain;
    private readonly IAcadWallRenderer _renderer;

    public WallLabelManager(WallLabelDomain domain, IAcadWallRenderer renderer)
    {
        // Both dependencies are required. A null throws ArgumentNullException here instead of
        // failing at the first render.
        _domain = domain ?? throw new System.ArgumentNullException(nameof(domain));
        _renderer = renderer ?? throw new System.ArgumentNullException(nameof(renderer));
    }

    public static void PlaceWallLabels(string name, BlockLots blockLots, LotLabelOptions options, IAcadWallRenderer renderer, WallLabelTypes labelTypes = WallLabelTypes.All)
    {
        var manager = new WallLabelManager(new WallLabelDomain(), renderer);
        manager.PlaceWallLabels(name, blockLots, options, labelTypes);
    }

    public void PlaceWallLabels(string name, BlockLots blockLots, LotLabelOptions options, WallLabelTypes labelTypes = WallLabelTypes.All)
    {
        if (blockLots == null)
        {
            throw new System.ArgumentNullException(nameof(blockLots));
        }

        // Nothing is drawn unless options includes the ShowWallPlaced flag. A labelTypes value
        // with no flags set also returns early.
        if ((options & LotLabelOptions.ShowWallPlaced) == 0)
        {
            return;
        }

        if (labelTypes == 0)
        {
            return;
        }

        var hasLots = blockLots.Lots != null && blockLots.Lots.Count > 0;
        var hasZoneWalls = blockLots.ZoneWallStore != null && blockLots.ZoneWallStore.Count > 0;
        // When there is nothing to render, Begin is never called, so neither Commit nor Rollback
        // is needed.
        if (!hasLots && !hasZoneWalls)
        {
            return;
        }

        // Begin sits outside the try, so if Begin itself throws, Rollback is not called.
        _renderer.Begin(name);
        try
        {
            if (hasLots)
            {
                RenderLots(blockLots.Lots, name, labelTypes);
            }

            if (hasZoneWalls)
            {
                RenderZoneWalls(blockLots.ZoneWallStore, name, labelTypes);
            }

            _renderer.Commit();
        }
        catch
        {
            // Any exception, including the one ThrowIfRequested raises on cancellation, rolls the
            // renderer back before it propagates.
            _renderer.Rollback();
            throw;
        }
    }

    private void RenderLots(List<Lot> lots, string name, WallLabelTypes labelTypes)
    {
        foreach (var lot in lots)
        {
            // Cancellation is checked once per lot, before any of that lot's walls are drawn.
            CadExportCancellationService.ThrowIfRequested("wall-labels");
            if (lot?.Elements?.Wall == null)
            {
                continue;
            }

            // previousTop is reset for each lot and carries the resolved top of the last drawn
            // wall into the next one. Walls skipped for having no points leave it unchanged.
            double? previousTop = null;
            foreach (var wall in lot.Elements.Wall)
            {
                if (wall?.Points == null || wall.Points.Count == 0)
                {
                    continue;
                }

                var heights = _domain.ResolveHeights(wall.BottomWall, wall.TopWall, wall.Points, previousTop);
                previousTop = heights.Item2;
                // Item1 is passed as the bottom and Item2 as the top, the same argument order used
                // for zone walls.
                _renderer.RenderWall(wall.Points, wall.Type, heights.Item1, heights.Item2, name, _domain, labelTypes);
            }
        }
    }

    private void RenderZoneWalls(List<ZoneWall> zoneWalls, string name, WallLabelTypes labelTypes)
    {
        foreach (var zoneWall in zoneWalls)
        {
            CadExportCancellationService.ThrowIfRequested("wall-labels");
            if (zoneWall?.Geometry?.WallSegments == null)
            {
                continue;
            }

            foreach (var segment in zoneWall.Geometry.WallSegments)
            {
                if (segment == null || segment.Count == 0)
                {
                    continue;
                }

                // Each Point3D becomes a three-element {X, Y, Z} list, matching the point format
                // passed for lot walls.
                var points = new List<List<double>>();
                foreach (var point in segment)
                {
                    points.Add(new List<double> { point.X, point.Y, point.Z });
                }

                // For example, BottomPoints with Z values 100.2 and 99.8 give a bottom of 99.8.
                // With no TopPoints and a WallHeight of 3, the top becomes 102.8.
                var bottom = zoneWall.Geometry.BottomPoints != null && zoneWall.Geometry.BottomPoints.Count > 0
                    ? GetMinZ(zoneWall.Geometry.BottomPoints)
                    : GetMinZ(points);
                // Top is the highest Z of TopPoints if present, otherwise bottom plus WallHeight.
                var top = zoneWall.Geometry.TopPoints != null && zoneWall.Geometry.TopPoints.Count > 0
                    ? GetMaxZ(zoneWall.Geometry.TopPoints)
                    : bottom + zoneWall.WallHeight;
                // A null WallType is passed to the renderer as an empty string.
                var wallType = zoneWall.WallType ?? string.Empty;
                _renderer.RenderWall(points, wallType, bottom, top, name, _domain, labelTypes);
            }
        }
    }

    private double GetMinZ(List<Point3D> points)
    {
        // On an empty list this returns double.MaxValue. The callers here pass only lists already
        // checked for Count > 0.
        var min = double.MaxValue;
        foreach (var point in points)
        {
            if (point.Z < min)
            {
                min = point.Z;
            }
        }
        return min;
    }

    private double GetMaxZ(List<Point3D> points)
    {
        // On an empty list this returns double.MinValue. The only caller checks TopPoints.Count >
        // 0 first.
        var max = double.MinValue;
        foreach (var point in points)
        {
            if (point.Z > max)
            {
                max = point.Z;
            }
        }
        return max;
    }

    private double GetMinZ(List<List<double>> points)
    {
        var min = double.MaxValue;
        foreach (var point in points)
        {
            // Index 2 is read as Z, so each inner list needs at least three entries. The lists
            // built in RenderZoneWalls always have exactly three.
            if (point[2] < min)
            {
                min = point[2];
            }
        }
        return min;
    }
}
