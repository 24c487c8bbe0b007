/*
 * Builds a support zip at the given path, replacing any existing file. Its contents come from the
 * report and crash context, project data, plugin activity and event files, session logs and
 * caller-supplied extra files. Create fixes the order and threads one running byte total through
 * AddFile and AddFileSlice, which skip a file once it would push that total past
 * DiagnosticBudgetBytes. Files with a non-blank path go through Describe into either an included
 * or an omitted list with a reason, and both lists end up in evidence-manifest.json. File-access
 * errors are caught per file and become omitted entries, so one unreadable file does not stop the
 * bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Configuration
{
    internal static class SupportBundleFactory
    {
        /// <summary>
        /// 25 MiB (26,214,400 bytes), shared by all budgeted files in one bundle.
        /// </summary>
        private const long DiagnosticBudgetBytes = 25L * 1024L * 1024L;

        internal static string Create(
            string destinationPath,
            JObject reportContext,
            PluginSessionSnapshot activity,
            DateTime sessionEndUtc,
            System.Collections.Generic.IEnumerable<SupportBundleFile> extraFiles = null,
            JObject crashContext = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            // ZipArchiveMode.Create opens the file as new, so an existing bundle at the same path
            // is removed first.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            var included = new JArray();
            var omitted = new JArray();
            // Files are added in the order below, so earlier ones claim the budget first and
            // later, larger files are the ones left out when it runs low.
            long diagnosticBytes = 0;

            using (var archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create))
            {
                // The context entries are written directly and never count against the budget.
                WriteJsonEntry(archive, "report-context.json", reportContext ?? new JObject());
                if (crashContext != null)
                {
                    WriteJsonEntry(archive, "crash-context.json", crashContext);
                }

                // With no project path in the report context, nothing is added or recorded for
                // project data.
                var projectPath = reportContext?["processing_context"]?["project_json_path"]?.Value<string>();
                AddFile(archive, projectPath, "project-data/" + Path.GetFileName(projectPath), ref diagnosticBytes, included, omitted);

                // Uses the snapshot's process ID when it has a positive one, else the
                // parameterless path lookup.
                var processActivityPath = activity != null && activity.ProcessId > 0
                    ? PluginActivityTracker.GetActivityFilePath(activity.ProcessId)
                    : PluginActivityTracker.GetActivityFilePath();
                AddFile(archive, processActivityPath, "activity/plugin-session.json", ref diagnosticBytes, included, omitted);

                var lastRunContextPath = TestReportContextStore.GetLastRunContextPath();
                // An uncorrelated last-run file that exists is listed under omitted rather than
                // dropped without a trace.
                if (TestReportContextStore.IsCorrelatedWithActivity(
                        TestReportContextStore.ReadLastRunPayload(lastRunContextPath),
                        activity))
                {
                    AddFile(
                        archive,
                        lastRunContextPath,
                        "activity/last-test-run-context.json",
                        ref diagnosticBytes,
                        included,
                        omitted);
                }
                else if (File.Exists(lastRunContextPath))
                {
                    omitted.Add(Describe(
                        lastRunContextPath,
                        "activity/last-test-run-context.json",
                        "activity-correlation-mismatch"));
                }

                if (activity != null && activity.ProcessId > 0)
                {
                    var eventPath = DesktopHostPaths.CombineUnder(
                        DesktopHostPaths.GetActivityDirectoryPath(),
                        "plugin-events-" + activity.ProcessId + ".jsonl");
                    // The .previous event file is added before the current one, so it takes its
                    // share of the budget first.
                    var previousEventPath = eventPath + ".previous";
                    AddFile(
                        archive,
                        previousEventPath,
                        "activity/" + Path.GetFileName(previousEventPath),
                        ref diagnosticBytes,
                        included,
                        omitted);
                    AddFile(
                        archive,
                        eventPath,
                        "activity/" + Path.GetFileName(eventPath),
                        ref diagnosticBytes,
                        included,
                        omitted);
                }

                AddSessionLogs(archive, activity, sessionEndUtc, ref diagnosticBytes, included, omitted);
                // Extra files may bypass the budget through IgnoreDiagnosticBudget; a null
                // collection adds nothing.
                foreach (var extraFile in extraFiles ?? System.Linq.Enumerable.Empty<SupportBundleFile>())
                {
                    AddFile(
                        archive,
                        extraFile.Path,
                        extraFile.ArchiveName,
                        ref diagnosticBytes,
                        included,
                        omitted,
                        extraFile.IgnoreDiagnosticBudget);
                }

                // Written last so it lists every inclusion and omission made above.
                // session_started_utc is null when the snapshot is missing or its start is the
                // default DateTime, and project_id falls back to the report context.
                WriteJsonEntry(archive, "evidence-manifest.json", new JObject
                {
                    ["created_utc"] = DateTime.UtcNow,
                    ["session_started_utc"] = activity != null && activity.SessionStartedUtc != default(DateTime)
                        ? (JToken)activity.SessionStartedUtc
                        : null,
                    ["session_ended_utc"] = sessionEndUtc,
                    ["process_session_id"] = activity?.ProcessSessionId,
                    ["run_id"] = activity?.RunId,
                    ["drawing"] = activity?.DrawingName,
                    ["operation"] = activity?.Operation,
                    ["project_id"] = activity?.ProjectId ?? reportContext?["processing_context"]?["project_id"]?.Value<string>(),
                    ["included"] = included,
                    ["omitted"] = omitted
                });
            }

            return destinationPath;
        }

        /// <summary>
        /// Adds logs in three passes. First come tracked logs, sliced from their recorded start
        /// offsets. Then come top-level *.log files created inside the session window, and last,
        /// session artifacts anywhere under the logs folder that were last written inside the
        /// window. Paths already sliced are skipped in the later passes; for that to work the
        /// offset keys must match the enumerated full paths, compared case-insensitively.
        /// </summary>
        private static void AddSessionLogs(
            ZipArchive archive,
            PluginSessionSnapshot activity,
            DateTime sessionEndUtc,
            ref long diagnosticBytes,
            JArray included,
            JArray omitted)
        {
            // Without a snapshot the window is the ten minutes before sessionEndUtc.
            var startUtc = activity?.SessionStartedUtc ?? sessionEndUtc.Subtract(TimeSpan.FromMinutes(10));
            // Missing offsets become an empty set so the later filters still work.
            var offsetPaths = new System.Collections.Generic.HashSet<string>(
                activity?.LogStartOffsets?.Keys ?? new System.Collections.Generic.Dictionary<string, long>.KeyCollection(
                    new System.Collections.Generic.Dictionary<string, long>()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var logOffset in activity?.LogStartOffsets ?? new System.Collections.Generic.Dictionary<string, long>())
            {
                AddFileSlice(
                    archive,
                    logOffset.Key,
                    "logs/" + Path.GetFileName(logOffset.Key),
                    logOffset.Value,
                    ref diagnosticBytes,
                    included,
                    omitted);
            }

            var logsDirectory = DesktopHostPaths.GetLogsDirectoryPath();
            // Without a logs folder only the sliced logs end up in the bundle.
            if (!Directory.Exists(logsDirectory))
            {
                return;
            }

            // .live.log files are left to the artifact pass below, which judges them by last-write
            // time instead of creation time.
            foreach (var path in GetFilesFailSoft(logsDirectory, "*.log", SearchOption.TopDirectoryOnly, omitted)
                .Where(path => !offsetPaths.Contains(path))
                .Where(path => !path.EndsWith(".live.log", StringComparison.OrdinalIgnoreCase))
                .Where(path => IsWithinSession(path, startUtc, sessionEndUtc, useLastWrite: false)))
            {
                AddFile(archive, path, "logs/" + Path.GetFileName(path), ref diagnosticBytes, included, omitted);
            }

            // Artifacts are sorted case-insensitively, so their order, and with it which ones the
            // budget admits, does not depend on enumeration order.
            foreach (var path in GetFilesFailSoft(logsDirectory, "*", SearchOption.AllDirectories, omitted)
                .Where(IsSessionArtifact)
                .Where(path => !offsetPaths.Contains(path))
                .Where(path => IsWithinSession(path, startUtc, sessionEndUtc, useLastWrite: true))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                // Keeps the subfolder layout under logs/ with forward slashes; e.g. logs folder
                // C:\Logs and file C:\Logs\run\a.json give logs/run/a.json.
                var relativePath = path.Substring(logsDirectory.TrimEnd(Path.DirectorySeparatorChar).Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace('\\', '/');
                AddFile(
                    archive,
                    path,
                    "logs/" + relativePath,
                    ref diagnosticBytes,
                    included,
                    omitted);
            }
        }

        /// <summary>
        /// Returns an empty array when the folder cannot be read. If an omitted list is given, it
        /// records the root with reason enumeration- plus the exception type name, e.g.
        /// enumeration-UnauthorizedAccessException.
        /// </summary>
        internal static string[] GetFilesFailSoft(
            string root,
            string pattern,
            SearchOption searchOption,
            JArray omitted)
        {
            try
            {
                return Directory.GetFiles(root, pattern, searchOption);
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                omitted?.Add(Describe(root, "logs/", "enumeration-" + ex.GetType().Name));
                return Array.Empty<string>();
            }
        }

        private static bool IsWithinSession(string path, DateTime startUtc, DateTime endUtc, bool useLastWrite)
        {
            try
            {
                var timestampUtc = useLastWrite
                    ? File.GetLastWriteTimeUtc(path)
                    : File.GetCreationTimeUtc(path);
                // Both bounds are inclusive; a timestamp that cannot be read counts as outside the
                // session.
                return timestampUtc >= startUtc && timestampUtc <= endUtc;
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                return false;
            }
        }

        private static bool IsSessionArtifact(string path)
        {
            var file = Path.GetFileName(path);
            var extension = Path.GetExtension(path);
            // A .live.log file is matched by name because Path.GetExtension returns only .log for
            // it.
            return file.EndsWith(".live.log", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".ndjson", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddFile(ZipArchive archive, string path, string archiveName,
            ref long diagnosticBytes, JArray included, JArray omitted, bool ignoreBudget = false)
        {
            // A blank path is skipped without a record; a non-blank path to an absent file is
            // recorded as missing.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    omitted.Add(Describe(path, archiveName, "missing"));
                }
                return;
            }

            try
            {
                var info = new FileInfo(path);
                // Each file is checked on its own, so after an oversized file is omitted a smaller
                // later one may still fit. E.g. with 25,000,000 used, a 2,000,000-byte file
                // (27,000,000 > 26,214,400) is omitted while a 1,000,000-byte one is added.
                var wouldExceedBudget = diagnosticBytes + info.Length > DiagnosticBudgetBytes;
                if (!ignoreBudget && wouldExceedBudget)
                {
                    omitted.Add(Describe(path, archiveName, "diagnostic-size-budget"));
                    return;
                }

                archive.CreateEntryFromFile(path, archiveName, CompressionLevel.Optimal);
                // Budget-exempt files are not counted, so they do not crowd out later budgeted
                // files.
                if (!ignoreBudget)
                {
                    diagnosticBytes += info.Length;
                }
                included.Add(Describe(path, archiveName));
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                omitted.Add(Describe(path, archiveName, ex.GetType().Name));
            }
        }

        private static void AddFileSlice(ZipArchive archive, string path, string archiveName,
            long offset, ref long diagnosticBytes, JArray included, JArray omitted)
        {
            if (!File.Exists(path))
            {
                omitted.Add(Describe(path, archiveName, "missing"));
                return;
            }

            ZipArchiveEntry entry = null;
            try
            {
                var file = new FileInfo(path);
                // Offsets past the end restart at 0 and negative ones clamp to 0; e.g. offset 500
                // on a 300-byte file copies all 300 bytes, while offset 100 copies the last 200.
                var safeOffset = offset <= file.Length ? Math.Max(0, offset) : 0;
                var byteLength = file.Length - safeOffset;
                if (diagnosticBytes + byteLength > DiagnosticBudgetBytes)
                {
                    omitted.Add(Describe(path, archiveName, "diagnostic-size-budget"));
                    return;
                }

                // FileShare.ReadWrite lets the log be read while another writer still has it open.
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    entry = archive.CreateEntry(archiveName, CompressionLevel.Optimal);
                    using (var destination = entry.Open())
                    {
                        source.Seek(safeOffset, SeekOrigin.Begin);
                        source.CopyTo(destination);
                    }
                }
                diagnosticBytes += byteLength;
                var described = Describe(path, archiveName);
                described["start_offset"] = safeOffset;
                described["included_size_bytes"] = byteLength;
                included.Add(described);
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
                // Removes a partly written entry so the zip does not keep a truncated slice.
                try { entry?.Delete(); } catch { /* best effort cleanup */ }
                omitted.Add(Describe(path, archiveName, ex.GetType().Name));
            }
        }

        private static JObject Describe(string path, string archiveName, string reason = null)
        {
            // Used for both lists; size and timestamps are added only when the file can be read,
            // and reason only when one is given.
            var item = new JObject
            {
                ["source_path"] = path,
                ["archive_name"] = archiveName
            };

            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    item["size_bytes"] = info.Length;
                    item["created_utc"] = info.CreationTimeUtc;
                    item["last_write_utc"] = info.LastWriteTimeUtc;
                }
            }
            catch (Exception ex) when (IsFileAccessException(ex))
            {
            }

            if (!string.IsNullOrWhiteSpace(reason))
            {
                item["reason"] = reason;
            }
            return item;
        }

        private static bool IsFileAccessException(Exception ex)
        {
            // ArgumentException and NotSupportedException cover malformed paths; any other
            // exception type is not caught here and propagates out of Create.
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException
                || ex is NotSupportedException
                || ex is System.Security.SecurityException;
        }

        private static void WriteJsonEntry(ZipArchive archive, string name, JObject value)
        {
            // UTF-8 without a byte order mark, with indented JSON.
            using (var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false)))
            {
                writer.Write(value.ToString(Newtonsoft.Json.Formatting.Indented));
            }
        }
    }

    /// <summary>
    /// Extra file requested by a caller: its source path, its name inside the zip, and whether it
    /// bypasses the size budget.
    /// </summary>
    internal sealed class SupportBundleFile
    {
        internal string Path { get; set; }
        internal string ArchiveName { get; set; }
        internal bool IgnoreDiagnosticBudget { get; set; }
    }
}
