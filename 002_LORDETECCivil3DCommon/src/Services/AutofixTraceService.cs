/*
 * Writes autofix diagnostics as newline-delimited JSON, one file per drawing and process type,
 * under the local application data folder. BeginFix opens or reuses the trace state for a drawing,
 * starts a timed session and returns its id. RecordEvent, CompleteFix and FaultFix look that id up
 * and append events stamped with the session's issue fields, while the document-level record
 * methods write events that belong to no session. Shared dictionaries and writers are touched only
 * while holding one static lock, and the helpers whose names end in UnderLock assume that lock is
 * already held. After DisposeAll every writer is closed and later calls write nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Telemetry;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Shared autofix diagnostics sink. Writes per-drawing JSONL traces
    /// under the local application data log folder.
    /// </summary>
    public static class AutofixTraceService
    {
        /// <summary>
        /// Holds the open writer for one document and process type pair, plus the identifiers
        /// copied onto every event written to it; GetOrCreateState builds it once and it lives
        /// until DisposeAll.
        /// </summary>
        private sealed class TraceFileState
        {
            public string StateKey { get; set; }
            public string DocumentKey { get; set; }
            public string ProcessTypeName { get; set; }
            public AutofixTraceEventWriter Writer { get; set; }
            public int ProcessId { get; set; }
            public string PersistentFileId { get; set; }
            public string DrawingId { get; set; }
            public string PluginCorrelationId { get; set; }
            public string PluginVersion { get; set; }
        }

        /// <summary>
        /// Tracks one fix started by BeginFix; StateKey links it back to its trace file, and the
        /// issue fields are copied into each event the session writes.
        /// </summary>
        private sealed class AutofixSessionState
        {
            public string SessionId { get; set; }
            public string StateKey { get; set; }
            public string ProcessTypeName { get; set; }
            public string IssueId { get; set; }
            public string IssueType { get; set; }
            public string LineId { get; set; }
            public string FlagId { get; set; }
            public string Operation { get; set; }
            public System.Diagnostics.Stopwatch Stopwatch { get; set; }
            /// <summary>
            /// Null while the fix is running; FinalizeFix sets it, and
            /// PruneCompletedSessionsUnderLock drops the session once this time is more than 30
            /// minutes old.
            /// </summary>
            public DateTimeOffset? CompletedAt { get; set; }
        }

        /// <summary>
        /// Guards both dictionaries, the disposed flag and every writer; each public method takes
        /// it before touching any of them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by BuildStateKey, so "C:\a.dwg|Grading" and "c:\A.DWG|grading" map to one entry
        /// because the comparer ignores case.
        /// </summary>
        private static readonly Dictionary<string, TraceFileState> StatesByStateKey =
            new Dictionary<string, TraceFileState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Completed sessions stay here until pruned, so late RecordEvent calls for a finished fix
        /// still reach its file.
        /// </summary>
        private static readonly Dictionary<string, AutofixSessionState> SessionsById =
            new Dictionary<string, AutofixSessionState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once by DisposeAll and never cleared in this class, so every later record call
        /// returns without writing.
        /// </summary>
        private static bool _disposed;

        public static string BeginFix(
            Document document,
            GradingElementPreparationStatus issue,
            string operationName,
            Types.ProcessType processType,
            Dictionary<string, object> metadata = null)
        {
            // Returns null rather than throwing; RecordEvent and the finalize methods ignore a
            // blank id, so a null passed on to them is harmless.
            if (document == null || issue == null)
                return null;

            lock (Gate)
            {
                if (_disposed)
                    return null;

                // Pruning runs only here, so finished sessions are released only when a new fix
                // starts.
                PruneCompletedSessionsUnderLock();
                // Creates the trace file on first use for this drawing and process type; later
                // fixes on the same pair append to that same file.
                var state = GetOrCreateState(document, NormalizeProcessTypeName(processType.ToString()));
                if (state == null)
                    return null;

                var sessionId = Guid.NewGuid().ToString("N");
                var session = new AutofixSessionState
                {
                    SessionId = sessionId,
                    StateKey = state.StateKey,
                    ProcessTypeName = state.ProcessTypeName,
                    Operation = string.IsNullOrWhiteSpace(operationName) ? "autofix" : operationName,
                    IssueId = issue.IssueId,
                    IssueType = issue.LotLineIssueType,
                    LineId = issue.LineId,
                    FlagId = issue.FlagId,
                    Stopwatch = Stopwatch.StartNew()
                };
                SessionsById[sessionId] = session;
                // The start event is always flushed so it reaches disk before the fix work begins.
                WriteEventUnderLock(state, BuildEvent(state, session, "fix_start", "autofix", null, "started", null, metadata), true);
                return sessionId;
            }
        }

        public static void RecordDocumentEvent(
            Document document,
            Types.ProcessType processType,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = true)
        {
            if (document == null || string.IsNullOrWhiteSpace(eventName) || string.IsNullOrWhiteSpace(phaseName))
                return;

            lock (Gate)
            {
                if (_disposed)
                    return;

                // Unlike the scoped variant, this call may create the trace file.
                var state = GetOrCreateState(document, NormalizeProcessTypeName(processType.ToString()));
                if (state == null)
                    return;

                // An exception forces a flush even when the caller passed false.
                WriteEventUnderLock(
                    state,
                    BuildEvent(state, null, eventName, phaseName, durationMs, outcome, exception, metadata),
                    forceFlush || exception != null);
            }
        }

        /// <summary>
        /// Writes only into a trace file that already exists; the document key and process type
        /// name must match what the Document overloads used, the document's Name and the process
        /// type's string form, compared without case.
        /// </summary>
        public static void RecordScopedDocumentEvent(
            string documentKey,
            string processTypeName,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            if (string.IsNullOrWhiteSpace(documentKey) ||
                string.IsNullOrWhiteSpace(processTypeName) ||
                string.IsNullOrWhiteSpace(eventName) ||
                string.IsNullOrWhiteSpace(phaseName))
            {
                return;
            }

            lock (Gate)
            {
                if (_disposed)
                    return;

                var stateKey = BuildStateKey(documentKey, processTypeName);
                // No file is created here, so events for a pair that never went through BeginFix
                // or RecordDocumentEvent are dropped.
                if (!StatesByStateKey.TryGetValue(stateKey, out var state) || state == null)
                    return;

                WriteEventUnderLock(
                    state,
                    BuildEvent(state, null, eventName, phaseName, durationMs, outcome, exception, metadata),
                    forceFlush || exception != null);
            }
        }

        public static void RecordEvent(
            string sessionId,
            string eventName,
            string phaseName,
            long? durationMs = null,
            string outcome = null,
            Exception exception = null,
            Dictionary<string, object> metadata = null,
            bool forceFlush = false)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return;

            lock (Gate)
            {
                if (_disposed)
                    return;

                // Fails both for unknown ids and for sessions already pruned or cleared by
                // DisposeAll.
                if (!TryGetSessionState(sessionId, out var session, out var state))
                    return;

                WriteEventUnderLock(
                    state,
                    BuildEvent(state, session, eventName, phaseName, durationMs, outcome, exception, metadata),
                    forceFlush || exception != null);
            }
        }

        /// <summary>
        /// Writes a fix_end event carrying the total elapsed time; the session stays findable until
        /// it is pruned.
        /// </summary>
        public static void CompleteFix(string sessionId, string outcome, Dictionary<string, object> metadata = null)
        {
            FinalizeFix(sessionId, "fix_end", outcome, null, metadata);
        }

        /// <summary>
        /// Same as CompleteFix but tagged fix_fault, and the event also carries the exception's
        /// type name and message.
        /// </summary>
        public static void FaultFix(string sessionId, Exception exception, string outcome, Dictionary<string, object> metadata = null)
        {
            FinalizeFix(sessionId, "fix_fault", outcome, exception, metadata);
        }

        public static void FlushForDocument(Document document)
        {
            if (document == null)
                return;

            lock (Gate)
            {
                // Compares against the same Name that GetOrCreateState stored, ignoring case, so
                // every process type opened for this drawing is flushed.
                var documentKey = document.Name ?? string.Empty;
                var states = StatesByStateKey.Values
                    .Where(s => string.Equals(s.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var state in states)
                    FlushStateUnderLock(state);
            }
        }

        public static void FlushAll()
        {
            lock (Gate)
            {
                var states = StatesByStateKey.Values.ToList();
                foreach (var state in states)
                    FlushStateUnderLock(state);
            }
        }

        public static void DisposeAll()
        {
            lock (Gate)
            {
                if (_disposed)
                    return;

                _disposed = true;

                foreach (var state in StatesByStateKey.Values)
                {
                    // Flush and dispose errors are swallowed per writer so one failing file does
                    // not stop the rest from closing.
                    try { FlushStateUnderLock(state); } catch { }
                    try { state.Writer?.Dispose(); } catch { }
                }

                // Clearing both maps means any session id handed out earlier no longer resolves.
                StatesByStateKey.Clear();
                SessionsById.Clear();
            }
        }

        private static void FinalizeFix(string sessionId, string eventName, string outcome, Exception exception, Dictionary<string, object> metadata)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return;

            lock (Gate)
            {
                if (_disposed)
                    return;

                if (!TryGetSessionState(sessionId, out var session, out var state))
                    return;

                // Measures from the StartNew in BeginFix to now; this value goes into DurationMs,
                // and BuildEvent reads the running stopwatch again for ElapsedMs.
                var elapsedMs = session.Stopwatch != null ? session.Stopwatch.ElapsedMilliseconds : 0L;
                WriteEventUnderLock(
                    state,
                    BuildEvent(state, session, eventName, "autofix", elapsedMs, outcome, exception, metadata),
                    true);

                // Stamped after the write, so the 30-minute prune window counts from the end of
                // the fix.
                session.CompletedAt = DateTimeOffset.UtcNow;
            }
        }

        /// <summary>
        /// Builds one flat record whose keys become the JSON property names; session fields are
        /// null for document-level events, and Metadata is nested as given under a single key.
        /// </summary>
        private static Dictionary<string, object> BuildEvent(
            TraceFileState state,
            AutofixSessionState session,
            string eventName,
            string phaseName,
            long? durationMs,
            string outcome,
            Exception exception,
            Dictionary<string, object> metadata)
        {
            // ElapsedMs is 0 when there is no session; ProcessType takes the session's copy first,
            // which BeginFix set from the state.
            var traceEvent = new Dictionary<string, object>
            {
                ["Timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
                ["ElapsedMs"] = session?.Stopwatch != null ? session.Stopwatch.ElapsedMilliseconds : 0L,
                ["ProcessId"] = state?.ProcessId ?? 0,
                ["PersistentFileId"] = state?.PersistentFileId,
                ["DrawingId"] = state?.DrawingId,
                ["PluginCorrelationId"] = state?.PluginCorrelationId,
                ["PluginVersion"] = state?.PluginVersion,
                ["ProcessType"] = session?.ProcessTypeName ?? state?.ProcessTypeName,
                ["SessionId"] = session?.SessionId,
                ["IssueId"] = session?.IssueId,
                ["IssueType"] = session?.IssueType,
                ["LineId"] = session?.LineId,
                ["FlagId"] = session?.FlagId,
                ["Operation"] = session?.Operation,
                ["EventName"] = eventName,
                ["Phase"] = phaseName,
                ["DurationMs"] = durationMs,
                ["Outcome"] = outcome,
                ["ExceptionType"] = exception?.GetType().Name,
                ["ExceptionMessage"] = exception?.Message,
                ["Metadata"] = metadata
            };

            return traceEvent;
        }

        private static void WriteEventUnderLock(TraceFileState state, Dictionary<string, object> traceEvent, bool forceFlush)
        {
            // A null writer or event is skipped silently.
            if (state?.Writer == null || traceEvent == null)
                return;

            state.Writer.Write(traceEvent, forceFlush);
        }

        /// <summary>
        /// Both out values are reset to null on failure, including when the session exists but its
        /// trace state has been removed.
        /// </summary>
        private static bool TryGetSessionState(string sessionId, out AutofixSessionState session, out TraceFileState state)
        {
            if (SessionsById.TryGetValue(sessionId, out session) && session != null)
            {
                // A null StateKey is looked up as the empty string because Dictionary throws on a
                // null key.
                if (StatesByStateKey.TryGetValue(session.StateKey ?? string.Empty, out state))
                    return true;
            }

            session = null;
            state = null;
            return false;
        }

        /// <summary>
        /// Looks up the pair first, and only on a miss gathers telemetry identifiers, resolves a
        /// persistent file id and opens a new file.
        /// </summary>
        private static TraceFileState GetOrCreateState(Document document, string processTypeName)
        {
            var documentKey = document?.Name ?? string.Empty;
            // Normalizing an already normalized name changes nothing, so callers that normalized
            // first get the same key.
            var safeProcessType = NormalizeProcessTypeName(processTypeName);
            var stateKey = BuildStateKey(documentKey, safeProcessType);

            if (StatesByStateKey.TryGetValue(stateKey, out var existing))
                return existing;

            var context = PluginTelemetryContextFactory.Create(document);
            var drawingId = GetContextValue(context, "drawing_id");
            var pluginCorrelationId = GetContextValue(context, "plugin_correlation_id") ?? PluginTelemetryCorrelation.ProcessId;
            var pluginVersion = GetContextValue(context, "plugin_version");
            var persistentFileId = PersistentFileIdService.GetPersistentFileId(document);
            // The create call is used only when the plain read returns blank.
            if (string.IsNullOrWhiteSpace(persistentFileId))
                persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);

            // Example: with a blank persistent id and drawing id "D-7" the key is "D-7"; if both
            // are blank it is "unknown_drawing".
            var fileKey = !string.IsNullOrWhiteSpace(persistentFileId)
                ? persistentFileId
                : !string.IsNullOrWhiteSpace(drawingId)
                    ? drawingId
                    : "unknown_drawing";
            // Replaces characters the platform forbids in file names, so "a:b" becomes "a_b".
            fileKey = SanitizeFileName(fileKey);

            var processId = Process.GetCurrentProcess().Id;
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC",
                "Civil3D",
                "Logs",
                "Autofix");
            Directory.CreateDirectory(logDirectory);

            // The name joins the file key, the lowercased process type, the process id and the
            // local start time to the second, for example "abc_grading_4120_" followed by the
            // yyyyMMdd_HHmmss stamp.
            var fileName = $"{fileKey}_{SanitizeFileName(safeProcessType.ToLowerInvariant())}_{processId}_{DateTime.Now:yyyyMMdd_HHmmss}";
            var tracePath = Path.Combine(logDirectory, fileName + ".autofix.ndjson");
            // If opening the file throws, the exception leaves this method before the state is
            // stored, so the next call tries again.
            var writer = new AutofixTraceEventWriter(tracePath);

            var state = new TraceFileState
            {
                StateKey = stateKey,
                DocumentKey = documentKey,
                ProcessTypeName = safeProcessType,
                Writer = writer,
                ProcessId = processId,
                PersistentFileId = persistentFileId,
                DrawingId = drawingId,
                PluginCorrelationId = pluginCorrelationId,
                PluginVersion = pluginVersion
            };

            // Stored only after the writer opened, so every entry in the map has a live writer
            // until DisposeAll.
            StatesByStateKey[stateKey] = state;
            return state;
        }

        private static void FlushStateUnderLock(TraceFileState state)
        {
            if (state?.Writer == null)
                return;

            state.Writer.Flush();
        }

        private static string GetContextValue(Dictionary<string, object> context, string key)
        {
            // Converts any stored value to its string form; a missing key, a null value or a null
            // context all give null.
            if (context != null && !string.IsNullOrWhiteSpace(key) && context.TryGetValue(key, out var value))
                return value?.ToString();

            return null;
        }

        private static string NormalizeProcessTypeName(string processTypeName)
        {
            // Example: "  Grading " becomes "Grading", and null or all spaces become "Unknown".
            return string.IsNullOrWhiteSpace(processTypeName) ? "Unknown" : processTypeName.Trim();
        }

        private static string BuildStateKey(string documentKey, string processTypeName)
        {
            // Example: document "C:\a.dwg" and process "Grading" give "C:\a.dwg|Grading".
            return $"{documentKey ?? string.Empty}|{NormalizeProcessTypeName(processTypeName)}";
        }

        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unknown_drawing";

            var invalid = Path.GetInvalidFileNameChars();
            var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(sanitized) ? "unknown_drawing" : sanitized;
        }

        private static void PruneCompletedSessionsUnderLock()
        {
            // Sessions that were never completed are not removed here, whatever their age.
            var cutoff = DateTimeOffset.UtcNow.AddMinutes(-30);
            var toRemove = SessionsById
                .Where(kvp => kvp.Value?.CompletedAt != null && kvp.Value.CompletedAt.Value < cutoff)
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var sessionId in toRemove)
                SessionsById.Remove(sessionId);
        }

        /// <summary>
        /// Appends one JSON object per line to a single file; it has no lock of its own and relies
        /// on its callers holding Gate.
        /// </summary>
        internal sealed class AutofixTraceEventWriter : IDisposable
        {
            private readonly FileStream _stream;
            private readonly StreamWriter _writer;
            private bool _disposed;

            public AutofixTraceEventWriter(string tracePath)
            {
                if (string.IsNullOrWhiteSpace(tracePath))
                    throw new ArgumentException("Trace path is required.", nameof(tracePath));

                var directory = Path.GetDirectoryName(tracePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // Append mode keeps earlier lines if the path already exists, and ReadWrite
                // sharing lets other readers open the file while it is being written.
                _stream = new FileStream(tracePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // No byte order mark, so the first line parses as plain JSON.
                _writer = new StreamWriter(_stream, new UTF8Encoding(false));
            }

            public void Write(Dictionary<string, object> traceEvent, bool forceFlush)
            {
                if (_disposed || traceEvent == null)
                    return;

                // Formatting.None keeps the whole event on one line, which the newline-delimited
                // format needs.
                var json = JsonConvert.SerializeObject(traceEvent, Formatting.None);
                _writer.WriteLine(json);

                // Without a flush, lines wait in the StreamWriter buffer until a later flush or
                // Dispose.
                if (forceFlush)
                    Flush();
            }

            public void Flush()
            {
                if (_disposed)
                    return;

                _writer.Flush();
                // Passing true asks the operating system to write buffered data through to disk,
                // not only to its file cache.
                _stream.Flush(true);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                // Flush failures are ignored so the handles are still released.
                try { Flush(); } catch { }
                _writer.Dispose();
                _stream.Dispose();
                // Set only after both disposes return, so if one throws, a later Dispose call
                // tries again.
                _disposed = true;
            }
        }
    }
}
