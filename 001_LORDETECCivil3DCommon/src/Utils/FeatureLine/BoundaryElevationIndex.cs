using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.FeatureLine
{
    /// <summary>
    /// Spatial lookup from an offset vertex's XY back to an elevation on the property
    /// boundary.
    ///
    /// An offset vertex may not match any boundary node exactly in XY. This index recovers
    /// its elevation from a nearby boundary vertex, or by interpolating along the boundary
    /// edge it lies on.
    /// </summary>
    public sealed class BoundaryElevationIndex
    {
        /// <summary>
        /// Also the grid cell size for _buckets. A vertex within tolerance of a query point differs
        /// by at most one cell on each axis, so it always lies in the query cell or one of its
        /// eight neighbours.
        /// </summary>
        private readonly double _tolerance;
        /// <summary>
        /// Different cells can map to the same key after the combine in BucketKey, so the
        /// candidates in a bucket are always re-checked by distance before use.
        /// </summary>
        private readonly Dictionary<long, List<Point3dWrapper>> _buckets =
            new Dictionary<long, List<Point3dWrapper>>();
        /// <summary>
        /// Kept only for the interpolation fallback in TryGetElevation. Edges are walked in the
        /// order they were added.
        /// </summary>
        private readonly List<EdgeWrapperBase> _edges = new List<EdgeWrapperBase>();

        public BoundaryElevationIndex(double tolerance)
        {
            _tolerance = tolerance;
        }

        /// <summary>
        /// Counts every vertex added, including near-duplicates in XY. It is not the number of
        /// distinct positions.
        /// </summary>
        public int Count { get; private set; }

        public void Add(double x, double y, double elevation)
        {
            long key = BucketKey(x, y);
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<Point3dWrapper>();
                _buckets[key] = bucket;
            }
            bucket.Add(new Point3dWrapper(x, y, elevation));
            Count++;
        }

        public void AddEdge(EdgeWrapperBase edge)
        {
            // An edge with fewer than two nodes has no segment to interpolate along, so it is
            // dropped rather than failing later.
            if (edge?.Nodes != null && edge.Nodes.Count >= 2)
            {
                _edges.Add(edge);
            }
        }

        /// <summary>
        /// Resolves the elevation at an XY position, first from an indexed vertex within the
        /// tolerance, then from a boundary edge the position lies on.
        /// </summary>
        public bool TryGetElevation(double x, double y, out double elevation)
        {
            // 1. Exact spatial hit against the nodes themselves.
            for (int dx = -1; dx <= 1; dx++)
            {
                // Looks in the 3x3 block of cells around the query point. The tolerance is the
                // cell size, so a one-tolerance step moves exactly one cell.
                for (int dy = -1; dy <= 1; dy++)
                {
                    var key = BucketKey(x + dx * _tolerance, y + dy * _tolerance);
                    if (_buckets.TryGetValue(key, out var candidates))
                    {
                        // The test is per axis, so the match region is a square of half-width
                        // tolerance, not a circle. When several vertices qualify in a bucket, the
                        // one added first wins.
                        var match = candidates.FirstOrDefault(p =>
                            Math.Abs(p.X - x) <= _tolerance && Math.Abs(p.Y - y) <= _tolerance);
                        if (match != null)
                        {
                            elevation = match.Z;
                            return true;
                        }
                    }
                }
            }

            // 2. A vertex that falls between two boundary vertices is ON the boundary edge.
            //    Walk the edges and interpolate its elevation along them.
            var position = new Point2dWrapper { X = x, Y = y };
            foreach (var edge in _edges)
            {
                // The on-edge test uses the sampler's fixed plan tolerance, not _tolerance. A
                // point can miss every vertex and still be accepted here.
                if (!BoundaryElevationSampler.IsPointOnEdgeInPlan(edge, position, BoundaryElevationSampler.OnEdgePlanTolerance))
                    continue;

                // Only a closed polyedge includes the segment from the last node back to the first
                // in the interpolation.
                var isClosed = edge is PolyEdgeWrapperClosed;
                if (BoundaryElevationSampler.TryInterpolateZFromNodes(
                        edge.Nodes, x, y, isClosed, out elevation))
                {
                    return true;
                }
            }

            // Zero is only a placeholder for the out parameter. Callers must rely on the false
            // return, not on this value.
            elevation = 0.0;
            return false;
        }

        /// <summary>
        /// Build the boundary index from the pond top of banks, limit of grade and limit of
        /// exclusion edges.
        ///
        /// The boundary is only read here; no elevation is written back through these edges.
        /// </summary>
        public static BoundaryElevationIndex BuildFrom(BlockLotElements blockLotElements)
        {
            // Uses the same tolerance as endpoint matching, so vertex lookup agrees with how
            // endpoints are paired elsewhere.
            var index = new BoundaryElevationIndex(DocumentManager.EndpointMatchTolerance);

            // The order of this list matters. Within a bucket, vertices from earlier collections
            // are found first. So when near-coincident vertices disagree, pond top of bank beats
            // limit of grade, which beats limit of exclusion.
            var collections = new[]
            {
                blockLotElements.PondTopOfBanks?.Item1,
                blockLotElements.LimitOfGrades?.Item1,
                blockLotElements.LimitOfExclusions?.Item1
            };

            foreach (var collection in collections.Where(c => c != null))
            {
                foreach (var edge in collection.OfType<EdgeWrapperBase>())
                {
                    index.AddEdge(edge);

                    foreach (var node in PiPointsPopulator.EnumerateAllNodes(edge))
                    {
                        // Prefer the original Z when it is resolved, else fall back to the
                        // node's elevation; unresolved elevations are not indexed.
                        var position = node?.OriginalPosition;
                        if (position == null) continue;

                        var elevation = ElevationResolutionPolicy.HasResolvedElevation(position.Z)
                            ? position.Z
                            : node.Elevation;

                        if (ElevationResolutionPolicy.HasResolvedElevation(elevation))
                        {
                            index.Add(position.X, position.Y, elevation);
                        }
                    }
                }
            }

            return index;
        }

        private long BucketKey(double x, double y)
        {
            // Example: with tolerance 0.01, x = 12.345 gives gx = 1234, and x = -0.004 gives gx =
            // -1. Floor, not truncation, keeps negative coordinates in their own cells.
            var gx = (long)Math.Floor(x / _tolerance);
            var gy = (long)Math.Floor(y / _tolerance);

            // Combine the two grid cell indices into one key.
            return (gx * 397L) ^ gy;
        }
    }
}
