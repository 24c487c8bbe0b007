/*
 * Records diagnostic plugin events as single-line JSON entries appended to files through a
 * bounded, asynchronous write queue. RecordCrashBreadcrumb writes to a per-process activity log
 * that rotates by size. When the harness environment variable names a different file, it writes
 * there too. Record writes only to the harness file. Both sanitize their details, build one JSON
 * line with process, thread and document context, and enqueue it. One thread-pool work item at a
 * time drains the queue, while FlushPending drains it on the caller. Failures are swallowed, so
 * callers never see an exception and dropped events leave no trace.
 */
using AcadApplication = Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Writes diagnostic plugin events. Crash breadcrumbs always go to a local activity log;
    /// test-only events are written only when CFB_E2E_PLUGIN_EVENTS_PATH is set.
    /// </summary>
    internal static class Civil3dE2EEventSink
    {
        /// <summary>
        /// Read on every call rather than cached, so setting or clearing the variable mid-session
        /// takes effect for the next event.
        /// </summary>
        private const string EventsPathEnvironmentVariable = "CFB_E2E_PLUGIN_EVENTS_PATH";
        /// <summary>
        /// Rotation threshold of 2 MiB (2,097,152 bytes); only writes queued with rotate set check
        /// it.
        /// </summary>
        private const long MaxCrashBreadcrumbBytes = 2L * 1024L * 1024L;
        /// <summary>
        /// Cap on queued, unwritten lines; once reached, new lines are dropped rather than older
        /// ones.
        /// </summary>
        private const int MaxPendingWrites = 512;
        /// <summary>
        /// Limits kept top-level details and also the properties examined per JSON object in a
        /// snapshot.
        /// </summary>
        private const int MaxBreadcrumbDetails = 32;
        private const int MaxBreadcrumbCollectionItems = 64;
        /// <summary>
        /// Tokens deeper than this are rejected; the root is depth 0, so seven levels (0 through 6)
        /// survive.
        /// </summary>
        private const int MaxBreadcrumbJsonDepth = 6;
        /// <summary>
        /// Budget shared across a whole snapshot tree through a ref counter; every token visited
        /// counts, including ones later rejected.
        /// </summary>
        private const int MaxBreadcrumbJsonNodes = 256;
        /// <summary>
        /// Strings and JSON property names longer than this are cut to their first 256 characters,
        /// e.g. a 300-character value keeps 256.
        /// </summary>
        private const int MaxBreadcrumbStringLength = 256;
        /// <summary>
        /// Serializes folder creation, rotation and appends across threads in this process,
        /// including a FlushPending drain running alongside the thread-pool drain.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly ConcurrentQueue<PendingWrite> PendingWrites = new ConcurrentQueue<PendingWrite>();
        /// <summary>
        /// Started when the class is initialized, so elapsedMs in each line counts from that point,
        /// not from process start.
        /// </summary>
        private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();
        /// <summary>
        /// Generated once per load in "N" format (32 hex digits, no hyphens), so lines from
        /// different runs stay distinguishable even if a process ID repeats.
        /// </summary>
        private static readonly string ProcessSessionId = Guid.NewGuid().ToString("N");
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Counts queued lines for the cap; incremented before enqueue and decremented on dequeue,
        /// so it can briefly differ from the real queue length.
        /// </summary>
        private static int _pendingWriteCount;
        /// <summary>
        /// Holds 0 or 1 and is set by compare-exchange, so at most one drain work item is queued or
        /// running.
        /// </summary>
        private static int _flushScheduled;

        /// <summary>
        /// One file per process ID under the user's local application data folder, e.g. process
        /// 1234 writes plugin-events-1234.jsonl in LORDETEC\Civil3D\Activity.
        /// </summary>
        internal static string GetCrashBreadcrumbPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC",
                "Civil3D",
                "Activity",
                "plugin-events-" + ProcessId + ".jsonl");
        }

        internal static void RecordCrashBreadcrumb(
            string eventName,
            IDictionary<string, object> details = null,
            string documentName = null)
        {
            try
            {
                // Sanitized once and shared by both lines; JSON snapshots are allowed here only
                // under the two keys named in SanitizeDetails.
                IDictionary<string, object> safeDetails = SanitizeBreadcrumbDetails(details);
                string defaultPath = GetCrashBreadcrumbPath();
                // Only the activity log rotates; the harness file grows without limit.
                EnqueueWrite(defaultPath, BuildLine(eventName, safeDetails, documentName), rotate: true);

                string harnessPath = Environment.GetEnvironmentVariable(EventsPathEnvironmentVariable);
                // The case-insensitive comparison keeps the same event from being written twice
                // when the harness variable points at the activity log itself.
                if (!string.IsNullOrWhiteSpace(harnessPath)
                    && !string.Equals(harnessPath, defaultPath, StringComparison.OrdinalIgnoreCase))
                {
                    // BuildLine runs again, so this line gets its own timestamp and elapsed time,
                    // which can differ slightly from the activity log line.
                    EnqueueWrite(harnessPath, BuildLine(eventName, safeDetails, documentName), rotate: false);
                }
            }
            catch
            {
                // Diagnostic breadcrumbs must never affect the instrumented workflow.
            }
        }

        public static void Record(
            string eventName,
            AcadApplication.Document document = null,
            IDictionary<string, object> properties = null,
            string documentName = null)
        {
            try
            {
                string path = Environment.GetEnvironmentVariable(EventsPathEnvironmentVariable);
                // Without the harness variable the event is discarded before any sanitizing or
                // serializing work.
                if (string.IsNullOrWhiteSpace(path)) return;

                string docName = ResolveDocumentName(documentName, document);
                // Unlike breadcrumbs, event details may carry any JToken value as a bounded
                // snapshot.
                IDictionary<string, object> safeDetails = SanitizeEventDetails(properties);
                EnqueueWrite(path, BuildLine(eventName, safeDetails, docName), rotate: false);
            }
            catch
            {
                // Diagnostic events must never affect normal plugin execution.
            }
        }

        /// <summary>
        /// Drains the queue on the calling thread, returning once the queue is empty; it can
        /// overlap a background drain, and each line is still written once because each dequeue
        /// hands an item to one drainer only.
        /// </summary>
        internal static void FlushPending()
        {
            FlushQueuedWrites();
        }

        /// <summary>
        /// An explicit non-blank name wins; otherwise the document's name, or an empty string when
        /// the document is null, disposed or throws on access.
        /// </summary>
        private static string ResolveDocumentName(string documentName, AcadApplication.Document document = null)
        {
            if (!string.IsNullOrWhiteSpace(documentName)) return documentName;

            try
            {
                if (document == null || document.IsDisposed) return string.Empty;
                return document.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static IDictionary<string, object> SanitizeBreadcrumbDetails(IDictionary<string, object> details)
        {
            return SanitizeDetails(details, allowEventSnapshots: false);
        }

        private static IDictionary<string, object> SanitizeEventDetails(IDictionary<string, object> details)
        {
            return SanitizeDetails(details, allowEventSnapshots: true);
        }

        /// <summary>
        /// Copies details into a new dictionary, keeping simple values as they are or truncated,
        /// and JToken values only as bounded copies. A key is counted only when its value is kept,
        /// so at most 32 entries survive, and a rejected value leaves no key at all. Null input
        /// yields an empty dictionary.
        /// </summary>
        private static IDictionary<string, object> SanitizeDetails(
            IDictionary<string, object> details,
            bool allowEventSnapshots)
        {
            Dictionary<string, object> safeDetails = new Dictionary<string, object>();
            if (details == null) return safeDetails;

            int count = 0;
            foreach (KeyValuePair<string, object> detail in details)
            {
                if (count >= MaxBreadcrumbDetails) break;
                if (string.IsNullOrWhiteSpace(detail.Key)) break;

                object safeValue;
                if (TryGetSafeDetailValue(detail.Value, out safeValue))
                {
                    safeDetails[detail.Key] = safeValue;
                    count++;
                    continue;
                }

                // Breadcrumbs accept a JToken only under the exact keys "integrityEvidence" and
                // "verification"; other unsupported values, such as arbitrary objects, are
                // dropped.
                if (allowEventSnapshots
                    || string.Equals(detail.Key, "integrityEvidence", StringComparison.Ordinal)
                    || string.Equals(detail.Key, "verification", StringComparison.Ordinal))
                {
                    JToken safeToken;
                    if (TryGetSafeEventSnapshot(detail.Value, out safeToken))
                    {
                        safeDetails[detail.Key] = safeToken;
                        count++;
                    }
                }
            }

            return safeDetails;
        }

        /// <summary>
        /// Only JToken values qualify, and each snapshot starts with a fresh node budget of 256.
        /// </summary>
        private static bool TryGetSafeEventSnapshot(object value, out JToken safeToken)
        {
            safeToken = null;
            if (!(value is JToken token)) return false;

            int nodeCount = 0;
            return TryGetSafeJsonToken(token, 0, ref nodeCount, out safeToken);
        }

        /// <summary>
        /// Returns true with the value to log when it is null, a string (truncated), a listed
        /// primitive, a finite float or double, or a sequence of strings. Anything else returns
        /// false, including char, boxed enum values, NaN and infinities.
        /// </summary>
        private static bool TryGetSafeDetailValue(object value, out object safeValue)
        {
            safeValue = null;
            if (value == null) return true;

            if (value is string stringValue)
            {
                safeValue = stringValue.Length <= MaxBreadcrumbStringLength
                    ? stringValue
                    : stringValue.Substring(0, MaxBreadcrumbStringLength);
                return true;
            }

            if (value is bool
                || value is byte
                || value is sbyte
                || value is short
                || value is ushort
                || value is int
                || value is uint
                || value is long
                || value is ulong
                || value is decimal
                || value is DateTime
                || value is DateTimeOffset
                || value is Guid)
            {
                safeValue = value;
                return true;
            }

            // NaN and infinity fail this test and fall through to the final false, so such details
            // are dropped.
            if (value is float floatValue && !float.IsNaN(floatValue) && !float.IsInfinity(floatValue))
            {
                safeValue = floatValue;
                return true;
            }

            if (value is double doubleValue && !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue))
            {
                safeValue = doubleValue;
                return true;
            }

            // Any string sequence, such as a list or array, is copied up to 64 items, with null
            // items kept as null; if enumeration throws, the whole value is rejected.
            if (value is IEnumerable<string> strings)
            {
                List<string> safeStrings = new List<string>();
                try
                {
                    foreach (string item in strings)
                    {
                        if (safeStrings.Count >= MaxBreadcrumbCollectionItems) break;
                        object safeItem;
                        if (TryGetSafeDetailValue(item, out safeItem))
                            safeStrings.Add((string)safeItem);
                    }
                }
                catch
                {
                    return false;
                }

                safeValue = safeStrings;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Recursively builds a bounded copy of a JSON tree. Returns false for null, for tokens
        /// past depth 6 or beyond the node budget, for leaves TryGetSafeDetailValue rejects, and
        /// for kinds other than values, objects and arrays. A rejected child is left out while its
        /// parent is kept. Example: an array of 100 numbers keeps its first 64, each costing one
        /// node.
        /// </summary>
        private static bool TryGetSafeJsonToken(JToken token, int depth, ref int nodeCount, out JToken safeToken)
        {
            safeToken = null;
            if (token == null || depth > MaxBreadcrumbJsonDepth || nodeCount >= MaxBreadcrumbJsonNodes) return false;
            // Counted before the type check, so rejected tokens still use up the budget.
            nodeCount++;

            if (token is JValue value)
            {
                object safeValue;
                if (!TryGetSafeDetailValue(value.Value, out safeValue)) return false;
                // A null leaf becomes an explicit JSON null.
                JValue safeValueToken = safeValue == null ? JValue.CreateNull() : new JValue(safeValue);
                safeToken = safeValueToken;
                return true;
            }

            if (token is JObject obj)
            {
                JObject safeObject = new JObject();
                int propertyCount = 0;
                try
                {
                    foreach (JProperty property in obj.Properties())
                    {
                        // The first 32 properties are examined whether kept or not, so blank-named
                        // or rejected ones still use up slots.
                        if (propertyCount >= MaxBreadcrumbDetails) break;
                        propertyCount++;

                        if (string.IsNullOrWhiteSpace(property.Name)) continue;
                        // Two long names sharing their first 256 characters map to one key, and
                        // the later value overwrites the earlier one.
                        string safeName = property.Name.Length <= MaxBreadcrumbStringLength
                            ? property.Name
                            : property.Name.Substring(0, MaxBreadcrumbStringLength);
                        JToken safeChild;
                        if (TryGetSafeJsonToken(property.Value, depth + 1, ref nodeCount, out safeChild))
                            safeObject[safeName] = safeChild;
                    }
                }
                catch
                {
                    return false;
                }
                safeToken = safeObject;
                return true;
            }

            if (token is JArray array)
            {
                JArray safeArray = new JArray();
                int childCount = 0;
                try
                {
                    foreach (JToken child in array)
                    {
                        // Counted before recursion, so rejected elements still use up the 64
                        // slots.
                        if (childCount >= MaxBreadcrumbCollectionItems) break;
                        childCount++;

                        JToken safeChild;
                        if (TryGetSafeJsonToken(child, depth + 1, ref nodeCount, out safeChild))
                            safeArray.Add(safeChild);
                    }
                }
                catch
                {
                    return false;
                }
                safeToken = safeArray;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serializes one event as a single JSON line ending in a newline, giving a JSON Lines
        /// file. Details are added after the fixed fields, so a detail key such as "event" or
        /// "document" replaces that field. A serialization failure yields an empty string, which
        /// EnqueueWrite discards.
        /// </summary>
        private static string BuildLine(
            string eventName,
            IDictionary<string, object> details,
            string documentName)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "timestampUtc", DateTime.UtcNow.ToString("o") },
                { "elapsedMs", ProcessClock.ElapsedMilliseconds },
                { "event", eventName ?? string.Empty },
                { "processSessionId", ProcessSessionId },
                { "processId", ProcessId },
                { "managedThreadId", Thread.CurrentThread.ManagedThreadId },
                { "document", documentName ?? string.Empty },
            };

            if (details != null)
            {
                foreach (KeyValuePair<string, object> detail in details)
                {
                    if (!string.IsNullOrWhiteSpace(detail.Key))
                        payload[detail.Key] = detail.Value;
                }
            }

            try
            {
                return JsonConvert.SerializeObject(payload) + Environment.NewLine;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Queues a line unless the path or line is blank or the cap is reached. The counter is
        /// incremented first and rolled back on overflow, so concurrent callers cannot jointly
        /// exceed 512; e.g. a 513th pending line is dropped until a drain lowers the count.
        /// </summary>
        private static void EnqueueWrite(string path, string line, bool rotate)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(line)) return;

            try
            {
                if (Interlocked.Increment(ref _pendingWriteCount) > MaxPendingWrites)
                {
                    Interlocked.Decrement(ref _pendingWriteCount);
                    return;
                }

                PendingWrites.Enqueue(new PendingWrite
                {
                    Path = path,
                    Line = line,
                    Rotate = rotate,
                });
                ScheduleFlush();
            }
            catch
            {
                // Undoes the reservation when queueing fails, so the cap is not permanently
                // reduced.
                Interlocked.Decrement(ref _pendingWriteCount);
            }
        }

        private static void ScheduleFlush()
        {
            // Only the caller that moves the flag from 0 to 1 queues a work item; everyone else
            // relies on that drain.
            if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) != 0) return;

            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        FlushQueuedWrites();
                    }
                    finally
                    {
                        // Clearing the flag before rechecking the count catches lines queued after
                        // the drain loop ended. Their ScheduleFlush saw the flag still set and
                        // returned, so without this recheck they would wait for the next event.
                        Interlocked.Exchange(ref _flushScheduled, 0);
                        if (Volatile.Read(ref _pendingWriteCount) > 0)
                            ScheduleFlush();
                    }
                });
            }
            catch
            {
                // If the work item cannot be queued, the flag is cleared so the next enqueue
                // retries; queued lines wait until then or until FlushPending.
                Interlocked.Exchange(ref _flushScheduled, 0);
            }
        }

        /// <summary>
        /// Dequeues until empty, decrementing the counter for each line before writing it, so the
        /// cap frees up as lines leave the queue.
        /// </summary>
        private static void FlushQueuedWrites()
        {
            while (PendingWrites.TryDequeue(out PendingWrite pending))
            {
                Interlocked.Decrement(ref _pendingWriteCount);
                WriteLine(pending);
            }
        }

        /// <summary>
        /// Writes one line under FileLock, creating the folder if needed. For rotating writes, a
        /// file already at or above 2 MiB is moved to "&lt;path&gt;.previous", replacing any
        /// earlier one, and the line starts a new file. The size check precedes the append, so the
        /// live file can exceed the limit by one line. Any I/O error drops only this line.
        /// </summary>
        private static void WriteLine(PendingWrite write)
        {
            try
            {
                lock (FileLock)
                {
                    string directory = Path.GetDirectoryName(write.Path);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    if (write.Rotate && File.Exists(write.Path))
                    {
                        FileInfo info = new FileInfo(write.Path);
                        if (info.Length >= MaxCrashBreadcrumbBytes)
                        {
                            string rotatedPath = write.Path + ".previous";
                            if (File.Exists(rotatedPath))
                                File.Delete(rotatedPath);

                            File.Move(write.Path, rotatedPath);
                        }
                    }

                    File.AppendAllText(write.Path, write.Line);
                }
            }
            catch (Exception)
            {
                // Diagnostics stay asynchronous and best-effort.
            }
        }

        private sealed class PendingWrite
        {
            internal string Path { get; set; }
            internal string Line { get; set; }
            internal bool Rotate { get; set; }
        }
    }
}
