/*
 * Keeps a per-run record of points inserted on each feature line, so later steps can ask whether a
 * plan position was already inserted, drop one, or count them. BeginLotSet ties the record to one
 * block-lot id and wipes it when that id changes. Capture and Restore copy the whole state out and
 * back, so a caller can roll changes back.
 */
namespace LORDETEC.Civil3D.Common.Commands;

internal sealed class InsertedPointLedger
{
    /// <summary>
    /// One process-wide instance, so every caller using Shared sees and clears the same points.
    /// </summary>
    internal static InsertedPointLedger Shared { get; } = new();
    private readonly System.Collections.Generic.Dictionary<FeatureLineHandle,
        System.Collections.Generic.HashSet<Entry>> _points = new();
    private string _blockLotId;

    internal void BeginLotSet(string blockLotId)
    {
        // Comparison is ordinal. Calling again with the same id, including null twice, keeps the
        // recorded points.
        if (!System.StringComparer.Ordinal.Equals(_blockLotId, blockLotId))
        {
            _points.Clear();
            _blockLotId = blockLotId;
        }
    }

    internal void Record(FeatureLineHandle line, PlanPoint point)
    {
        if (!_points.ContainsKey(line))
        {
            _points[line] = new System.Collections.Generic.HashSet<Entry>();
        }
        // Entry does not override equality, so the set compares entries by reference and recording
        // the same point twice keeps two entries.
        _points[line].Add(new Entry(point));
    }

    internal bool HasPointNear(
        FeatureLineHandle line,
        double x,
        double y,
        double tolerance)
    {
        return _points.TryGetValue(line, out var set)
            && System.Linq.Enumerable.Any(set, e => e.IsNear(x, y, tolerance));
    }

    internal void RemovePointNear(
        FeatureLineHandle line,
        double x,
        double y,
        double tolerance)
    {
        if (!_points.TryGetValue(line, out var set))
        {
            return;
        }
        // Only the first entry within tolerance is removed, and other nearby entries stay.
        var match = System.Linq.Enumerable.FirstOrDefault(set, e => e.IsNear(x, y, tolerance));
        if (match == null)
        {
            return;
        }
        set.Remove(match);
        if (set.Count == 0)
        {
            // Dropping the emptied set keeps HasPointNear and Count answering as they do for a
            // line never recorded.
            _points.Remove(line);
        }
    }

    internal int Count(FeatureLineHandle line)
    {
        return _points.TryGetValue(line, out var set) ? set.Count : 0;
    }

    internal Snapshot Capture()
    {
        // Each set is copied, so later Record or RemovePointNear calls do not alter the snapshot;
        // the Entry objects themselves are shared.
        return new Snapshot(
            _blockLotId,
            System.Linq.Enumerable.ToDictionary(
                _points,
                kv => kv.Key,
                kv => new System.Collections.Generic.HashSet<Entry>(kv.Value)));
    }

    internal void Restore(Snapshot snapshot)
    {
        _points.Clear();
        foreach (var entry in snapshot.Points)
        {
            // The sets are copied again, so the snapshot stays unchanged and can be restored more
            // than once.
            _points[entry.Key] = new System.Collections.Generic.HashSet<Entry>(entry.Value);
        }
        _blockLotId = snapshot.BlockLotId;
    }

    internal sealed class Snapshot
    {
        internal Snapshot(
            string blockLotId,
            System.Collections.Generic.Dictionary<FeatureLineHandle, System.Collections.Generic.HashSet<Entry>> points)
        {
            BlockLotId = blockLotId;
            Points = points;
        }
        internal string BlockLotId { get; }
        internal System.Collections.Generic.Dictionary<FeatureLineHandle, System.Collections.Generic.HashSet<Entry>>
            Points { get; }
    }

    internal sealed class Entry
    {
        internal Entry(PlanPoint point)
        {
            Point = point;
        }
        internal PlanPoint Point { get; }
        internal bool IsNear(double x, double y, double tolerance)
        {
            return FeatureLineGeometry.SamePlan(Point.X, Point.Y, x, y, tolerance);
        }
    }
}
