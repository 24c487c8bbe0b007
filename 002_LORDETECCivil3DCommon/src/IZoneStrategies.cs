/*
 * Turns a ZonePreparationMode into a concrete IZonePreparationStrategy, so callers choose the
 * preparation approach by enum value. Every argument after the export name has a default, so a
 * CogoPoints caller can pass only the mode, surface and export name.
 */
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Which zone preparation strategy the grading build uses.
    /// </summary>
    public enum ZonePreparationMode
    {
        CogoPoints,
        FeatureLines
    }

    /// <summary>
    /// Creates the zone preparation strategy for the requested mode.
    /// </summary>
    public static class ZoneStrategyFactory
    {
        public static IZonePreparationStrategy Create(
            ZonePreparationMode mode,
            ISurfaceAdapter surface,
            string exportName,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false,
            IReadOnlyList<IReadOnlyList<ZonePoint>> gradingLimitBoundaries = null,
            IReadOnlyList<IReadOnlyList<ZonePoint>> adjacentLotLineBoundaries = null,
            ISurfaceLogger log = null,
            IReadOnlyList<IReadOnlyList<ZonePoint>> elevationDonors = null)
        {
            switch (mode)
            {
                case ZonePreparationMode.CogoPoints:
                    // In this mode the flags, boundary lists, logger and elevation donors are
                    // accepted but not passed on.
                    return new PointsZoneStrategy(surface, exportName);
                case ZonePreparationMode.FeatureLines:
                    return new FeatureLineZoneStrategy(surface, exportName, useZoneHighCentralPoints, addZoneCogoPoints,
                        gradingLimitBoundaries, adjacentLotLineBoundaries, log, elevationDonors);
                default:
                    // Reached only by a value outside the two named members, for example one cast
                    // from an integer.
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }
    }
}
