/*
 * Keeps a per-process JSON record of what the plugin is doing, so that a later reader can tell
 * whether a session was active at a given moment. SetActiveSession, RecordOperation and
 * ClearActiveSession change one shared in-memory state under a single lock and rewrite the
 * process's file through WriteState. A 15-second timer refreshes the heartbeat in that file while
 * the state stays active. ReadSnapshot scans one or all of these files and uses WasActiveNear to
 * decide which session covered a given time. ReadCurrentSnapshot copies the in-memory state
 * instead of reading a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Environments;

namespace LORDETEC.Civil3D.Common.Configuration
{
    internal static class PluginActivityTracker
    {
        /// <summary>
        /// Refresh period for the on-disk heartbeat; the first tick also waits this long after the
        /// timer is created.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// How far the reference time may lie from the last heartbeat, before or after it, for a
        /// session to count as active; at three heartbeat intervals, a couple of missed ticks still
        /// leave a live session counted as active.
        /// </summary>
        private static readonly TimeSpan ActiveWindow = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Guards _currentState and _heartbeatTimer; timer callbacks run on pool threads and take
        /// this same lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Generated once per load of this type and copied into every state, so files from
        /// different process lifetimes that share a process id carry different values.
        /// </summary>
        private static readonly string ProcessSessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Null while no heartbeat is running; created by EnsureHeartbeatTimer and disposed by
        /// StopHeartbeatTimer, both only ever called under SyncRoot.
        /// </summary>
        private static System.Threading.Timer _heartbeatTimer;
        /// <summary>
        /// The single state object that every write serializes; SetActiveSession replaces it whole,
        /// and the other methods update it in place.
        /// </summary>
        private static PluginSessionState _currentState;

        /// <summary>
        /// Uses the current process id, so each process writes to its own activity file.
        /// </summary>
        internal static string GetActivityFilePath()
        {
            return GetActivityFilePath(Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// The file name embeds the process id, e.g. process 4312 maps to plugin-session-4312.json;
        /// ReadSnapshot's wildcard scan depends on this naming.
        /// </summary>
        internal static string GetActivityFilePath(int processId)
        {
            return DesktopHostPaths.CombineUnder(
                DesktopHostPaths.GetActivityDirectoryPath(),
                "plugin-session-" + processId + ".json");
        }

        /// <summary>
        /// Starts a fresh session by replacing the whole state, which drops any operation, stage or
        /// end time left from before, and assigns a new run id. A blank project id is stored as
        /// null; any other is trimmed.
        /// </summary>
        internal static void SetActiveSession(string route, string modalName, string drawingName = null, string projectId = null)
        {
            lock (SyncRoot)
            {
                _currentState = new PluginSessionState
                {
                    Active = true,
                    Route = route,
                    ModalName = modalName,
                    DrawingName = drawingName,
                    PluginVersion = EnvironmentManager.Instance.Version,
                    Environment = EnvironmentManager.Instance.EnvironmentType.ToString(),
                    ProcessId = Process.GetCurrentProcess().Id,
                    ProcessSessionId = ProcessSessionId,
                    RunId = NewRunId(),
                    ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                    ProjectId = string.IsNullOrWhiteSpace(projectId) ? null : projectId.Trim(),
                    SessionStartedUtc = DateTime.UtcNow,
                    LogStartOffsets = CaptureLogStartOffsets(),
                    LastHeartbeatUtc = DateTime.UtcNow
                };

                // Writing before starting the timer makes the file show the new session at once,
                // not after the first 15-second tick.
                WriteState(_currentState);
                EnsureHeartbeatTimer();
            }
        }

        /// <summary>
        /// Ends the session and persists Active=false with an end time. The timer is stopped first,
        /// inside the lock, so no later tick can overwrite the ended state. If nothing was ever
        /// recorded, a bare process state is written; its default SessionStartedUtc makes
        /// WasActiveNear report it as inactive.
        /// </summary>
        internal static void ClearActiveSession()
        {
            lock (SyncRoot)
            {
                StopHeartbeatTimer();
                _currentState = _currentState ?? CreateProcessState();
                _currentState.Active = false;
                _currentState.SessionEndedUtc = DateTime.UtcNow;
                _currentState.LastHeartbeatUtc = DateTime.UtcNow;
                WriteState(_currentState);
            }
        }

        /// <summary>
        /// Records an operation stage, opening a new session when none has started or the last one
        /// ended. Inside a session opened by SetActiveSession, terminal stages leave the session
        /// open; outside one, a terminal stage closes the session in the same call. Example: with
        /// no prior state, RecordOperation("export", "completed") starts a session, immediately
        /// ends it and writes Active=false.
        /// </summary>
        internal static void RecordOperation(
            string operation,
            string stage,
            string drawingName = null,
            IDictionary<string, object> details = null)
        {
            lock (SyncRoot)
            {
                _currentState = _currentState ?? CreateProcessState();
                // Captured before any mutation: true only for an open session that carries a modal
                // name, which among these methods only SetActiveSession sets.
                var wasActive = _currentState.Active &&
                                _currentState.SessionEndedUtc == null &&
                                !string.IsNullOrWhiteSpace(_currentState.ModalName);
                // A default start time means the state came from CreateProcessState and no session
                // has started yet.
                var startsNewSession =
                    _currentState.SessionStartedUtc == default(DateTime) ||
                    _currentState.SessionEndedUtc.HasValue;
                if (startsNewSession)
                {
                    // Clearing the modal name here also makes wasActive false for every later call
                    // in this session, so that session's own terminal stage will close it.
                    _currentState.Route = null;
                    _currentState.ModalName = null;
                    _currentState.DrawingName = null;
                    _currentState.ProjectId = null;
                    _currentState.RunId = NewRunId();
                }

                _currentState.Active = true;
                _currentState.Operation = operation;
                _currentState.Stage = stage;
                // A null argument keeps the previous value; after the new-session reset above,
                // that previous value is null.
                _currentState.DrawingName = drawingName ?? _currentState.DrawingName;
                // A project id found in details overrides the stored one; a missing or blank id
                // keeps the stored value.
                _currentState.ProjectId = NormalizeProjectId(details) ?? _currentState.ProjectId;
                _currentState.ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                if (startsNewSession)
                {
                    _currentState.SessionStartedUtc = DateTime.UtcNow;
                    _currentState.SessionEndedUtc = null;
                    // Log sizes are captured only when a session starts, so they describe the log
                    // files as they were at that start.
                    _currentState.LogStartOffsets = CaptureLogStartOffsets();
                }
                _currentState.LastHeartbeatUtc = DateTime.UtcNow;
                // A terminal stage ends the session only when the call did not arrive inside a
                // modal session.
                if (IsTerminalOperationStage(stage) && !wasActive)
                {
                    _currentState.Active = false;
                    _currentState.SessionEndedUtc = DateTime.UtcNow;
                    // The heartbeat is pinned to the end time so both values match exactly in the
                    // file.
                    _currentState.LastHeartbeatUtc = _currentState.SessionEndedUtc.Value;
                    StopHeartbeatTimer();
                }

                WriteState(_currentState);
                // Active is false here only after the terminal branch above, which already stopped
                // the timer, so the timer is not restarted.
                if (_currentState.Active)
                {
                    EnsureHeartbeatTimer();
                }
            }
        }

        /// <summary>
        /// Case-insensitive match against a fixed set of stage names that accepts both spellings of
        /// cancelled; null or any other stage is not terminal.
        /// </summary>
        internal static bool IsTerminalOperationStage(string stage)
        {
            return string.Equals(stage, "completed", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(stage, "transaction-complete", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(stage, "failed", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(stage, "cancelled", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(stage, "canceled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the session that covered crashUtc, or the current time when it is null. A positive
        /// processId reads only that process's file; otherwise every activity file is scanned. A
        /// crash time without a process id returns Inactive unless allowUnknownProcessId is set,
        /// and then resolves only to a single unambiguous active session. Otherwise the best
        /// candidate is an active one first, then the one with the latest heartbeat. Any directory
        /// failure yields Inactive.
        /// </summary>
        internal static PluginSessionSnapshot ReadSnapshot(
            DateTime? crashUtc = null,
            int processId = 0,
            bool allowUnknownProcessId = false)
        {
            var requiresProcessMatch = crashUtc.HasValue && processId <= 0;
            if (requiresProcessMatch && !allowUnknownProcessId)
            {
                return PluginSessionSnapshot.Inactive;
            }

            try
            {
                var paths = processId > 0
                    ? new[] { GetActivityFilePath(processId) }
                    : Directory.GetFiles(
                        DesktopHostPaths.GetActivityDirectoryPath(),
                        "plugin-session-*.json",
                        SearchOption.TopDirectoryOnly);
                var candidates = new List<PluginSessionSnapshot>();
                foreach (var path in paths)
                {
                    PluginSessionSnapshot snapshot;
                    try
                    {
                        // An unreadable or malformed file is skipped rather than failing the whole
                        // scan.
                        snapshot = ReadSnapshotFile(path, crashUtc ?? DateTime.UtcNow);
                    }
                    catch
                    {
                        continue;
                    }

                    if (snapshot != null)
                    {
                        candidates.Add(snapshot);
                    }
                }

                // Without a process id no file can be tied to the crashing process, so candidates
                // are not ranked; only a lone active candidate is accepted.
                if (requiresProcessMatch)
                {
                    return SelectUnambiguousActiveSnapshot(candidates);
                }

                PluginSessionSnapshot best = null;
                foreach (var candidate in candidates)
                {
                    // A candidate active near the reference time beats an inactive one, and among
                    // equals the later heartbeat wins. Example: an inactive file with its
                    // heartbeat at t=200s loses to an active one with its heartbeat at t=100s.
                    if (best == null ||
                        (candidate.WasActiveNearCrash && !best.WasActiveNearCrash) ||
                        (candidate.WasActiveNearCrash == best.WasActiveNearCrash &&
                         candidate.LastHeartbeatUtc > best.LastHeartbeatUtc))
                    {
                        best = candidate;
                    }
                }

                return best ?? PluginSessionSnapshot.Inactive;
            }
            catch
            {
                return PluginSessionSnapshot.Inactive;
            }
        }

        /// <summary>
        /// Returns the only candidate active near the reference time; none, or two or more, yield
        /// Inactive. A null sequence and null entries are ignored.
        /// </summary>
        internal static PluginSessionSnapshot SelectUnambiguousActiveSnapshot(
            IEnumerable<PluginSessionSnapshot> candidates)
        {
            PluginSessionSnapshot selected = null;
            foreach (var candidate in candidates ?? Array.Empty<PluginSessionSnapshot>())
            {
                if (candidate == null || !candidate.WasActiveNearCrash)
                {
                    continue;
                }

                if (selected != null)
                {
                    // A second active session makes the choice ambiguous, so the loop stops early.
                    return PluginSessionSnapshot.Inactive;
                }

                selected = candidate;
            }

            return selected ?? PluginSessionSnapshot.Inactive;
        }

        /// <summary>
        /// Returns null for a missing file or for JSON that deserializes to null; parse errors
        /// propagate to ReadSnapshot, which skips that file.
        /// </summary>
        private static PluginSessionSnapshot ReadSnapshotFile(string path, DateTime referenceUtc)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var state = JsonConvert.DeserializeObject<PluginSessionState>(File.ReadAllText(path));
            if (state == null)
            {
                return null;
            }

            // Activity is judged against the reference time, not against the stored Active flag.
            var wasActiveNearCrash = WasActiveNear(
                state.SessionStartedUtc,
                state.SessionEndedUtc,
                state.LastHeartbeatUtc,
                referenceUtc);

            return new PluginSessionSnapshot
            {
                WasActiveNearCrash = wasActiveNearCrash,
                Route = state.Route,
                ModalName = state.ModalName,
                DrawingName = state.DrawingName,
                PluginVersion = state.PluginVersion,
                Environment = state.Environment,
                ProcessId = state.ProcessId,
                ProcessSessionId = state.ProcessSessionId,
                RunId = state.RunId,
                ManagedThreadId = state.ManagedThreadId,
                Operation = state.Operation,
                Stage = state.Stage,
                ProjectId = state.ProjectId,
                SessionStartedUtc = state.SessionStartedUtc,
                SessionEndedUtc = state.SessionEndedUtc,
                LogStartOffsets = state.LogStartOffsets ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase),
                LastHeartbeatUtc = state.LastHeartbeatUtc
            };
        }

        /// <summary>
        /// An existing timer keeps its schedule, so repeated RecordOperation calls do not postpone
        /// the next tick.
        /// </summary>
        private static void EnsureHeartbeatTimer()
        {
            if (_heartbeatTimer != null)
            {
                return;
            }

            // First tick after 15 seconds, then every 15 seconds, on a thread-pool thread.
            _heartbeatTimer = new System.Threading.Timer(_ => HeartbeatTick(), null, HeartbeatInterval, HeartbeatInterval);
        }

        /// <summary>
        /// Does nothing when no timer exists; setting the field to null lets EnsureHeartbeatTimer
        /// create a new timer later.
        /// </summary>
        private static void StopHeartbeatTimer()
        {
            if (_heartbeatTimer == null)
            {
                return;
            }

            _heartbeatTimer.Dispose();
            _heartbeatTimer = null;
        }

        private static void HeartbeatTick()
        {
            // A tick can still arrive just after the session ended or the timer was disposed, so
            // the Active check under the lock keeps it from rewriting an ended state.
            lock (SyncRoot)
            {
                if (_currentState == null || !_currentState.Active)
                {
                    return;
                }

                _currentState.LastHeartbeatUtc = DateTime.UtcNow;
                WriteState(_currentState);
            }
        }

        /// <summary>
        /// Writes to a temporary file and then swaps it into place, so a reader finds either the
        /// previous complete JSON or the new complete JSON, not a partly written file. Any failure
        /// is swallowed.
        /// </summary>
        private static void WriteState(PluginSessionState state)
        {
            string tempPath = null;
            try
            {
                // The target is always this process's file, whatever ProcessId the state holds.
                var path = GetActivityFilePath();
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                tempPath = path + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(state, Formatting.Indented));

                // File.Replace needs an existing target, so the first write moves the temp file
                // into place instead.
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            catch
            {
                // Removes the leftover temp file when the swap failed; a failed delete is ignored
                // as well.
                if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch { }
                }

                // Telemetry is best effort. Plugin execution must continue.
            }
        }

        /// <summary>
        /// Copies the in-memory state. Unlike ReadSnapshot, it reports the Active flag directly
        /// with no time-window check, and it returns Inactive before any state exists.
        /// </summary>
        internal static PluginSessionSnapshot ReadCurrentSnapshot()
        {
            lock (SyncRoot)
            {
                if (_currentState == null)
                {
                    return PluginSessionSnapshot.Inactive;
                }

                return new PluginSessionSnapshot
                {
                    WasActiveNearCrash = _currentState.Active,
                    Route = _currentState.Route,
                    ModalName = _currentState.ModalName,
                    DrawingName = _currentState.DrawingName,
                    PluginVersion = _currentState.PluginVersion,
                    Environment = _currentState.Environment,
                    ProcessId = _currentState.ProcessId,
                    ProcessSessionId = _currentState.ProcessSessionId,
                    RunId = _currentState.RunId,
                    ManagedThreadId = _currentState.ManagedThreadId,
                    Operation = _currentState.Operation,
                    Stage = _currentState.Stage,
                    ProjectId = _currentState.ProjectId,
                    SessionStartedUtc = _currentState.SessionStartedUtc,
                    SessionEndedUtc = _currentState.SessionEndedUtc,
                    LogStartOffsets = _currentState.LogStartOffsets ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase),
                    LastHeartbeatUtc = _currentState.LastHeartbeatUtc
                };
            }
        }

        /// <summary>
        /// Process-level state only: no session start time, no run id and Active false, which
        /// callers fill in or treat as not yet started.
        /// </summary>
        private static PluginSessionState CreateProcessState()
        {
            return new PluginSessionState
            {
                PluginVersion = EnvironmentManager.Instance.Version,
                Environment = EnvironmentManager.Instance.EnvironmentType.ToString(),
                ProcessId = Process.GetCurrentProcess().Id,
                ProcessSessionId = ProcessSessionId,
                RunId = null
            };
        }

        private static string NewRunId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// True when the occurrence falls between the session's start and end (open-ended if the
        /// end is null) and within ActiveWindow on either side of the last heartbeat. Example:
        /// start t=0, no end, heartbeat t=100s. An occurrence at t=140s is 40s after and counts;
        /// t=150s is 50s after and does not; t=50s is 50s before and does not.
        /// </summary>
        internal static bool WasActiveNear(
            DateTime sessionStartedUtc,
            DateTime? sessionEndedUtc,
            DateTime lastHeartbeatUtc,
            DateTime occurrenceUtc)
        {
            return sessionStartedUtc != default(DateTime)
                && occurrenceUtc >= sessionStartedUtc
                && (sessionEndedUtc == null || occurrenceUtc <= sessionEndedUtc.Value)
                && occurrenceUtc >= lastHeartbeatUtc.Subtract(ActiveWindow)
                && occurrenceUtc.Subtract(lastHeartbeatUtc) <= ActiveWindow;
        }

        /// <summary>
        /// Maps each top-level *.log file's full path, compared case-insensitively, to its current
        /// length. A missing directory gives an empty map, and a failure returns whatever was
        /// collected before it.
        /// </summary>
        private static Dictionary<string, long> CaptureLogStartOffsets()
        {
            var offsets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var logsDirectory = DesktopHostPaths.GetLogsDirectoryPath();
                if (!Directory.Exists(logsDirectory))
                {
                    return offsets;
                }

                foreach (var path in Directory.GetFiles(logsDirectory, "*.log", SearchOption.TopDirectoryOnly))
                {
                    var info = new FileInfo(path);
                    offsets[info.FullName] = info.Exists ? info.Length : 0;
                }
            }
            catch
            {
                // Telemetry evidence is best effort.
            }

            return offsets;
        }

        /// <summary>
        /// Checks project_id before projectId and returns the first non-blank value, trimmed;
        /// values pass through Convert.ToString, so a number such as 42 becomes "42".
        /// </summary>
        private static string NormalizeProjectId(IDictionary<string, object> details)
        {
            if (details == null)
            {
                return null;
            }

            foreach (var key in new[] { "project_id", "projectId" })
            {
                if (details.TryGetValue(key, out var value) && value != null)
                {
                    var projectId = Convert.ToString(value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(projectId))
                    {
                        return projectId;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// JSON shape of the activity file. It is serialized with default property names, so
        /// renaming a property changes the file format that ReadSnapshotFile reads.
        /// </summary>
        private sealed class PluginSessionState
        {
            public bool Active { get; set; }
            public string Route { get; set; }
            public string ModalName { get; set; }
            public string DrawingName { get; set; }
            public string PluginVersion { get; set; }
            public string Environment { get; set; }
            public int ProcessId { get; set; }
            public string ProcessSessionId { get; set; }
            public string RunId { get; set; }
            public int ManagedThreadId { get; set; }
            public string Operation { get; set; }
            public string Stage { get; set; }
            public string ProjectId { get; set; }
            public DateTime SessionStartedUtc { get; set; }
            public DateTime? SessionEndedUtc { get; set; }
            public Dictionary<string, long> LogStartOffsets { get; set; }
            public DateTime LastHeartbeatUtc { get; set; }
        }
    }

    /// <summary>
    /// Copy of one session's state handed to callers, built either from a file or from the
    /// in-memory state.
    /// </summary>
    internal sealed class PluginSessionSnapshot
    {
        /// <summary>
        /// Shared instance with every value at its default, so WasActiveNearCrash is false.
        /// </summary>
        internal static PluginSessionSnapshot Inactive { get; } = new PluginSessionSnapshot();

        internal bool WasActiveNearCrash { get; set; }
        internal string Route { get; set; }
        internal string ModalName { get; set; }
        internal string DrawingName { get; set; }
        internal string PluginVersion { get; set; }
        internal string Environment { get; set; }
        internal int ProcessId { get; set; }
        internal string ProcessSessionId { get; set; }
        internal string RunId { get; set; }
        internal int ManagedThreadId { get; set; }
        internal string Operation { get; set; }
        internal string Stage { get; set; }
        internal string ProjectId { get; set; }
        internal DateTime SessionStartedUtc { get; set; }
        internal DateTime? SessionEndedUtc { get; set; }
        internal DateTime LastHeartbeatUtc { get; set; }
        internal IDictionary<string, long> LogStartOffsets { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }
}
