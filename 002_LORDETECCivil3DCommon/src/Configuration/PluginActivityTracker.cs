/*
 * Records what the plugin is doing in this process to a per-process JSON file, and reads such
 * files back to decide whether a session was running near a given crash time. SetActiveSession and
 * RecordOperation update one shared in-memory state under a single lock and write it to disk.
 * While that state is active, a 15-second heartbeat timer keeps its timestamp fresh.
 * ClearActiveSession, and terminal stages of standalone operations, stop the timer and stamp an
 * end time. ReadSnapshot scans one or all activity files and picks the session whose start, end
 * and heartbeat bracket the reference time, while ReadCurrentSnapshot copies the live state
 * without touching disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LORDETEC.Civil3D.Common.Environments;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Configuration;

internal static class PluginActivityTracker
{
    /// <summary>
    /// A tick every 15 seconds refreshes LastHeartbeatUtc; the 45-second window below spans three
    /// intervals, so a session still counts as near even if a tick or two is late.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ActiveWindow = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Guards _currentState and _heartbeatTimer against both caller threads and the timer callback,
    /// which takes the same lock.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Generated once per process and copied into every state, unlike RunId, which changes with
    /// each run.
    /// </summary>
    private static readonly string ProcessSessionId = Guid.NewGuid().ToString("N");
    private static Timer? _heartbeatTimer;
    private static PluginSessionState? _currentState;

    internal static string GetActivityFilePath() =>
        GetActivityFilePath(Process.GetCurrentProcess().Id);

    /// <summary>
    /// The file name is keyed by process id, so concurrent processes write separate files; the
    /// "plugin-session-*.json" pattern in ReadSnapshot depends on this naming.
    /// </summary>
    internal static string GetActivityFilePath(int processId) =>
        DesktopHostPaths.CombineUnder(DesktopHostPaths.GetActivityDirectoryPath(), $"plugin-session-{processId}.json");

    /// <summary>
    /// Replaces any earlier state outright, with a new RunId, start time and log offsets. When
    /// modalName is not blank, later RecordOperation calls treat this as a routed session and keep
    /// its run until ClearActiveSession.
    /// </summary>
    internal static void SetActiveSession(string route, string modalName, string? drawingName = null, string? projectId = null)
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
                ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                ProjectId = string.IsNullOrWhiteSpace(projectId) ? null : projectId.Trim(),
                SessionStartedUtc = DateTime.UtcNow,
                LogStartOffsets = CaptureLogStartOffsets(),
                LastHeartbeatUtc = DateTime.UtcNow
            };

            // The file is written before the timer starts, so it exists with a fresh heartbeat at
            // once rather than after the first 15-second interval.
            WriteState(_currentState);
            EnsureHeartbeatTimer();
        }
    }

    internal static void ClearActiveSession()
    {
        lock (SyncRoot)
        {
            // A tick already queued when the timer is disposed waits for this lock, then finds
            // Active false and writes nothing.
            StopHeartbeatTimer();

            // Clearing with no prior session still writes an inactive file carrying the process
            // identity, with RunId null and a default start time.
            _currentState ??= CreateProcessState();
            _currentState.Active = false;
            _currentState.SessionEndedUtc = DateTime.UtcNow;
            _currentState.LastHeartbeatUtc = DateTime.UtcNow;
            WriteState(_currentState);
        }
    }

    internal static void RecordOperation(
        string operation,
        string stage,
        string? drawingName = null,
        IDictionary<string, object?>? details = null)
    {
        lock (SyncRoot)
        {
            _currentState ??= CreateProcessState();
            // A routed session is the shape SetActiveSession leaves: active, not ended, with a
            // non-blank modal name.
            bool hasRoutedSession = _currentState.Active
                && _currentState.SessionEndedUtc is null
                && !string.IsNullOrWhiteSpace(_currentState.ModalName);
            // Outside a routed session, every operation starts its own run. Its RunId, start time
            // and log offsets are fresh, and leftover route or project values are dropped. Later
            // stages of the same still-active standalone operation keep that operation's run.
            bool continuesStandaloneRun = !hasRoutedSession
                && _currentState.Active
                && _currentState.SessionEndedUtc is null
                && _currentState.SessionStartedUtc != default
                && string.Equals(_currentState.Operation, operation, StringComparison.Ordinal);
            // Example: standalone "export" at stage "started" begins a run, and "export" at
            // "writing" continues it because the operation name matches and nothing has ended. A
            // different operation name, or any call after an end time was stamped, begins a new
            // run. Inside a routed session, no new run starts.
            bool startsNewRun = (!hasRoutedSession && !continuesStandaloneRun)
                || _currentState.SessionStartedUtc == default
                || _currentState.SessionEndedUtc is not null;
            if (startsNewRun)
            {
                // Route fields are cleared so a new standalone run inherits nothing; DrawingName
                // and ProjectId are refilled from the arguments just below.
                _currentState.Route = null;
                _currentState.ModalName = null;
                _currentState.DrawingName = null;
                _currentState.ProjectId = null;
                _currentState.RunId = NewRunId();
            }
            _currentState.Active = true;
            _currentState.Operation = operation;
            _currentState.Stage = stage;
            // A null drawingName keeps the current value within a continuing run; in a new run it
            // stays null because it was just cleared.
            _currentState.DrawingName = drawingName ?? _currentState.DrawingName;
            _currentState.ProjectId = NormalizeProjectId(details) ?? _currentState.ProjectId;
            _currentState.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            if (startsNewRun)
            {
                _currentState.SessionStartedUtc = DateTime.UtcNow;
                _currentState.SessionEndedUtc = null;
                _currentState.LogStartOffsets = CaptureLogStartOffsets();
            }
            _currentState.LastHeartbeatUtc = DateTime.UtcNow;

            // Only standalone runs end on a terminal stage. In a routed session, "completed" is
            // recorded but the session stays active until ClearActiveSession.
            if (IsTerminalOperationStage(stage) && !hasRoutedSession)
            {
                _currentState.Active = false;
                _currentState.SessionEndedUtc = DateTime.UtcNow;
                _currentState.LastHeartbeatUtc = _currentState.SessionEndedUtc.Value;
                StopHeartbeatTimer();
            }

            WriteState(_currentState);
            // Any non-terminal call restarts the timer, including one that begins a run after an
            // earlier run ended.
            if (_currentState.Active)
                EnsureHeartbeatTimer();
        }
    }

    /// <summary>
    /// Matched case-insensitively, and both spellings of cancelled count.
    /// </summary>
    internal static bool IsTerminalOperationStage(string stage) =>
        string.Equals(stage, "completed", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stage, "transaction-complete", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stage, "failed", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stage, "cancelled", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stage, "canceled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With crashUtc omitted, nearness is judged against the current time. With a crash time but no
    /// process id, a snapshot is returned only when allowUnknownProcessId is set and exactly one
    /// file was active near the crash.
    /// </summary>
    internal static PluginSessionSnapshot ReadSnapshot(
        DateTime? crashUtc = null,
        int processId = 0,
        bool allowUnknownProcessId = false)
    {
        bool unknownProcessIdSnapshot = crashUtc.HasValue && processId <= 0;
        if (unknownProcessIdSnapshot && !allowUnknownProcessId)
            return PluginSessionSnapshot.Inactive;

        try
        {
            // With a process id, only that process's file is read; if it is missing, the list
            // stays empty and the result is Inactive.
            string[] paths = processId > 0
                ? new[] { GetActivityFilePath(processId) }
                : Directory.GetFiles(DesktopHostPaths.GetActivityDirectoryPath(), "plugin-session-*.json", SearchOption.TopDirectoryOnly);
            var snapshots = new List<PluginSessionSnapshot>();
            foreach (string path in paths)
            {
                PluginSessionSnapshot? snapshot;
                try
                {
                    snapshot = ReadSnapshotFile(path, crashUtc ?? DateTime.UtcNow);
                }
                catch
                {
                    // An unreadable activity file from one process does not
                    // invalidate the snapshots of the others.
                    continue;
                }

                if (snapshot is not null)
                    snapshots.Add(snapshot);
            }

            if (unknownProcessIdSnapshot)
                return SelectUnambiguousActiveSnapshot(snapshots);

            PluginSessionSnapshot? selected = null;
            foreach (PluginSessionSnapshot candidate in snapshots)
            {
                // Snapshots active near the crash win, and ties go to the later heartbeat.
                // Example: A is near with a heartbeat at 10:00, and B is not near with a heartbeat
                // at 10:05, so A is chosen. If neither is near, the later heartbeat wins, so the
                // result can carry data while WasActiveNearCrash is false.
                if (selected is null
                    || (candidate.WasActiveNearCrash && !selected.WasActiveNearCrash)
                    || (candidate.WasActiveNearCrash == selected.WasActiveNearCrash
                        && candidate.LastHeartbeatUtc > selected.LastHeartbeatUtc))
                {
                    selected = candidate;
                }
            }

            return selected ?? PluginSessionSnapshot.Inactive;
        }
        catch
        {
            // A missing activity directory makes Directory.GetFiles throw, which lands here as
            // Inactive.
            return PluginSessionSnapshot.Inactive;
        }
    }

    /// <summary>
    /// Returns the single candidate active near the crash. Two or more such candidates give
    /// Inactive, because the crashing process cannot be told apart. Null entries are skipped, and a
    /// null sequence counts as empty.
    /// </summary>
    internal static PluginSessionSnapshot SelectUnambiguousActiveSnapshot(
        IEnumerable<PluginSessionSnapshot> candidates)
    {
        PluginSessionSnapshot? selected = null;
        foreach (PluginSessionSnapshot candidate in candidates ?? Array.Empty<PluginSessionSnapshot>())
        {
            if (candidate is null || !candidate.WasActiveNearCrash)
                continue;

            if (selected is not null)
                return PluginSessionSnapshot.Inactive;

            selected = candidate;
        }

        return selected ?? PluginSessionSnapshot.Inactive;
    }

    /// <summary>
    /// Returns null for a missing file or a JSON "null" document; malformed JSON throws to
    /// ReadSnapshot, which skips that file.
    /// </summary>
    private static PluginSessionSnapshot? ReadSnapshotFile(string path, DateTime referenceUtc)
    {
        if (!File.Exists(path))
            return null;

        string json = File.ReadAllText(path);
        PluginSessionState? state = JsonConvert.DeserializeObject<PluginSessionState>(json);
        if (state is null)
            return null;

        bool wasActiveNearCrash = WasActiveNear(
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
    /// Every caller holds SyncRoot, so the null check and the creation cannot interleave; the first
    /// tick fires one interval after creation.
    /// </summary>
    private static void EnsureHeartbeatTimer()
    {
        if (_heartbeatTimer is not null)
            return;

        _heartbeatTimer = new Timer(_ => HeartbeatTick(), null, HeartbeatInterval, HeartbeatInterval);
    }

    private static void StopHeartbeatTimer()
    {
        if (_heartbeatTimer is null)
            return;

        _heartbeatTimer.Dispose();
        _heartbeatTimer = null;
    }

    /// <summary>
    /// Runs on a thread-pool thread and serializes with state changes through SyncRoot; does
    /// nothing once the state is inactive or absent.
    /// </summary>
    private static void HeartbeatTick()
    {
        lock (SyncRoot)
        {
            if (_currentState is null || !_currentState.Active)
                return;

            _currentState.LastHeartbeatUtc = DateTime.UtcNow;
            WriteState(_currentState);
        }
    }

    /// <summary>
    /// Writes to a temporary file, then swaps it in, so readers see either the old or the new
    /// complete file. Any failure is swallowed and the temporary file removed, losing only this
    /// write. The path always follows the current process, not state.ProcessId.
    /// </summary>
    private static void WriteState(PluginSessionState state)
    {
        string? tempPath = null;
        try
        {
            string finalPath = GetActivityFilePath();
            string? activityDir = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrWhiteSpace(activityDir))
                Directory.CreateDirectory(activityDir);
            tempPath = finalPath + "." + Process.GetCurrentProcess().Id + ".tmp";
            string json = JsonConvert.SerializeObject(state, Formatting.Indented);
            File.WriteAllText(tempPath, json);
            // File.Replace needs an existing destination and File.Move needs an absent one; if the
            // file appears or vanishes between the check and the call, the exception lands in the
            // catch.
            if (File.Exists(finalPath))
                File.Replace(tempPath, finalPath, null);
            else
                File.Move(tempPath, finalPath);
        }
        catch
        {
            if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// No time window is applied here: WasActiveNearCrash simply mirrors Active.
    /// </summary>
    internal static PluginSessionSnapshot ReadCurrentSnapshot()
    {
        lock (SyncRoot)
        {
            if (_currentState is null)
                return PluginSessionSnapshot.Inactive;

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
    /// The default SessionStartedUtc left here makes the next RecordOperation begin a new run.
    /// </summary>
    private static PluginSessionState CreateProcessState() => new PluginSessionState
    {
        PluginVersion = EnvironmentManager.Instance.Version,
        Environment = EnvironmentManager.Instance.EnvironmentType.ToString(),
        ProcessId = Process.GetCurrentProcess().Id,
        ProcessSessionId = ProcessSessionId,
        RunId = null
    };

    private static string NewRunId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Example: session started 10:00:00, not ended, last heartbeat 10:05:00. An occurrence at
    /// 10:05:30 is in the session and 30 s after the heartbeat, so it is near. At 10:06:00 the gap
    /// is 60 s, over the 45 s window, so it is not near. A default start time is never near.
    /// </summary>
    internal static bool WasActiveNear(DateTime sessionStartedUtc, DateTime? sessionEndedUtc, DateTime lastHeartbeatUtc, DateTime occurrenceUtc)
    {
        bool occurredDuringSession =
            sessionStartedUtc != default
            && occurrenceUtc >= sessionStartedUtc
            && (sessionEndedUtc is null || occurrenceUtc <= sessionEndedUtc.Value);

        bool heartbeatNearCrash =
            occurrenceUtc >= lastHeartbeatUtc.Subtract(ActiveWindow)
            && occurrenceUtc.Subtract(lastHeartbeatUtc) <= ActiveWindow;

        return occurredDuringSession && heartbeatNearCrash;
    }

    /// <summary>
    /// A missing logs directory or any I/O error yields an empty or partial dictionary; keys are
    /// full paths compared case-insensitively.
    /// </summary>
    private static Dictionary<string, long> CaptureLogStartOffsets()
    {
        var offsets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        try
        {
            string logsDir = DesktopHostPaths.GetLogsDirectoryPath();
            if (!Directory.Exists(logsDir))
                return offsets;

            foreach (string path in Directory.GetFiles(logsDir, "*.log", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(path);
                // A file deleted between listing and this check is recorded with offset 0.
                offsets[info.FullName] = info.Exists ? info.Length : 0;
            }
        }
        catch
        {
        }

        return offsets;
    }

    /// <summary>
    /// Tries "project_id" before "projectId", converts the value with Convert.ToString and trims
    /// it; a blank result falls through to the next key.
    /// </summary>
    private static string? NormalizeProjectId(IDictionary<string, object?>? details)
    {
        if (details is null)
            return null;

        foreach (string key in new[] { "project_id", "projectId" })
        {
            if (!details.TryGetValue(key, out object? value) || value is null)
                continue;

            string? normalized = Convert.ToString(value)?.Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;
        }

        return null;
    }

    /// <summary>
    /// Serialized as the activity file's JSON, so its property names form the format that
    /// ReadSnapshotFile reads back.
    /// </summary>
    private sealed class PluginSessionState
    {
        public bool Active { get; set; }
        public string? Route { get; set; }
        public string? ModalName { get; set; }
        public string? DrawingName { get; set; }
        public string? PluginVersion { get; set; }
        public string? Environment { get; set; }
        public int ProcessId { get; set; }
        public string? ProcessSessionId { get; set; }
        public string? RunId { get; set; }
        public int ManagedThreadId { get; set; }
        public string? Operation { get; set; }
        public string? Stage { get; set; }
        public string? ProjectId { get; set; }
        public DateTime SessionStartedUtc { get; set; }
        public DateTime? SessionEndedUtc { get; set; }
        public Dictionary<string, long>? LogStartOffsets { get; set; }
        public DateTime LastHeartbeatUtc { get; set; }
    }
}

/// <summary>
/// Inactive is one shared instance with all defaults, so setting its properties would change what
/// every later Inactive return carries.
/// </summary>
internal sealed class PluginSessionSnapshot
{
    internal static PluginSessionSnapshot Inactive { get; } = new PluginSessionSnapshot();

    internal bool WasActiveNearCrash { get; set; }
    internal string? Route { get; set; }
    internal string? ModalName { get; set; }
    internal string? DrawingName { get; set; }
    internal string? PluginVersion { get; set; }
    internal string? Environment { get; set; }
    internal int ProcessId { get; set; }
    internal string? ProcessSessionId { get; set; }
    internal string? RunId { get; set; }
    internal int ManagedThreadId { get; set; }
    internal string? Operation { get; set; }
    internal string? Stage { get; set; }
    internal string? ProjectId { get; set; }
    internal DateTime SessionStartedUtc { get; set; }
    internal DateTime? SessionEndedUtc { get; set; }
    internal DateTime LastHeartbeatUtc { get; set; }
    internal IDictionary<string, long> LogStartOffsets { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
}
