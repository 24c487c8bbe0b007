using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common;

/// <summary>
/// Simple points implementation for zone surface preparation.
///
/// Raw zone points are added as regular data points (TIN vertices), not COGO points.
/// </summary>
public class PointsZoneStrategy : IZonePreparationStrategy
{
    private readonly ISurfaceAdapter _surface;
    private readonly string _exportName;

    /// <summary>
    /// Creates a new points-only strategy for a single zone.
    /// </summary>
    /// <param name="surface">The zone's surface.</param>
    /// <param name="exportName">The zone's export name (for the sample-adequacy check).</param>
    public PointsZoneStrategy(ISurfaceAdapter surface, string exportName)
    {
        _surface = surface ?? throw new System.ArgumentNullException(nameof(surface));
        _exportName = exportName ?? throw new System.ArgumentNullException(nameof(exportName));
    }

    /// <inheritdoc />
    public System.Collections.Generic.List<FeatureLineHandle> Execute(BlockLots blockLots)
    {
        if (blockLots == null)
            throw new System.ArgumentNullException(nameof(blockLots));

        var boundaries = ZoneGeometryBuilder.GetClosedBoundaries(blockLots);
        var allPoints = ZoneGeometryBuilder.GetAllPoints(blockLots);

        // Every vertex and high central point goes in as a plain data point, then each closed ring
        // serves as both breakline and boundary.
        _surface.AddPoints(allPoints);
        _surface.AddBreaklines(boundaries);
        _surface.AddBoundaries(boundaries);

        // This replaces any list stored earlier under this export name, unlike the feature-line
        // strategy, which appends to it.
        ZoneStateManager.ZoneCogoPoints[_exportName] = allPoints;

        return new System.Collections.Generic.List<FeatureLineHandle>();
    }
}
