using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Decides whether a progress update should be emitted, suppressing
    /// updates that arrive inside the minimum interval for the same key.
    /// </summary>
    public sealed class WrapProgressThrottle
    {
        private readonly TimeSpan _minInterval;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Not synchronised: one instance must be used from a single thread at a time.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastEmitByKey = new Dictionary<string, DateTime>();

        public WrapProgressThrottle(TimeSpan minInterval, Func<DateTime> utcNow = null)
        {
            _minInterval = minInterval;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Returns true when an update for the given key is allowed at the
        /// current time. The caller is expected to invoke this once per
        /// progress emission and act on the result — no debouncing apart
        /// from the configured interval.
        /// </summary>
        public bool ShouldEmit(string key)
        {
            // The injectable clock lets tests drive time; by default it is DateTime.UtcNow.
            var now = _utcNow();
            // The first call for a key always emits; e.g. with a 250 ms interval, calls at 0, 100
            // and 300 ms emit at 0 and 300 only.
            if (_lastEmitByKey.TryGetValue(key ?? string.Empty, out var last)
                && (now - last) < _minInterval)
            {
                return false;
            }

            // The time is recorded only on emission, so suppressed calls do not push the next
            // allowed time later.
            _lastEmitByKey[key ?? string.Empty] = now;
            return true;
        }
    }
}
