using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.FeatureLine;

/// <summary>
/// Endpoints of fully enclosed lot lines, bucketed by the global equal-point
/// tolerance, used to recognise connector segments that duplicate a lot's
/// own corners.
/// </summary>
public sealed class FullyEnclosedEndpointIndex
{
    /// <summary>
    /// The cell size equals the match tolerance, so one point within tolerance can only lie in the
    /// same cell or one of the eight cells around it.
    /// </summary>
    private readonly double _tolerance;
    private readonly HashSet<long> _buckets = new HashSet<long>();
    private readonly List<Point2dWrapper> _points = new List<Point2dWrapper>();

    private FullyEnclosedEndpointIndex(double tolerance)
    {
        _tolerance = tolerance;
    }

    public int Count => _points.Count;

    /// <summary>
    /// Adds the endpoints of the fully enclosed lot lines to the captured
    /// index and returns it.
    /// </summary>
    public static FullyEnclosedEndpointIndex Capture(IEnumerable<GeometryWrapperBase> lotLines)
    {
        // Capture adds to the existing shared index, so endpoints pile up across calls until
        // ResetCaptured is called.
        Current.AddDuplicateEndpointsOf(lotLines);
        return Current;
    }

    /// <summary>
    /// Builds a new index from the given lot lines, independent of the
    /// captured one.
    /// </summary>
    public static FullyEnclosedEndpointIndex Build(IEnumerable<GeometryWrapperBase> lotLines)
    {
        // The tolerance is read once here; a later change to the global tolerance does not affect
        // this index.
        var index = new FullyEnclosedEndpointIndex(DocumentManager.GlobalEqualPointTolerance);
        index.AddDuplicateEndpointsOf(lotLines);
        return index;
    }

    /// <summary>
    /// Replaces the captured index with an empty one.
    /// </summary>
    public static void ResetCaptured()
    {
        Current = new FullyEnclosedEndpointIndex(DocumentManager.GlobalEqualPointTolerance);
    }

    private void AddDuplicateEndpointsOf(IEnumerable<GeometryWrapperBase> lotLines)
    {
        if (lotLines == null)
        {
            return;
        }

        // Only edges marked FullyEnclosed add points, and other geometry types are ignored.
        var edges = lotLines.OfType<EdgeWrapperBase>().Where(edge => edge.FullyEnclosed);

        foreach (var edge in edges)
        {
            foreach (var node in PiPointsPopulator.EnumerateAllNodes(edge))
            {
                var position = node?.OriginalPosition;
                if (position == null) continue;
                Add(position.X, position.Y);
            }
        }
    }

    public bool Contains(double x, double y)
    {
        if (_points.Count == 0)
        {
            return false;
        }

        // A point within tolerance can sit in this bucket or a neighbour.
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            // The bucket check is only a fast reject; different cells can share a key, so the
            // point scan below decides.
            if (!_buckets.Contains(BucketKey(x + dx * _tolerance, y + dy * _tolerance)))
            {
                continue;
            }

            // The test is a square box of ±tolerance on each axis, not a circle, and it runs over
            // all points, not only those in the bucket.
            if (_points.Any(p =>
                    Math.Abs(p.X - x) <= _tolerance && Math.Abs(p.Y - y) <= _tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// Whether a connector segment's node duplicates a related lot's endpoint.
    public bool MeetsDuplicate(NodeWrapper node)
    {
        var position = node?.OriginalPosition;
        return position != null && Contains(position.X, position.Y);
    }

    private void Add(double x, double y)
    {
        _buckets.Add(BucketKey(x, y));
        _points.Add(new Point2dWrapper { X = x, Y = y });
    }

    // Floor keeps negative coordinates in the correct cell.
    private long BucketKey(double x, double y)
    {
        // With a tolerance of 0.01, x = -0.005 goes to cell -1, while plain truncation would give
        // 0.
        long bx = (long)Math.Floor(x / _tolerance);
        long by = (long)Math.Floor(y / _tolerance);
        // The hash can collide, and that only costs an extra scan because Contains re-checks the
        // coordinates.
        return bx * 397L ^ by;
    }

    /// <summary>
    /// The captured index; empty until Capture adds endpoints.
    /// </summary>
    public static FullyEnclosedEndpointIndex Current { get; private set; } =
        new FullyEnclosedEndpointIndex(DocumentManager.GlobalEqualPointTolerance);
}
