/*
 * Writes a zip support bundle. It holds context JSON entries, then the project file, the session's
 * activity file, the last-run record when it correlates with the session, per-process event logs,
 * session logs and caller-supplied extras, and finally an evidence manifest listing every included
 * and omitted file with a reason. Files share a 25 MiB budget of source file length, tracked by
 * ref through each add. A file that would exceed the budget is omitted whole, and extras can opt
 * out of the budget. File access failures are recorded as omissions instead of aborting the
 * bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Configuration
{
    internal static class SupportBundleFactory
    {
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes, measured as uncompressed source length, not
        /// compressed entry size.
        /// </summary>
        private const long DiagnosticBudgetBytes = 25L * 1024L * 1024L;

        internal static string Create(string destinationPath, JObject reportContext, PluginSessionSnapshot activity, DateTime sessionEndUtc, IEnumerable<SupportBundleFile> extraFiles = null, JObject crashContext = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            // ZipArchiveMode.Create opens the file as new and fails when it already exists, so an
            // earlier bundle at this path is removed first.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            var included = new JArray();
            var omitted = new JArray();
            long diagnosticBytes = 0;
            // The using declaration disposes the archive when the method returns, after the
            // manifest is written, which is when the zip is finalized on disk.
            using var archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
            // JSON entries written directly are not counted against the budget.
            WriteJsonEntry(archive, "report-context.json", reportContext ?? new JObject());
            if (crashContext != null)
                WriteJsonEntry(archive, "crash-context.json", crashContext);
            string projectJsonPath = reportContext?["processing_context"]?["project_json_path"]?.Value<string>();
            // Without a project path AddFile returns without an omission entry.
            AddFile(archive, projectJsonPath, "project-data/" + Path.GetFileName(projectJsonPath), ref diagnosticBytes, included, omitted);
            string activityPath = activity != null && activity.ProcessId > 0
                ? PluginActivityTracker.GetActivityFilePath(activity.ProcessId)
                : PluginActivityTracker.GetActivityFilePath();
            AddFile(archive, activityPath, "activity/plugin-session.json", ref diagnosticBytes, included, omitted);

            string lastRun = TestReportContextStore.GetLastRunContextPath();
            // The last-run record is included only when it correlates with this session. An
            // existing but unrelated record is listed as omitted, and an absent one is not listed.
            if (TestReportContextStore.IsCorrelatedWithActivity(TestReportContextStore.ReadLastRunPayload(lastRun), activity))
                AddFile(archive, lastRun, "activity/last-test-run-context.json", ref diagnosticBytes, included, omitted);
            else if (File.Exists(lastRun))
                omitted.Add(Describe(lastRun, "activity/last-test-run-context.json", "activity-correlation-mismatch"));

            if (activity != null && activity.ProcessId > 0)
            {
                string file = DesktopHostPaths.CombineUnder(DesktopHostPaths.GetActivityDirectoryPath(), "plugin-events-" + activity.ProcessId + ".jsonl");
                // The .previous file is added first, so it claims budget before the current event
                // file.
                AddFile(archive, file + ".previous", "activity/" + Path.GetFileName(file) + ".previous", ref diagnosticBytes, included, omitted);
                AddFile(archive, file, "activity/" + Path.GetFileName(file), ref diagnosticBytes, included, omitted);
            }

            // Session logs are added before extras, so extras only get the budget that remains
            // unless they ignore it.
            AddSessionLogs(archive, activity, sessionEndUtc, ref diagnosticBytes, included, omitted);
            foreach (SupportBundleFile file in extraFiles ?? Enumerable.Empty<SupportBundleFile>())
                AddFile(archive, file.Path, file.ArchiveName, ref diagnosticBytes, included, omitted, file.IgnoreDiagnosticBudget);
            // The manifest is written last so the included and omitted lists hold every decision.
            // The activity's project id takes precedence over the report context's.
            WriteJsonEntry(archive, "evidence-manifest.json", new JObject
            {
                ["created_utc"] = DateTime.UtcNow,
                ["session_started_utc"] = activity != null && activity.SessionStartedUtc != default ? activity.SessionStartedUtc : (DateTime?)null,
                ["session_ended_utc"] = sessionEndUtc,
                ["process_session_id"] = activity?.ProcessSessionId,
                ["run_id"] = activity?.RunId,
                ["drawing"] = activity?.DrawingName,
                ["operation"] = activity?.Operation,
                ["project_id"] = activity?.ProjectId ?? reportContext?["processing_context"]?["project_id"]?.Value<string>(),
                ["included"] = included,
                ["omitted"] = omitted,
            });
            return destinationPath;
        }

        private static void AddSessionLogs(ZipArchive archive, PluginSessionSnapshot activity, DateTime sessionEndUtc, ref long diagnosticBytes, JArray included, JArray omitted)
        {
            // With no activity the window starts ten minutes before the end, so an end of 12:00
            // gives 11:50. An activity whose start is default gives DateTime.MinValue, which
            // admits every file up to the end.
            DateTime startUtc = activity?.SessionStartedUtc ?? sessionEndUtc.Subtract(TimeSpan.FromMinutes(10));
            // Logs with recorded offsets are excluded from both directory scans below so they are
            // not added twice. Matching is by exact path string, ignoring case.
            HashSet<string> offsetPaths = new HashSet<string>(activity?.LogStartOffsets?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, long> offset in activity?.LogStartOffsets ?? new Dictionary<string, long>())
                AddFileSlice(archive, offset.Key, "logs/" + Path.GetFileName(offset.Key), offset.Value, ref diagnosticBytes, included, omitted);

            string logsRoot = DesktopHostPaths.GetLogsDirectoryPath();
            if (!Directory.Exists(logsRoot))
                return;
            // Top-level .log files are chosen by creation time. .live.log files are skipped here
            // because the recursive pass below picks them up by last write time.
            foreach (string file in GetFilesFailSoft(logsRoot, "*.log", SearchOption.TopDirectoryOnly, omitted)
                .Where(path => !offsetPaths.Contains(path))
                .Where(path => !path.EndsWith(".live.log", StringComparison.OrdinalIgnoreCase))
                .Where(path => IsWithinSession(path, startUtc, sessionEndUtc, false)))
            {
                AddFile(archive, file, "logs/" + Path.GetFileName(file), ref diagnosticBytes, included, omitted);
            }

            // The recursive pass takes .live.log, .json, .csv and .ndjson files by last write
            // time. Sorting by path fixes entry order and therefore the order in which budget is
            // consumed.
            foreach (string file in GetFilesFailSoft(logsRoot, "*", SearchOption.AllDirectories, omitted)
                .Where(IsSessionArtifact)
                .Where(path => !offsetPaths.Contains(path))
                .Where(path => IsWithinSession(path, startUtc, sessionEndUtc, true))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                // Entry names keep the path below the logs root with forward slashes. For example,
                // root C:\L and file C:\L\run\a.json give logs/run/a.json.
                string relative = file.Substring(logsRoot.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                AddFile(archive, file, "logs/" + relative, ref diagnosticBytes, included, omitted);
            }
        }

        internal static string[] GetFilesFailSoft(string root, string pattern, SearchOption searchOption, JArray omitted)
        {
            try { return Directory.GetFiles(root, pattern, searchOption); }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                // An enumeration failure is recorded once against the root with reason
                // "enumeration-" plus the exception type, and yields no files. omitted may be
                // null.
                omitted?.Add(Describe(root, "logs/", "enumeration-" + ex.GetType().Name));
                return Array.Empty<string>();
            }
        }

        private static bool IsWithinSession(string path, DateTime startUtc, DateTime endUtc, bool useLastWrite)
        {
            try
            {
                DateTime value = useLastWrite ? File.GetLastWriteTimeUtc(path) : File.GetCreationTimeUtc(path);
                // Both window ends are inclusive, and a file whose timestamp cannot be read is
                // treated as outside the window.
                return value >= startUtc && value <= endUtc;
            }
            catch (Exception ex) when (IsFileAccessException(ex)) { return false; }
        }

        private static bool IsSessionArtifact(string path)
        {
            string name = Path.GetFileName(path);
            string extension = Path.GetExtension(path);
            return name.EndsWith(".live.log", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ndjson", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddFile(ZipArchive archive, string path, string archiveName, ref long diagnosticBytes, JArray included, JArray omitted, bool ignoreBudget = false)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                // A blank path is skipped silently, while a non-blank missing path is recorded
                // with reason "missing".
                if (!string.IsNullOrWhiteSpace(path))
                    omitted.Add(Describe(path, archiveName, "missing"));
                return;
            }

            try
            {
                var info = new FileInfo(path);
                long length = info.Length;
                // For example, with 20 MiB already used a 6 MiB file is omitted, yet a later 4 MiB
                // file still fits. Files that ignore the budget are neither checked nor counted.
                if (!ignoreBudget && diagnosticBytes + length > DiagnosticBudgetBytes)
                {
                    omitted.Add(Describe(path, archiveName, "diagnostic-size-budget"));
                    return;
                }
                archive.CreateEntryFromFile(path, archiveName, CompressionLevel.Optimal);
                if (!ignoreBudget)
                    diagnosticBytes += length;
                included.Add(Describe(path, archiveName));
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                // The omission reason is the exception's type name.
                omitted.Add(Describe(path, archiveName, ex.GetType().Name));
            }
        }

        private static void AddFileSlice(ZipArchive archive, string path, string archiveName, long offset, ref long diagnosticBytes, JArray included, JArray omitted)
        {
            if (!File.Exists(path))
            {
                omitted.Add(Describe(path, archiveName, "missing"));
                return;
            }

            ZipArchiveEntry entry = null;
            try
            {
                var info = new FileInfo(path);
                // An offset past the current length, such as 5000 on a 3000-byte file, restarts at
                // 0 and takes all 3000 bytes, and a negative offset also becomes 0.
                long start = offset > info.Length ? 0 : Math.Max(0, offset);
                long length = info.Length - start;
                // Only the sliced length is checked and counted against the budget.
                if (diagnosticBytes + length > DiagnosticBudgetBytes)
                {
                    omitted.Add(Describe(path, archiveName, "diagnostic-size-budget"));
                    return;
                }

                // ReadWrite sharing lets logs that are still being written be read.
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    entry = archive.CreateEntry(archiveName, CompressionLevel.Optimal);
                    using (var output = entry.Open())
                    {
                        input.Seek(start, SeekOrigin.Begin);
                        input.CopyTo(output);
                    }
                }
                diagnosticBytes += length;
                JObject descriptor = Describe(path, archiveName);
                descriptor["start_offset"] = start;
                descriptor["included_size_bytes"] = length;
                included.Add(descriptor);
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                // Attempts to remove a partly written entry, and any error from that attempt is
                // ignored so the omission is still recorded.
                try { entry?.Delete(); } catch { }
                omitted.Add(Describe(path, archiveName, ex.GetType().Name));
            }
        }

        private static JObject Describe(string path, string archiveName, string reason = null)
        {
            // Size and timestamps are added only when the file can be read, and reason only when
            // given, so included entries carry no reason.
            JObject descriptor = new JObject { ["source_path"] = path, ["archive_name"] = archiveName };
            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    descriptor["size_bytes"] = info.Length;
                    descriptor["created_utc"] = info.CreationTimeUtc;
                    descriptor["last_write_utc"] = info.LastWriteTimeUtc;
                }
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                // File metadata is optional. Do not let the bundle fail on a locked diagnostic file.
            }
            if (!string.IsNullOrWhiteSpace(reason))
                descriptor["reason"] = reason;
            return descriptor;
        }

        private static bool IsFileAccessException(Exception ex)
        {
            // Only these exception types are treated as per-file failures by the callers. Any
            // other exception propagates and aborts the bundle.
            return ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException;
        }

        private static void WriteJsonEntry(ZipArchive archive, string name, JObject value)
        {
            // UTF-8 without a byte-order mark, indented.
            using (var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(value.ToString(Newtonsoft.Json.Formatting.Indented));
        }
    }

    /// <summary>
    /// Describes one caller-supplied file: its source path, its entry name in the zip and whether
    /// it bypasses the size budget.
    /// </summary>
    internal sealed class SupportBundleFile
    {
        internal string Path { get; set; }
        internal string ArchiveName { get; set; }
        internal bool IgnoreDiagnosticBudget { get; set; }
    }
}
