/*
 * Profiles one workflow run. The constructor starts a total stopwatch, picks the log directory and
 * writes a start line to a live log file. Callers then time named operations through disposable
 * scopes and record counts, metrics, capped detail strings and memory snapshots, most of which
 * also leave a breadcrumb line in the live log. Each collection is locked on itself while it is
 * written. Dispose runs once: it writes an end line, then saves a JSON report and a CSV file
 * sharing the live log's base name. Both savers swallow IO, access and security errors, so a
 * failed save never reaches the workflow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// A disposable profiling session for a high-level workflow, emitting a per-operation
    /// elapsed/memory report in JSON and CSV form alongside the normal logging output.
    /// </summary>
    public class WorkflowProfiler : IDisposable
    {
        private readonly string _workflowName;
        private readonly ProcessType _processType;
        private readonly Stopwatch _totalStopwatch;
        /// <summary>
        /// Operations, snapshots, counts, metrics and details each serve as their own lock object
        /// when written, so scopes and recorders on different threads can add entries concurrently.
        /// </summary>
        private readonly List<OperationRecord> _operations;
        private readonly List<MemorySnapshot> _memorySnapshots;
        /// <summary>
        /// Keyed by metric name; recording the same name again overwrites the earlier value, so
        /// only the last count is reported.
        /// </summary>
        private readonly Dictionary<string, int> _counts;
        private readonly Dictionary<string, double> _metrics;

        /// <summary>
        /// Cap on detail entries recorded per category; the cap keeps the report and the
        /// live log readable.
        /// </summary>
        private const int DetailsPerCategoryCap = 25;

        // Serializes appends to the live log file.
        private readonly object _liveLock = new object();

        /// <summary>
        /// Maps each category to its entries, each list holding at most DetailsPerCategoryCap (25)
        /// values in arrival order.
        /// </summary>
        private readonly Dictionary<string, List<string>> _details;
        private readonly string _reportDirectory;
        private readonly string _reportFilePath;
        private readonly string _liveLogPath;
        private readonly Dictionary<string, long> _previousRunTimings;
        private readonly string _previousReportPath;
        /// <summary>
        /// Set by the first Dispose so the end line and both reports are written once.
        /// </summary>
        private bool _disposed;

        public WorkflowProfiler(string workflowName, LORDETEC.Civil3D.Common.Types.ProcessType processType)
        {
            _workflowName = workflowName;
            _processType = processType;
            _totalStopwatch = Stopwatch.StartNew();
            _operations = new List<OperationRecord>();
            _memorySnapshots = new List<MemorySnapshot>();
            _counts = new Dictionary<string, int>();
            _metrics = new Dictionary<string, double>();
            _details = new Dictionary<string, List<string>>();

            string logDir;
            try
            {
                // Any exception from the shared logger setup sends the profiler to its own
                // fallback folder instead of failing the workflow.
                logDir = LoggerInitializer.GetBaseLogDirectory();
            }
            catch (Exception)
            {
                // Fall back to a known-writable AppData location.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // When LocalApplicationData resolves empty, the temp folder becomes the root, with
                // LORDETEC\Civil3D\Logs beneath it.
                logDir = Path.Combine(string.IsNullOrEmpty(appData) ? Path.GetTempPath() : appData,
                                      "LORDETEC", "Civil3D", "Logs");
            }

            _reportDirectory = Path.GetFullPath(logDir);
            // Creates the folder and any missing parents before the first live write; it does
            // nothing when the folder already exists.
            Directory.CreateDirectory(_reportDirectory);

            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The base name is {workflow}_{processType}_{timestamp} with each invalid file-name
            // character replaced, e.g. a workflow named "A:B" yields a name starting "A_B_", so
            // the report paths stay legal.
            var baseFileName = SanitizeFileName($"{_workflowName}_{_processType}_{timestamp}");
            _reportFilePath = Path.Combine(_reportDirectory, baseFileName + ".json");
            // The JSON report and the live log share the base name; the CSV path is later derived
            // from the JSON one.
            _liveLogPath = Path.Combine(_reportDirectory, baseFileName + ".live.log");
            AppendLive($"=== WORKFLOW START {_workflowName} ({_processType}) ===");
        }

        /// <summary>
        /// Appends a timestamped line to the live crash log, which is flushed and closed on
        /// every write so breadcrumbs survive a native crash. Never throws.
        /// </summary>
        private void AppendLive(string line)
        {
            try
            {
                // Serializes appends from scopes and recorders on different threads so lines do
                // not interleave or collide on the open file.
                lock (_liveLock)
                {
                    // AppendAllText opens, appends and closes the file on every call, which is
                    // what makes each breadcrumb durable at once; the prefix carries local time to
                    // the millisecond.
                    File.AppendAllText(_liveLogPath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
                }
            }
            catch
            {
                // crash breadcrumbs are best-effort
            }
        }

        /// <summary>
        /// Records a breadcrumb into the live crash-log file so the last durable line points
        /// at the step that ran before a native crash.
        /// </summary>
        public void Mark(string line) => AppendLive(line);

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "profiling_report";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Replaces characters one for one, so the result keeps the input's length.
                sb.Append(invalidChars.Contains(c) ? '_' : c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Starts timing an operation; dispose the returned scope to record elapsed time and
        /// memory delta for that operation.
        /// </summary>
        public IDisposable StartOperation(string operationName)
        {
            // Timing and the ENTER line begin here, at scope construction, not at the first use of
            // the scope.
            return new OperationScope(this, operationName);
        }

        /// <summary>
        /// Runs the given action as a profiled operation.
        /// </summary>
        public void ProfileOperation(string operationName, Action action)
        {
            // The using block records the operation even when the action throws; a null action
            // records a near-zero operation.
            using (StartOperation(operationName))
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Records an integer count under the given metric name (e.g. object counts per type).
        /// </summary>
        public void RecordCount(string metricName, int count)
        {
            lock (_counts) { _counts[metricName] = count; }
            AppendLive($"COUNT  {metricName}={count}");
        }

        /// <summary>
        /// Records a numeric value under the given metric name.
        /// </summary>
        public void RecordMetric(string metricName, double value)
        {
            lock (_metrics) { _metrics[metricName] = value; }
            // The live line rounds to at most six decimals in the current culture, e.g. 1.23456789
            // logs as 1.234568 under a dot-decimal culture; the stored value keeps full precision
            // for the reports.
            AppendLive($"METRIC {metricName}={value:0.######}");
        }

        /// <summary>
        /// Appends a string value to a category accumulated in the report. Categories serialise
        /// as JSON arrays and as rows in the CSV "Details" section, capped per category.
        /// </summary>
        public void RecordDetail(string category, string value)
        {
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(value))
            {
                // An empty category or value is dropped without a live line.
                return;
            }

            lock (_details)
            {
                if (!_details.TryGetValue(category, out var list))
                {
                    list = new List<string>();
                    _details[category] = list;
                }

                // Once a category holds 25 entries, the 26th and later are dropped silently, with
                // no live line either.
                if (list.Count >= DetailsPerCategoryCap)
                {
                    return;
                }

                list.Add(value);
            }

            // Written outside the details lock so the file append never holds up other recorders.
            AppendLive($"DETAIL {category}: {value}");
        }

        /// <summary>
        /// Captures a snapshot of the current process working set, private memory, and GC generation counts.
        /// </summary>
        public void TakeMemorySnapshot(string snapshotName)
        {
            var process = Process.GetCurrentProcess();
            var snapshot = new MemorySnapshot
            {
                Name = snapshotName,
                Timestamp = DateTime.Now,
                WorkingSet = process.WorkingSet64,
                PrivateMemory = process.PrivateMemorySize64,
                GCGen0 = GC.CollectionCount(0),
                GCGen1 = GC.CollectionCount(1),
                GCGen2 = GC.CollectionCount(2)
            };

            lock (_memorySnapshots)
            {
                _memorySnapshots.Add(snapshot);
            }

            // Working set is shown in whole mebibytes by integer division, e.g. 1,572,864,000
            // bytes logs as 1500MB.
            AppendLive($"MEM    {snapshotName} ws={snapshot.WorkingSet / 1024 / 1024}MB gc2={snapshot.GCGen2}");
        }

        internal void RecordOperation(string operationName, long elapsedMilliseconds, long memoryBefore, long memoryAfter)
        {
            // StartTime is back-computed from the current time minus the elapsed time, so it is an
            // approximation built from two separate clock reads.
            var record = new OperationRecord
            {
                Name = operationName,
                ElapsedMilliseconds = elapsedMilliseconds,
                StartTime = DateTime.Now.AddMilliseconds(-elapsedMilliseconds),
                EndTime = DateTime.Now,
                MemoryBefore = memoryBefore,
                MemoryAfter = memoryAfter
            };

            lock (_operations)
            {
                _operations.Add(record);
            }
        }

        private void SaveReportJson()
        {
            try
            {
                // Stopping here freezes the total used by both reports; the CSV saver's later Stop
                // leaves an already stopped stopwatch as it is.
                _totalStopwatch.Stop();

                // The collections are copied with ToList and ToDictionary into an anonymous
                // object, which Json.NET serializes by property name.
                var report = new
                {
                    WorkflowName = _workflowName,
                    ProcessType = _processType.ToString(),
                    StartTime = DateTime.Now.AddMilliseconds(-_totalStopwatch.ElapsedMilliseconds),
                    EndTime = DateTime.Now,
                    TotalElapsedMilliseconds = _totalStopwatch.ElapsedMilliseconds,
                    Operations = _operations.ToList(),
                    MemorySnapshots = _memorySnapshots.ToList(),
                    Counts = _counts.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                    Metrics = _metrics.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                    Details = _details.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()),
                };

                string jsonContent = JsonConvert.SerializeObject(report, Formatting.Indented);
                File.WriteAllText(_reportFilePath, jsonContent);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }

        /// <summary>
        /// Public, so it can run before Dispose; because it stops the total stopwatch, an early
        /// call also freezes the total that Dispose later reports.
        /// </summary>
        public void SaveReportCsv()
        {
            try
            {
                _totalStopwatch.Stop();
                // Derives the sibling path, e.g. Export_X.json becomes Export_X.csv.
                var csvPath = _reportFilePath.Replace(".json", ".csv");

                var sb = new StringBuilder();
                // Each section starts with its own header row and is separated by a blank line;
                // the operations and memory sections are always written, the others only when
                // non-empty.
                sb.AppendLine("Report Type,Name,Value,Unit");
                sb.AppendLine($"Summary,Workflow Name,{_workflowName},");
                sb.AppendLine($"Summary,Process Type,{_processType},");
                sb.AppendLine($"Summary,Total Elapsed,{_totalStopwatch.ElapsedMilliseconds},ms");
                sb.AppendLine();

                sb.AppendLine("Operations,Operation Name,Elapsed (ms),Memory Before (bytes),Memory After (bytes)");
                foreach (var op in _operations)
                {
                    sb.AppendLine($"Operation,{op.Name},{op.ElapsedMilliseconds},{op.MemoryBefore},{op.MemoryAfter}");
                }
                sb.AppendLine();

                sb.AppendLine("Memory Snapshots,Snapshot Name,Working Set (bytes),Private Memory (bytes),GC Gen0,GC Gen1,GC Gen2");
                foreach (var snap in _memorySnapshots)
                {
                    sb.AppendLine($"Memory,{snap.Name},{snap.WorkingSet},{snap.PrivateMemory},{snap.GCGen0},{snap.GCGen1},{snap.GCGen2}");
                }

                if (_counts.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Counts,Metric Name,Count,");
                    foreach (var kvp in _counts)
                    {
                        sb.AppendLine($"Count,{kvp.Key},{kvp.Value},");
                    }
                }

                if (_metrics.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Metrics,Metric Name,Value,");
                    foreach (var kvp in _metrics)
                    {
                        // Round-trip format with the invariant culture keeps the full double and a
                        // dot decimal separator, unlike the live log line.
                        sb.AppendLine($"Metric,{kvp.Key},{kvp.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)},");
                    }
                }

                if (_details.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Details,Category,Entry,");
                    foreach (var kvp in _details)
                    {
                        foreach (var entry in kvp.Value)
                        {
                            // Entries are wrapped in quotes so a comma inside one stays in a
                            // single cell; category names are written unquoted.
                            sb.AppendLine($"Detail,{kvp.Key},\"{entry}\",");
                        }
                    }
                }

                File.WriteAllText(csvPath, sb.ToString());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The total is read while the stopwatch still runs, so this line can show slightly
            // less than the reports, which stop it just after.
            AppendLive($"=== WORKFLOW END total={_totalStopwatch.ElapsedMilliseconds}ms ===");
            SaveReportJson();
            SaveReportCsv();
        }

        /// <summary>
        /// Serialized by Json.NET through its public properties into the JSON report's Operations
        /// array.
        /// </summary>
        private class OperationRecord
        {
            public string Name { get; set; }
            public long ElapsedMilliseconds { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public long MemoryBefore { get; set; }
            public long MemoryAfter { get; set; }
        }

        private class MemorySnapshot
        {
            public string Name { get; set; }
            public DateTime Timestamp { get; set; }
            public long WorkingSet { get; set; }
            public long PrivateMemory { get; set; }
            public long GCGen0 { get; set; }
            public long GCGen1 { get; set; }
            public long GCGen2 { get; set; }
        }

        private class OperationScope : IDisposable
        {
            private readonly WorkflowProfiler _profiler;
            private readonly string _operationName;
            private readonly Stopwatch _stopwatch;
            private readonly long _memoryBefore;
            private bool _disposed;

            public OperationScope(WorkflowProfiler profiler, string operationName)
            {
                _profiler = profiler;
                _operationName = operationName;
                _stopwatch = Stopwatch.StartNew();
                // GetTotalMemory(false) reads the managed heap estimate without forcing a
                // collection, so a collection during the operation can make the recorded delta
                // negative.
                _memoryBefore = GC.GetTotalMemory(false);
                _profiler.AppendLive($"ENTER  {operationName}");
            }

            public void Dispose()
            {
                // Guards against double disposal so one scope records one operation and one EXIT
                // line.
                if (_disposed) return;
                _disposed = true;

                _stopwatch.Stop();
                var memoryAfter = GC.GetTotalMemory(false);
                _profiler.RecordOperation(_operationName, _stopwatch.ElapsedMilliseconds, _memoryBefore, memoryAfter);
                _profiler.AppendLive($"EXIT   {_operationName}  elapsed={_stopwatch.ElapsedMilliseconds}ms");
            }
        }
    }
}
