/*
 * Models one desktop crash as a record that ties together a dump file, a CER session path and
 * AutoCAD crash logs, and tracks which crashes are already handled or have a prompt open.
 * DesktopCrashRecord merges two sightings of one crash by filling in blank paths, taking the
 * larger sizes and later write times, and keeping the earliest known occurrence time. It also
 * derives lowercased "wer:" and "cer:" anchor keys from its paths. DesktopCrashIncidentState holds
 * processed fingerprints, anchor keys and stored incidents, plus the records whose prompt is open.
 * The expected sequence is TryBeginPrompt, followed by Confirm or Revert for the same record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using LORDETEC.Civil3D.Common.Configuration;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// DateTime.MinValue in the time fields means "unknown"; MinKnownUtc relies on this, and
    /// MaxKnownUtc needs no special case because MinValue never beats a known time.
    /// </summary>
    internal sealed class DesktopCrashRecord
    {
        public DesktopCrashSourceKind SourceKind { get; set; }
        public string DumpPath { get; set; }
        public string CerSessionPath { get; set; }
        /// <summary>
        /// Starts as an empty array, but callers may assign null, which is why every reader below
        /// coalesces with ??.
        /// </summary>
        public IList<string> AutoCadCrashLogPaths { get; set; } = Array.Empty<string>();
        public long SizeBytes { get; set; }
        public long DumpSizeBytes { get; set; }
        public DateTime DumpLastWriteUtc { get; set; }
        public DateTime OccurredUtc { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public string Fingerprint { get; set; }
        public string IdentityHash { get; set; }
        public bool IsUploadable { get; set; }
        public int ProcessId { get; set; }

        /// <summary>
        /// A record with neither path produces no anchor keys, so it can never be matched through
        /// FindInFlight or through the anchor-key check in IsProcessed.
        /// </summary>
        internal bool HasCrashAnchor()
        {
            return !string.IsNullOrWhiteSpace(DumpPath)
                || !string.IsNullOrWhiteSpace(CerSessionPath);
        }

        internal PluginSessionSnapshot ReadActivitySnapshot()
        {
            // The flag asks the snapshot lookup to prefer the CER session only when no process id
            // was found in the dump name; otherwise the lookup relies on the known id.
            var preferCerSession = ProcessId <= 0 && !string.IsNullOrWhiteSpace(CerSessionPath);
            return PluginActivityTracker.ReadSnapshot(OccurredUtc, ProcessId, preferCerSession);
        }

        /// <summary>
        /// Scans the dot-separated parts of the file name from the second-to-last part backwards,
        /// so the extension is skipped, and returns the first positive integer it finds. For
        /// example, "acad.exe.4512.dmp" starts at "4512" and returns 4512. A null path or "app.dmp"
        /// returns 0.
        /// </summary>
        internal static int ResolveProcessId(string dumpPath)
        {
            var dumpFileName = Path.GetFileName(dumpPath ?? string.Empty);
            var parts = dumpFileName.Split('.');
            for (var i = parts.Length - 2; i >= 0; i--)
            {
                if (int.TryParse(parts[i], out var processId) && processId > 0)
                    return processId;
            }
            return 0;
        }

        internal static DateTime ResolveWerOccurredUtc(string dumpPath, DateTime fallbackUtc)
        {
            try
            {
                // Reads a sidecar file whose name is the dump path plus ".occurred-utc".
                // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal
                // converts text with an offset to UTC. A missing file, an unreadable file or
                // unparsable text all fall back to fallbackUtc.
                var raw = File.ReadAllText((dumpPath ?? string.Empty) + ".occurred-utc").Trim();
                if (DateTime.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var occurredUtc))
                    return occurredUtc;
            }
            catch (Exception ex) when (
                ex is IOException
                || ex is UnauthorizedAccessException
                || ex is SecurityException
                || ex is ArgumentException
                || ex is NotSupportedException)
            {
            }

            return fallbackUtc;
        }

        internal static bool CanCombineCrashArtifacts(
            int werProcessId,
            PluginSessionSnapshot werActivity,
            PluginSessionSnapshot cerActivity)
        {
            // The WER dump and the CER session count as one crash only if the dump's process id is
            // known, both snapshots report WasActiveNearCrash, and the CER snapshot names that
            // same process id.
            return werProcessId > 0
                && werActivity != null
                && werActivity.WasActiveNearCrash
                && cerActivity != null
                && cerActivity.WasActiveNearCrash
                && cerActivity.ProcessId == werProcessId;
        }

        /// <summary>
        /// Returns true when the merge alters this record or when the two records differ in a
        /// compared field; a null other leaves everything untouched.
        /// </summary>
        internal bool MergeArtifactsFrom(DesktopCrashRecord other)
        {
            if (other == null)
                return false;

            var currentAutoCadLogs = new HashSet<string>(
                AutoCadCrashLogPaths ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            var otherAutoCadLogs = new HashSet<string>(
                other.AutoCadCrashLogPaths ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            // This is computed before anything is assigned. Each field is compared with the other
            // record's value or with what the merge will store. For example, SizeBytes 100 against
            // 200 gives Max 200, which differs from 100, so the result is true. Differing
            // non-blank paths also count, even though the current path is kept below.
            var changed = !(string.Equals(DumpPath, other.DumpPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(CerSessionPath, other.CerSessionPath, StringComparison.OrdinalIgnoreCase)
                && currentAutoCadLogs.IsSupersetOf(otherAutoCadLogs)
                && SourceKind == (SourceKind | other.SourceKind)
                && SizeBytes == Math.Max(SizeBytes, other.SizeBytes)
                && DumpSizeBytes == Math.Max(DumpSizeBytes, other.DumpSizeBytes)
                && DumpLastWriteUtc == MaxKnownUtc(DumpLastWriteUtc, other.DumpLastWriteUtc)
                && OccurredUtc == MinKnownUtc(OccurredUtc, other.OccurredUtc)
                && LastWriteUtc == MaxKnownUtc(LastWriteUtc, other.LastWriteUtc)
                && (other.ProcessId <= 0 || ProcessId == other.ProcessId)
                && (string.IsNullOrWhiteSpace(other.Fingerprint)
                    || string.Equals(Fingerprint, other.Fingerprint, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(other.DumpPath) || IsUploadable == other.IsUploadable));

            // Paths are filled only when blank; an existing path is never replaced by the other
            // record's.
            if (string.IsNullOrWhiteSpace(DumpPath))
                DumpPath = other.DumpPath;

            if (string.IsNullOrWhiteSpace(CerSessionPath))
                CerSessionPath = other.CerSessionPath;

            // Builds a case-insensitive union of log paths, skipping blank entries from other.
            // HashSet gives no ordering guarantee for the resulting array.
            var autoCadLogs = new HashSet<string>(
                AutoCadCrashLogPaths ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            foreach (var path in other.AutoCadCrashLogPaths ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(path))
                    autoCadLogs.Add(path);
            }
            AutoCadCrashLogPaths = autoCadLogs.ToArray();

            SourceKind |= other.SourceKind;
            SizeBytes = Math.Max(SizeBytes, other.SizeBytes);
            DumpSizeBytes = Math.Max(DumpSizeBytes, other.DumpSizeBytes);
            DumpLastWriteUtc = MaxKnownUtc(DumpLastWriteUtc, other.DumpLastWriteUtc);
            // MinKnownUtc lets a known time beat an unknown one, so the earliest real occurrence
            // survives in either merge direction.
            OccurredUtc = MinKnownUtc(OccurredUtc, other.OccurredUtc);
            LastWriteUtc = MaxKnownUtc(LastWriteUtc, other.LastWriteUtc);

            // A positive process id on other overwrites this one, even if this record already has
            // a different positive id.
            if (other.ProcessId > 0)
                ProcessId = other.ProcessId;

            // Fingerprint and IdentityHash are copied together, and only when other has a
            // fingerprint; IdentityHash is taken as is, even if blank.
            if (!string.IsNullOrWhiteSpace(other.Fingerprint))
            {
                Fingerprint = other.Fingerprint;
                IdentityHash = other.IdentityHash;
            }

            // The upload flag follows other only when other carries a dump.
            if (!string.IsNullOrWhiteSpace(other.DumpPath))
                IsUploadable = other.IsUploadable;

            return changed;
        }

        internal static IReadOnlyList<string> GetStableIncidentKeys(DesktopCrashRecord record)
        {
            return record == null
                ? Array.Empty<string>()
                : GetStableIncidentKeys(record.DumpPath, record.CerSessionPath);
        }

        /// <summary>
        /// Returns zero, one or two keys in the order wer then cer; blank paths add nothing.
        /// </summary>
        internal static IReadOnlyList<string> GetStableIncidentKeys(string dumpPath, string cerSessionPath)
        {
            var keys = new List<string>();
            AddStableKey(keys, "wer", dumpPath);
            AddStableKey(keys, "cer", cerSessionPath);
            return keys;
        }

        private static void AddStableKey(ICollection<string> keys, string kind, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Trims whitespace and trailing slashes, then lowercases, so " C:\Dumps\A\ " becomes
            // "wer:c:\dumps\a". Paths differing only in case or a trailing separator therefore
            // share a key.
            var normalized = path.Trim().TrimEnd('\\', '/');
            keys.Add(kind + ":" + normalized.ToLowerInvariant());
        }

        /// <summary>
        /// A MinValue side is treated as unknown and the other side is returned; if both sides are
        /// MinValue, the result is MinValue.
        /// </summary>
        private static DateTime MinKnownUtc(DateTime left, DateTime right)
        {
            if (left == DateTime.MinValue)
                return right;
            if (right == DateTime.MinValue)
                return left;
            return left < right ? left : right;
        }

        internal static DateTime MaxKnownUtc(DateTime left, DateTime right)
        {
            return left > right ? left : right;
        }
    }

    internal sealed partial class DesktopCrashProcessedIncident
    {
        public string DumpPath { get; set; }
        public long DumpSizeBytes { get; set; }
        public DateTime DumpLastWriteUtc { get; set; }
        public string CerSessionPath { get; set; }
        public List<string> AutoCadCrashLogPaths { get; set; } = new List<string>();

        /// <summary>
        /// Keeps only the artifact fields; fingerprint, process id and occurrence time are not
        /// stored. The log list is copied into a new list.
        /// </summary>
        internal static DesktopCrashProcessedIncident FromRecord(DesktopCrashRecord record)
        {
            return new DesktopCrashProcessedIncident
            {
                DumpPath = record.DumpPath,
                DumpSizeBytes = record.DumpSizeBytes,
                DumpLastWriteUtc = record.DumpLastWriteUtc,
                CerSessionPath = record.CerSessionPath,
                AutoCadCrashLogPaths = (record.AutoCadCrashLogPaths ?? Array.Empty<string>()).ToList()
            };
        }

        /// <summary>
        /// Produces a separate list, so adding to or removing from a clone's logs does not touch
        /// the stored incident's list.
        /// </summary>
        internal DesktopCrashProcessedIncident Clone()
        {
            return new DesktopCrashProcessedIncident
            {
                DumpPath = DumpPath,
                DumpSizeBytes = DumpSizeBytes,
                DumpLastWriteUtc = DumpLastWriteUtc,
                CerSessionPath = CerSessionPath,
                AutoCadCrashLogPaths = (AutoCadCrashLogPaths ?? new List<string>()).ToList()
            };
        }

        /// <summary>
        /// Unlike DesktopCrashRecord.MergeArtifactsFrom, each step sets changed only when a value
        /// really moves. Paths are filled only when blank, and size and write time only grow. The
        /// record must not be null.
        /// </summary>
        internal bool MergeArtifactsFrom(DesktopCrashRecord record)
        {
            var changed = false;
            if (string.IsNullOrWhiteSpace(DumpPath) && !string.IsNullOrWhiteSpace(record.DumpPath))
            {
                DumpPath = record.DumpPath;
                changed = true;
            }
            if (DumpSizeBytes != Math.Max(DumpSizeBytes, record.DumpSizeBytes))
            {
                DumpSizeBytes = Math.Max(DumpSizeBytes, record.DumpSizeBytes);
                changed = true;
            }
            if (DumpLastWriteUtc != DesktopCrashRecord.MaxKnownUtc(DumpLastWriteUtc, record.DumpLastWriteUtc))
            {
                DumpLastWriteUtc = DesktopCrashRecord.MaxKnownUtc(DumpLastWriteUtc, record.DumpLastWriteUtc);
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(CerSessionPath) && !string.IsNullOrWhiteSpace(record.CerSessionPath))
            {
                CerSessionPath = record.CerSessionPath;
                changed = true;
            }
            var autoCadLogs = new HashSet<string>(
                AutoCadCrashLogPaths ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            foreach (var path in record.AutoCadCrashLogPaths ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(path) && autoCadLogs.Add(path))
                    changed = true;
            }
            AutoCadCrashLogPaths = autoCadLogs.ToList();
            return changed;
        }
    }

    internal sealed class DesktopCrashIncidentState
    {
        /// <summary>
        /// In-flight records whose occurrence times are more than five minutes apart are never
        /// treated as one incident.
        /// </summary>
        private static readonly TimeSpan CorrelationWindow = TimeSpan.FromMinutes(5);
        private readonly HashSet<string> _processedAnchorKeys;
        private readonly HashSet<string> _processedFingerprints;
        private readonly List<DesktopCrashProcessedIncident> _processedIncidents;
        /// <summary>
        /// Prompts that have begun but are not yet confirmed or reverted. The constructor does not
        /// accept them and no getter returns them.
        /// </summary>
        private readonly List<DesktopCrashRecord> _inFlightRecords = new List<DesktopCrashRecord>();

        /// <summary>
        /// Null arguments count as empty, null incidents are dropped, and incidents are cloned so
        /// later changes by the caller do not reach this state.
        /// </summary>
        internal DesktopCrashIncidentState(
            IEnumerable<string> processedFingerprints = null,
            IEnumerable<string> processedArtifactKeys = null,
            IEnumerable<DesktopCrashProcessedIncident> processedIncidents = null)
        {
            _processedFingerprints = new HashSet<string>(
                processedFingerprints ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            _processedAnchorKeys = new HashSet<string>(
                processedArtifactKeys ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            _processedIncidents = (processedIncidents ?? Enumerable.Empty<DesktopCrashProcessedIncident>())
                .Where(value => value != null)
                .Select(value => value.Clone())
                .ToList();
        }

        internal bool IsProcessed(DesktopCrashRecord record)
        {
            // Discards the stateChanged flag, but any merge into a stored incident still happens.
            return IsProcessed(record, out _);
        }

        /// <summary>
        /// Checks run in a fixed order: known fingerprint first, then a stored incident that
        /// Matches the record (merged in, with its keys recorded), then the anchor keys. A stored
        /// incident with the same dump path that did not match returns false early, so the wer key
        /// recorded for that path cannot mark this record as processed.
        /// </summary>
        internal bool IsProcessed(DesktopCrashRecord record, out bool stateChanged)
        {
            stateChanged = false;
            if (record == null)
                return false;
            if (!string.IsNullOrWhiteSpace(record.Fingerprint)
                && _processedFingerprints.Contains(record.Fingerprint))
            {
                return true;
            }

            var processedIncident = _processedIncidents.FirstOrDefault(value => value.Matches(record));
            if (processedIncident != null)
            {
                stateChanged |= processedIncident.MergeArtifactsFrom(record);
                stateChanged |= AddProcessed(record);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(record.DumpPath)
                && _processedIncidents.Any(value => string.Equals(value.DumpPath, record.DumpPath, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var candidateKeys = DesktopCrashRecord.GetStableIncidentKeys(record);
            // Every key must already be known. For example, keys wer:x and cer:y with only wer:x
            // stored gives false, and a record with no keys is never processed here.
            return candidateKeys.Count > 0 && candidateKeys.All(key => _processedAnchorKeys.Contains(key));
        }

        /// <summary>
        /// Returns true and opens the record only if it is neither processed nor already in flight.
        /// On a match, the record is merged into the in-flight one and false is returned;
        /// enrichedRecord is set only when that merge changed something.
        /// </summary>
        internal bool TryBeginPrompt(DesktopCrashRecord record, out DesktopCrashRecord enrichedRecord)
        {
            enrichedRecord = null;
            if (record == null || IsProcessed(record))
                return false;
            var existing = FindInFlight(record);
            if (existing != null)
            {
                if (existing.MergeArtifactsFrom(record))
                    enrichedRecord = existing;
                return false;
            }

            // The caller's record instance itself is stored, so Confirm and Revert find it again
            // through its anchor keys.
            _inFlightRecords.Add(record);
            return true;
        }

        /// <summary>
        /// Records the crash as handled without touching any in-flight prompt.
        /// </summary>
        internal void MarkProcessed(DesktopCrashRecord record)
        {
            if (record == null)
                return;
            AddProcessed(record);
            AddProcessedIncident(record);
        }

        /// <summary>
        /// The record must not be null. When a prompt is open, the record is merged into it first,
        /// so the stored fingerprint, keys and incident reflect artifacts from both sightings
        /// before the prompt is closed.
        /// </summary>
        internal void Confirm(DesktopCrashRecord record)
        {
            var existing = FindInFlight(record);
            if (existing != null)
            {
                existing.MergeArtifactsFrom(record);
                _inFlightRecords.Remove(existing);
                AddProcessed(existing);
                AddProcessedIncident(existing);
            }
            else
            {
                AddProcessed(record);
                AddProcessedIncident(record);
            }
        }

        /// <summary>
        /// Only closes the prompt and records nothing, so a later sighting of the same crash can
        /// prompt again.
        /// </summary>
        internal void Revert(DesktopCrashRecord record)
        {
            var existing = FindInFlight(record);
            if (existing != null)
                _inFlightRecords.Remove(existing);
        }

        internal List<string> GetProcessedFingerprints()
        {
            // Sorted so the exported list has a stable order.
            return _processedFingerprints.OrderBy(value => value).ToList();
        }

        internal List<string> GetProcessedAnchorKeys()
        {
            return _processedAnchorKeys.OrderBy(value => value).ToList();
        }

        internal List<DesktopCrashProcessedIncident> GetProcessedIncidents()
        {
            return _processedIncidents.Select(value => value.Clone()).ToList();
        }

        /// <summary>
        /// Finds an in-flight record that shares at least one anchor key and passes the time and
        /// dump checks; a record without keys finds nothing.
        /// </summary>
        private DesktopCrashRecord FindInFlight(DesktopCrashRecord record)
        {
            var candidateKeys = DesktopCrashRecord.GetStableIncidentKeys(record);
            if (candidateKeys.Count == 0)
                return null;

            return _inFlightRecords.FirstOrDefault(existing =>
                DesktopCrashRecord.GetStableIncidentKeys(existing).Any(key => candidateKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                && IsCompatibleInFlightIncident(existing, record));
        }

        /// <summary>
        /// Both occurrence times must be known and within five minutes of each other: 10:00 and
        /// 10:04 pass, 10:00 and 10:06 do not. When the dump paths are equal, any known sizes and
        /// known write times must also agree, so sizes 1000 and 2000 fail.
        /// </summary>
        private static bool IsCompatibleInFlightIncident(
            DesktopCrashRecord existing,
            DesktopCrashRecord candidate)
        {
            if (existing.OccurredUtc == DateTime.MinValue || candidate.OccurredUtc == DateTime.MinValue)
                return false;

            var delta = existing.OccurredUtc > candidate.OccurredUtc
                ? existing.OccurredUtc - candidate.OccurredUtc
                : candidate.OccurredUtc - existing.OccurredUtc;
            if (delta > CorrelationWindow)
                return false;

            if (!string.IsNullOrWhiteSpace(existing.DumpPath)
                && !string.IsNullOrWhiteSpace(candidate.DumpPath)
                && string.Equals(existing.DumpPath, candidate.DumpPath, StringComparison.OrdinalIgnoreCase))
            {
                if (existing.DumpSizeBytes > 0
                    && candidate.DumpSizeBytes > 0
                    && existing.DumpSizeBytes != candidate.DumpSizeBytes)
                    return false;
                if (existing.DumpLastWriteUtc != DateTime.MinValue
                    && candidate.DumpLastWriteUtc != DateTime.MinValue
                    && existing.DumpLastWriteUtc != candidate.DumpLastWriteUtc)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when any fingerprint or anchor key was new.
        /// </summary>
        private bool AddProcessed(DesktopCrashRecord record)
        {
            var changed = false;
            if (!string.IsNullOrWhiteSpace(record.Fingerprint))
                changed |= _processedFingerprints.Add(record.Fingerprint);
            foreach (var key in DesktopCrashRecord.GetStableIncidentKeys(record))
                changed |= _processedAnchorKeys.Add(key);
            return changed;
        }

        /// <summary>
        /// Merges into a stored incident that Matches the record, or appends a new one, so one
        /// crash keeps one stored entry.
        /// </summary>
        private void AddProcessedIncident(DesktopCrashRecord record)
        {
            var existing = _processedIncidents.FirstOrDefault(value => value.Matches(record));
            if (existing != null)
            {
                existing.MergeArtifactsFrom(record);
                return;
            }

            _processedIncidents.Add(DesktopCrashProcessedIncident.FromRecord(record));
        }
    }
}
