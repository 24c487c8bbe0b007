/*
 * Limits progress telemetry to one event per percentage bucket for each task. Bucket state lives
 * in a concurrent dictionary keyed by task name, ignoring case. A missing percentage is never
 * captured.
 */
using System;
using System.Collections.Concurrent;

namespace LORDETEC.Civil3D.Common.Telemetry
{
    public sealed class ProgressEventThrottler
    {
        private readonly int _bucketSize;
        private readonly ConcurrentDictionary<string, int> _lastBucketByTask =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ProgressEventThrottler(int bucketSize = 10)
        {
            _bucketSize = Math.Max(1, bucketSize);
        }

        public bool ShouldCapture(string taskName, double? percentage)
        {
            if (!percentage.HasValue)
            {
                return false;
            }

            var bounded = Math.Max(0, Math.Min(100, percentage.Value));
            // With the default bucket size of 10: 37.5 gives bucket 3, 100 gives bucket 10 (a
            // bucket of its own), and -5 is clamped to 0, giving bucket 0.
            var bucket = (int)Math.Floor(bounded / _bucketSize);
            // All blank task names share one bucket history.
            var key = string.IsNullOrWhiteSpace(taskName) ? "unknown-task" : taskName;

            if (_lastBucketByTask.TryGetValue(key, out var existingBucket))
            {
                if (bucket == existingBucket)
                {
                    return false;
                }

                // Moving back to a lower bucket is suppressed, except a return to bucket 0. That
                // lets a restarted task report from the start again.
                if (bucket < existingBucket && bucket != 0)
                {
                    return false;
                }
            }

            _lastBucketByTask[key] = bucket;
            return true;
        }
    }
}
