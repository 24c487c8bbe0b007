using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Handlers;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Drops from a zone breakline chain the vertices whose elevation the grading left unresolved
    /// (see ElevationResolutionPolicy), so the surface interpolates across them instead of diving to
    /// zero.
    /// </summary>
    public static class ZoneChainElevationBridge
    {
        public sealed class Result
        {
            public Result(IReadOnlyList<ZonePoint> points, IReadOnlyList<ZonePoint> dropped)
            {
                Points = points;
                Dropped = dropped;
            }

            /// <summary>The chain without the dropped vertices, in its order.</summary>
            public IReadOnlyList<ZonePoint> Points { get; }

            public IReadOnlyList<ZonePoint> Dropped { get; }

            public bool Changed => Dropped.Count > 0;
        }

        /// <summary>
        /// A null chain gives an empty one; null vertices are kept out of both lists.
        /// </summary>
        public static Result Bridge(IReadOnlyList<ZonePoint> chain)
        {
            var points = new List<ZonePoint>();
            var dropped = new List<ZonePoint>();
            foreach (ZonePoint point in chain ?? new List<ZonePoint>())
            {
                if (point == null)
                    continue;
                if (ElevationResolutionPolicy.HasResolvedElevation(point.Z))
                    points.Add(point);
                else
                    dropped.Add(point);
            }

            return new Result(points, dropped);
        }
    }
}
