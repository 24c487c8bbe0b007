using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// A crash record is stable once its artifacts stop changing: its fingerprint (paths, sizes,
    /// write times) has been seen unchanged for the settle delay, or nothing was written to them
    /// for that long.
    /// </summary>
    internal sealed class CrashArtifactSettleTracker
    {
        private readonly TimeSpan _settleDelay;
        private readonly object _sync = new object();
        private readonly Dictionary<string, (string Fingerprint, DateTime FirstSeenUtc)> _observations =
            new Dictionary<string, (string, DateTime)>(StringComparer.OrdinalIgnoreCase);

        internal CrashArtifactSettleTracker(TimeSpan settleDelay)
        {
            _settleDelay = settleDelay;
        }

        internal bool IsStable(DesktopCrashRecord record, DateTime nowUtc)
        {
            if (record == null)
                return false;

            var key = string.Join("|", DesktopCrashRecord.GetStableIncidentKeys(record));
            var fingerprint = record.Fingerprint ?? string.Empty;
            lock (_sync)
            {
                // A changed fingerprint restarts the wait for this incident.
                if (!_observations.TryGetValue(key, out var seen) || !string.Equals(seen.Fingerprint, fingerprint, StringComparison.Ordinal))
                {
                    seen = (fingerprint, nowUtc);
                    _observations[key] = seen;
                }

                if (record.LastWriteUtc != DateTime.MinValue && nowUtc - record.LastWriteUtc >= _settleDelay)
                    return true;

                return nowUtc - seen.FirstSeenUtc >= _settleDelay;
            }
        }
    }
}
