using System.Collections.Generic;
using System.Globalization;
using LORDETEC.Civil3D.Common.Handlers;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Tells whether a line's points still carry an elevation that was never resolved (NaN,
    /// infinite, or within the elevation tolerance of zero, see ElevationResolutionPolicy), so
    /// that such a line is kept out of work that needs real heights.
    /// </summary>
    public static class UnresolvedElevationGate
    {
        public readonly struct Result
        {
            public Result(bool hasUnresolved, string detail)
            {
                HasUnresolved = hasUnresolved;
                Detail = detail;
            }

            public bool HasUnresolved { get; }

            /// <summary>
            /// How many points are unresolved and where the first one lies; empty when none is.
            /// </summary>
            public string Detail { get; }
        }

        public static Result Inspect(IReadOnlyList<ZonePoint> points)
        {
            if (points == null || points.Count == 0)
                return new Result(false, string.Empty);

            int unresolved = 0;
            ZonePoint first = null;
            foreach (ZonePoint point in points)
            {
                if (point == null || ElevationResolutionPolicy.HasResolvedElevation(point.Z))
                    continue;
                unresolved++;
                first ??= point;
            }

            if (unresolved == 0)
                return new Result(false, string.Empty);

            return new Result(true, string.Format(CultureInfo.InvariantCulture,
                "{0} of {1} point(s) without a resolved elevation, first at ({2:F3}, {3:F3}, z={4})",
                unresolved, points.Count, first.X, first.Y, first.Z));
        }
    }
}
