/*
 * Tallies the per-item outcomes of a bulk autofix run and hands out progress snapshots, throttled
 * by an injectable clock. Callers call Record once per finished item and then TryTakeSnapshot,
 * which returns the current counts only when the minimum interval has passed or the snapshot is
 * forced.
 */
using System;

namespace LORDETEC.Civil3D.Common.Services.Autofix;

public sealed class BulkAutofixProgressSnapshot
{
    public int Total { get; set; }
    public int Completed { get; set; }
    public int Resolved { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int Dismissed { get; set; }
    public string Phase { get; set; } = null!;
}

/// <summary>
/// Counts the outcomes of one bulk autofix run and limits progress snapshots to at most one per minimum interval,
/// unless a snapshot is forced.
/// </summary>
public sealed class BulkAutofixProgressTracker
{
    private readonly TimeSpan _minInterval;
    private readonly Func<DateTimeOffset> _clock;
    private DateTimeOffset? _lastEmittedAt;

    /// <summary>
    /// A negative total becomes 0. A negative interval becomes zero, which turns throttling off.
    /// Without a clock, UTC now is used.
    /// </summary>
    public BulkAutofixProgressTracker(int total, TimeSpan minInterval, Func<DateTimeOffset> clock = null)
    {
        Total = System.Math.Max(0, total);
        _minInterval = minInterval < TimeSpan.Zero ? TimeSpan.Zero : minInterval;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public int Total { get; }
    public int Completed { get; private set; }
    public int Resolved { get; private set; }
    public int Failed { get; private set; }
    public int Skipped { get; private set; }
    public int Dismissed { get; private set; }

    public void Record(BulkAutofixItemOutcome outcome)
    {
        // Completed rises for every outcome, including any value the switch below does not list,
        // so it can exceed the sum of the four counters.
        Completed++;
        switch (outcome)
        {
            case BulkAutofixItemOutcome.Resolved:
                Resolved++;
                break;
            case BulkAutofixItemOutcome.Failed:
                Failed++;
                break;
            case BulkAutofixItemOutcome.Skipped:
                Skipped++;
                break;
            case BulkAutofixItemOutcome.Dismissed:
                Dismissed++;
                break;
        }
    }

    public bool TryTakeSnapshot(string phase, bool force, out BulkAutofixProgressSnapshot snapshot)
    {
        DateTimeOffset now = _clock();
        // The first call always emits. With a 500 ms interval and the last snapshot at t=0, a call
        // at 300 ms returns false and one at 500 ms emits.
        if (!force && _lastEmittedAt.HasValue && now - _lastEmittedAt.Value < _minInterval)
        {
            snapshot = null;
            return false;
        }

        // Forced snapshots also restart the interval.
        _lastEmittedAt = now;
        snapshot = Snapshot(phase);
        return true;
    }

    /// <summary>
    /// Snapshot bypasses the throttle and does not restart the interval. A null phase becomes
    /// empty.
    /// </summary>
    public BulkAutofixProgressSnapshot Snapshot(string phase)
        => new()
        {
            Total = Total,
            Completed = Completed,
            Resolved = Resolved,
            Failed = Failed,
            Skipped = Skipped,
            Dismissed = Dismissed,
            Phase = phase ?? string.Empty
        };
}
