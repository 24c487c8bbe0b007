/*
 * Times one workflow run and collects, in memory, per-operation durations with GC heap sizes,
 * process memory snapshots, counts, metrics and capped detail samples, while echoing each event at
 * once as a timestamped line in a live log. The constructor picks the report folder and derives
 * both file names from the workflow name, process type and local time. StartOperation hands back a
 * scope whose Dispose passes its elapsed time and memory readings to RecordOperation. Dispose,
 * once only, writes an end line and then the JSON report and a CSV beside it. Each collection is
 * locked on itself by its writers, and live-log appends are serialized on _liveLock.
 */
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Loggers
{
    /// <summary>
    /// Profiling helper for diagnosing performance bottlenecks in workflows
    /// </summary>
    public class WorkflowProfiler : IDisposable
    {
        private readonly string _workflowName;
        private readonly ProcessType _processType;
        private readonly Stopwatch _totalStopwatch;
        private readonly List<OperationRecord> _operations;
        private readonly List<MemorySnapshot> _memorySnapshots;
        /// <summary>
        /// Keyed by metric name; a later RecordCount for the same name overwrites the earlier value
        /// rather than adding to it.
        /// </summary>
        private readonly Dictionary<string, int> _counts;
        /// <summary>
        /// Same last-value-wins rule as _counts, for fractional values.
        /// </summary>
        private readonly Dictionary<string, double> _metrics;
        private readonly Dictionary<string, List<string>> _details;
        private readonly string _reportDirectory;
        private readonly string _reportFilePath;
        // Live, line-flushed transcript of the run. The JSON/CSV report is only
        // written from Dispose(), so a run that hangs or is cleared before Dispose
        // executes leaves no report at all — the live log keeps reaching disk, so a
        // hung phase is still identifiable from the last line written.
        private readonly string _liveLogPath;
        private readonly object _liveLock = new object();
        private bool _disposed;

        // Each category keeps a bounded sample.
        private const int DetailsPerCategoryCap = 25;

        private readonly Dictionary<string, long> _previousRunTimings;
        private readonly string _previousReportPath;

        public WorkflowProfiler(string workflowName, ProcessType processType)
        {
            _workflowName = workflowName;
            _processType = processType;
            _totalStopwatch = Stopwatch.StartNew();
            _operations = new List<OperationRecord>();
            _memorySnapshots = new List<MemorySnapshot>();
            _counts = new Dictionary<string, int>();
            _metrics = new Dictionary<string, double>();
            _details = new Dictionary<string, List<string>>();

            // Use LoggerInitializer's log directory, then fall back to the
            // LocalApplicationData root, so profiling a single workflow alongside
            // its regular log lands in the same folder.
            string configuredReportDir;
            // If the configured directory cannot be obtained, reports go under
            // LocalApplicationData\LORDETEC\Civil3D\Logs, or under the temp path when
            // LocalApplicationData is empty.
            try
            {
                configuredReportDir = LoggerInitializer.GetBaseLogDirectory();
            }
            catch (Exception)
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                configuredReportDir = Path.Combine(
                    string.IsNullOrEmpty(localAppData) ? Path.GetTempPath() : localAppData,
                    "LORDETEC", "Civil3D", "Logs");
            }
            _reportDirectory = Path.GetFullPath(configuredReportDir);
            // Not inside a try: a failure to create the folder propagates out of the constructor,
            // unlike every later write.
            Directory.CreateDirectory(_reportDirectory);

            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Characters invalid in file names become underscores, so workflow "Pipe/Check" gives
            // a base name starting "Pipe_Check_" followed by the process type and the
            // yyyyMMdd_HHmmss stamp.
            string baseName = SanitizeFileName($"{_workflowName}_{_processType}_{timestamp}");
            _reportFilePath = Path.Combine(_reportDirectory, baseName + ".json");
            // JSON, CSV and live log share one base name, so one run's files sort together; the
            // CSV name is later derived from the JSON path.
            _liveLogPath = Path.Combine(_reportDirectory, baseName + ".live.log");
            AppendLive($"=== WORKFLOW START {_workflowName} ({_processType}) ===");
        }

        private void AppendLive(string line)
        {
            try
            {
                lock (_liveLock)
                {
                    // Each line is appended and the file closed before returning, and the lock
                    // keeps lines from concurrent calls on one profiler from interleaving.
                    File.AppendAllText(_liveLogPath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] {line}" + Environment.NewLine);
                }
            }
            catch
            {
                // Diagnostics must never break an export.
            }
        }

        /// <summary>Write a single marker line into the live log.</summary>
        public void Mark(string line)
        {
            AppendLive(line);
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "profiling_report";

            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Start timing an operation
        /// </summary>
        public IDisposable StartOperation(string operationName)
        {
            // Timing and the ENTER line start here; nothing is recorded until the returned scope
            // is disposed.
            return new OperationScope(this, operationName);
        }

        /// <summary>
        /// Profile a specific code block
        /// </summary>
        public void ProfileOperation(string operationName, Action action)
        {
            using (StartOperation(operationName))
            {
                // The using block disposes the scope even when the action throws, so a failed
                // block is still timed and logged; a null action records a near-zero operation.
                action?.Invoke();
            }
        }

        /// <summary>
        /// Record a count-based metric (e.g., field counts, item counts)
        /// </summary>
        public void RecordCount(string metricName, int count)
        {
            lock (_counts)
            {
                _counts[metricName] = count;
            }
            AppendLive($"COUNT  {metricName}={count}");
        }

        /// <summary>
        /// Record a numeric metric (e.g., memory usage, accuracy)
        /// </summary>
        public void RecordMetric(string metricName, double value)
        {
            lock (_metrics)
            {
                _metrics[metricName] = value;
            }
            // The live line rounds to six decimals in the current culture, e.g. 3.14159265 shows
            // as 3.141593, while the stored value keeps full precision.
            AppendLive($"METRIC {metricName}={value:0.######}");
        }

        /// <summary>
        /// Record a free-form diagnostic line (identifiers, statuses) collected
        /// during the run. At most <see cref="DetailsPerCategoryCap"/> entries are
        /// stored per category; sampled output cannot prove how many items failed
        /// unless the total count is recorded too.
        /// </summary>
        public void RecordDetail(string category, string value)
        {
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(value)) return;
            lock (_details)
            {
                if (!_details.TryGetValue(category, out List<string> entries))
                {
                    entries = new List<string>();
                    _details[category] = entries;
                }
                // Once a category holds 25 entries, further values are dropped and also skip the
                // live log, so the live log shows the same sample as the report.
                if (entries.Count >= DetailsPerCategoryCap) return;
                entries.Add(value);
            }
            AppendLive($"DETAIL {category}: {value}");
        }

        /// <summary>
        /// Take memory snapshot at current point
        /// </summary>
        public void TakeMemorySnapshot(string snapshotName)
        {
            // The GC collection counts taken below are cumulative for the process, so only the
            // difference between two snapshots says how many collections happened between them.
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
            // Working set is shown in whole megabytes by integer division, e.g. 1,610,612,736
            // bytes prints as 1536MB.
            AppendLive($"MEM    {snapshotName} ws={snapshot.WorkingSet / (1024 * 1024)}MB gc2={snapshot.GCGen2}");
        }

        internal void RecordOperation(string operationName, long elapsedMilliseconds, long memoryBefore, long memoryAfter)
        {
            // StartTime is back-computed from the current time minus the measured duration, so it
            // is approximate and the two DateTime.Now reads can differ slightly.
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

        /// <summary>
        /// Save profiling report to JSON
        /// </summary>
        private void SaveReportJson()
        {
            try
            {
                // Stopping here freezes the total used by this report; the CSV calls Stop again,
                // which has no further effect, so both reports show the same total.
                _totalStopwatch.Stop();

                // The anonymous object fixes the JSON property names; ToList and ToDictionary copy
                // the collections at this moment.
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
                    Details = _details.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList())
                };

                string json = JsonConvert.SerializeObject(report, Formatting.Indented);
                // Overwrites any file of the same name; a second run in the same second with the
                // same name and type therefore replaces the report.
                File.WriteAllText(_reportFilePath, json);
            }
            catch (Exception ex) when (
                // Expected: disk space, access denied, file locked
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException)
            {
                // Fail silently - profiling should never break the main workflow
            }
            // Program bugs (NullReferenceException, etc.) are NOT caught - they propagate normally
        }

        /// <summary>
        /// Save profiling report to CSV
        /// </summary>
        public void SaveReportCsv()
        {
            try
            {
                _totalStopwatch.Stop();

                // The CSV sits beside the JSON report with the same base name.
                string csvPath = _reportFilePath.Replace(".json", ".csv");
                var sb = new StringBuilder();

                // Header
                sb.AppendLine("Report Type,Name,Value,Unit");

                // Summary
                sb.AppendLine($"Summary,Workflow Name,{_workflowName},");
                sb.AppendLine($"Summary,Process Type,{_processType},");
                sb.AppendLine($"Summary,Total Elapsed,{_totalStopwatch.ElapsedMilliseconds},ms");
                sb.AppendLine();

                // Operations
                sb.AppendLine("Operations,Operation Name,Elapsed (ms),Memory Before (bytes),Memory After (bytes)");
                foreach (var op in _operations)
                {
                    sb.AppendLine($"Operation,{op.Name},{op.ElapsedMilliseconds},{op.MemoryBefore},{op.MemoryAfter}");
                }
                sb.AppendLine();

                // Memory Snapshots
                sb.AppendLine("Memory Snapshots,Snapshot Name,Working Set (bytes),Private Memory (bytes),GC Gen0,GC Gen1,GC Gen2");
                // This section header is written even when no snapshots exist, whereas counts,
                // metrics and details appear only when non-empty.
                foreach (var snapshot in _memorySnapshots)
                {
                    sb.AppendLine($"Memory,{snapshot.Name},{snapshot.WorkingSet},{snapshot.PrivateMemory},{snapshot.GCGen0},{snapshot.GCGen1},{snapshot.GCGen2}");
                }

                // Counts
                if (_counts.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Counts,Metric Name,Count,");
                    foreach (var kvp in _counts)
                    {
                        sb.AppendLine($"Count,{kvp.Key},{kvp.Value},");
                    }
                }

                // Metrics
                if (_metrics.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Metrics,Metric Name,Value,");
                    foreach (var kvp in _metrics)
                    {
                        // The "R" format with invariant culture keeps the exact double, e.g. 0.1
                        // stays "0.1" and never uses a comma decimal separator, unlike the rounded
                        // live-log line.
                        sb.AppendLine($"Metric,{kvp.Key},{kvp.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)},");
                    }
                }

                if (_details.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Details,Category,Entry,");
                    foreach (var category in _details)
                    {
                        foreach (string entry in category.Value)
                        {
                            // Detail entries are wrapped in double quotes; other CSV fields are
                            // written as they are.
                            sb.AppendLine($"Detail,{category.Key},\"{entry}\",");
                        }
                    }
                }

                File.WriteAllText(csvPath, sb.ToString());
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException)
            {
                // Fail silently
            }
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the end line and reports are written at most once.
            if (_disposed) return;
            _disposed = true;

            // This total is read before SaveReportJson stops the stopwatch, so it can be slightly
            // below the total in the reports.
            AppendLive($"=== WORKFLOW END total={_totalStopwatch.ElapsedMilliseconds}ms ===");
            // JSON is written before CSV; an exception other than the I/O and security ones
            // escapes SaveReportJson, skips the CSV and leaves the profiler marked disposed.
            SaveReportJson();
            SaveReportCsv();
        }

        /// <summary>
        /// Serialized into the JSON report through its public properties.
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
            /// <summary>
            /// Cumulative collection counts per generation at snapshot time, not counts since the
            /// previous snapshot.
            /// </summary>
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
            /// <summary>
            /// Guards against a second Dispose recording the same operation twice.
            /// </summary>
            private bool _disposed;

            public OperationScope(WorkflowProfiler profiler, string operationName)
            {
                _profiler = profiler;
                _operationName = operationName;
                _stopwatch = Stopwatch.StartNew();
                // GetTotalMemory(false) does not force a collection, so the difference from the
                // later reading includes uncollected garbage and can be negative if a collection
                // ran in between.
                _memoryBefore = GC.GetTotalMemory(false);
                _profiler.AppendLive("ENTER  " + operationName);
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;

                _stopwatch.Stop();
                long memoryAfter = GC.GetTotalMemory(false);

                // The operation is stored before the EXIT line is appended, so a report never
                // lacks an operation that the live log shows as finished.
                _profiler.RecordOperation(_operationName, _stopwatch.ElapsedMilliseconds, _memoryBefore, memoryAfter);
                _profiler.AppendLive($"EXIT   {_operationName}  elapsed={_stopwatch.ElapsedMilliseconds}ms");
            }
        }
    }
}
