/*
 * Builds, writes and reads back a JSON record of the most recent project JSON run, kept under a
 * fixed file name in the activity directory. BuildLastRunPayload clones the caller's processing
 * context and fills it from the current plugin session snapshot, the Civil 3D environment and,
 * when the project file exists, its name, size, SHA-256 hash, identifiers and replay context.
 * SaveLastRunFromProjectJson writes that payload as indented UTF-8. ReadLastRunPayload loads it
 * back and returns null on any failure. IsCorrelatedWithActivity decides whether a loaded payload
 * belongs to a given session by comparing process session id, run id and drawing path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Diagnostics;

namespace LORDETEC.Civil3D.Common.Configuration
{
    /// <summary>
    /// Stores context about the last project JSON processed by the Civil 3D plugin command,
    /// so it can be correlated with the current plugin session.
    /// </summary>
    internal static class TestReportContextStore
    {
        private const string LastRunContextFileName = "last-test-run-context.json";

        internal static string GetLastRunContextPath()
        {
            // Default location, used whenever a caller passes no storePath to the save or read
            // methods.
            return DesktopHostPaths.CombineUnder(DesktopHostPaths.GetActivityDirectoryPath(), LastRunContextFileName);
        }

        internal static void SaveLastRunFromProjectJson(
            string projectJsonPath,
            string pluginVersion,
            string civil3dVersion,
            JObject processingContext = null,
            string storePath = null)
        {
            JObject payload = BuildLastRunPayload(projectJsonPath, pluginVersion, civil3dVersion, processingContext);

            // A non-null storePath overrides the default location under the activity directory.
            WritePayload(payload, storePath ?? GetLastRunContextPath());
        }

        internal static JObject ReadLastRunPayload(string storePath = null)
        {
            string path = storePath ?? GetLastRunContextPath();
            try
            {
                if (!File.Exists(path))
                    return null;

                JObject root = JObject.Parse(File.ReadAllText(path));
                // A missing or non-object processing_context is replaced by an empty object, so a
                // returned payload always has one carrying the source tag.
                JObject processingContext = root["processing_context"] as JObject ?? new JObject();
                processingContext["source"] = "civil3d_plugin_last_run";
                root["processing_context"] = processingContext;
                return root;
            }
            catch
            {
                // Unreadable files, malformed JSON and a JSON root that is not an object all give
                // null, the same result as a missing file.
                return null;
            }
        }

        internal static JObject BuildLastRunPayload(
            string projectJsonPath,
            string pluginVersion,
            string civil3dVersion,
            JObject processingContext = null)
        {
            // Deep clone so the fields added below never change the caller's object.
            JObject context = processingContext != null
                ? (JObject)processingContext.DeepClone()
                : new JObject();
            context["source"] = "civil3d_plugin_last_run";
            context["project_json_path"] = projectJsonPath ?? string.Empty;
            PluginSessionSnapshot activity = PluginActivityTracker.ReadCurrentSnapshot();
            context["process_session_id"] = activity.ProcessSessionId;
            context["run_id"] = activity.RunId;
            context["drawing_name"] = activity.DrawingName;
            // A default DateTime means no recorded start and is stored as JSON null rather than
            // year 1.
            context["activity_started_utc"] = activity.SessionStartedUtc == default
                ? JValue.CreateNull()
                : JToken.FromObject(activity.SessionStartedUtc);
            context["activity_ended_utc"] = activity.SessionEndedUtc.HasValue
                ? JToken.FromObject(activity.SessionEndedUtc.Value)
                : JValue.CreateNull();
            context["operation"] = activity.Operation;
            // A non-blank project_id from the caller's context wins over the session's, although a
            // project_id found in the project file later overwrites both.
            if (string.IsNullOrWhiteSpace(context["project_id"]?.Value<string>()) && !string.IsNullOrWhiteSpace(activity.ProjectId))
                context["project_id"] = activity.ProjectId;

            var payload = new JObject
            {
                ["plugin_version"] = pluginVersion ?? string.Empty,
                ["civil3d_version"] = civil3dVersion ?? string.Empty,
                ["hardware_snapshot"] = new JObject
                {
                    ["civil3d_environment"] = Civil3DVersionInfo.BuildPayload(),
                },
                ["processing_context"] = context,
            };

            // File name, size, hash, identifiers and replay context are added only when the path
            // exists; otherwise only project_json_path is kept.
            if (!string.IsNullOrWhiteSpace(projectJsonPath) && File.Exists(projectJsonPath))
            {
                var projectInfo = new FileInfo(projectJsonPath);
                context["project_json_file_name"] = projectInfo.Name;
                context["project_json_byte_size"] = projectInfo.Length;

                string json = ReadAllTextWithShare(projectJsonPath);
                // The hash covers the decoded text re-encoded as UTF-8 without a BOM, so it can
                // differ from a hash of the raw file bytes when the file had a BOM or another
                // encoding.
                context["project_json_content_hash"] = ComputeSha256Hex(Encoding.UTF8.GetBytes(json));
                // JObject.Parse throws when the file is not a JSON object, and that exception
                // leaves this method and SaveLastRunFromProjectJson.
                JObject root = JObject.Parse(json);
                CopyProjectIdentifiers(root, context, payload);
                JObject metadata = (root["Metadata"] as JObject) ?? (root["metadata"] as JObject);
                // A replay context under Metadata or metadata takes precedence over a root-level
                // one, and it is stored under both key spellings as separate clones so editing one
                // leaves the other unchanged.
                if (metadata != null && TryReadJsonToken(metadata["TestRunReplayContext"], out JToken replayContext))
                {
                    context["TestRunReplayContext"] = replayContext;
                    context["test_run_replay_context"] = replayContext.DeepClone();
                }
                else if (TryReadJsonToken(root["test_run_replay_context"], out JToken rootReplayContext))
                {
                    context["test_run_replay_context"] = rootReplayContext;
                    context["TestRunReplayContext"] = rootReplayContext.DeepClone();
                }
            }

            // Promotes testing ids that came only from the caller's context. For example, a
            // context with testing_file_id "A" and a project file without it gives a top-level
            // testing_file_id of "A".
            CopyContextString(context, payload, "testing_file_id");
            CopyContextString(context, payload, "testing_file_version_id");
            return payload;
        }

        /// <summary>
        /// Correlation needs a non-null activity with a non-blank ProcessSessionId that matches
        /// case-insensitively. The run id is compared only when the payload has one, and the
        /// drawing paths must then match.
        /// </summary>
        internal static bool IsCorrelatedWithActivity(JObject payload, PluginSessionSnapshot activity)
        {
            JObject context = payload?["processing_context"] as JObject;
            string processSessionId = context?["process_session_id"]?.Value<string>();
            string runId = context?["run_id"]?.Value<string>();
            string drawing = context?["drawing_name"]?.Value<string>()
                ?? context?["document_name"]?.Value<string>()
                ?? context?["drawing_file_name"]?.Value<string>();
            if (activity != null
                && !string.IsNullOrWhiteSpace(activity.ProcessSessionId)
                && string.Equals(processSessionId, activity.ProcessSessionId, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(runId) || string.Equals(runId, activity.RunId, StringComparison.OrdinalIgnoreCase)))
                return DrawingMatches(drawing, activity.DrawingName);
            return false;
        }

        private static bool DrawingMatches(string left, string right)
        {
            // A blank drawing on either side never matches, so a payload without a drawing name is
            // never correlated.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;
            try
            {
                // Full-path normalization lets relative and absolute spellings, or different
                // letter case, compare equal. Relative names resolve against the current
                // directory.
                return string.Equals(
                    Path.GetFullPath(left.Trim()),
                    Path.GetFullPath(right.Trim()),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // Paths that cannot be normalized count as a mismatch instead of throwing.
                return false;
            }
        }

        private static void WritePayload(JObject payload, string path)
        {
            string dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, payload.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
        }

        private static void CopyProjectIdentifiers(JObject root, JObject context, JObject payload)
        {
            // Each output key takes the first non-null of its alternative spellings at the root of
            // the project file, and project_id also falls back to PersistentFileId. A value found
            // here replaces whatever the context already held.
            CopyFirstPresent(root, context, payload, "project_id", "ProjectId", "project_id", "PersistentFileId");
            CopyFirstPresent(root, context, payload, "testing_file_id", "TestingFileId", "testing_file_id");
            CopyFirstPresent(root, context, payload, "testing_file_version_id", "TestingFileVersionId", "testing_file_version_id");
            CopyFirstPresent(root, context, payload, "lot_set_id", "LotSetId", "lot_set_id");
            CopyFirstPresent(root, context, payload, "solution_id", "SolutionId", "solution_id");
            CopyFirstPresent(root, context, payload, "job_id", "JobId", "job_id");
        }

        /// <summary>
        /// Only top-level keys of root are searched. JSON null is skipped, but an empty string
        /// counts as present and ends the search.
        /// </summary>
        private static void CopyFirstPresent(JObject root, JObject context, JObject payload, string outputName, params string[] inputNames)
        {
            foreach (string inputName in inputNames)
            {
                JToken token = root[inputName];
                if (token != null && token.Type != JTokenType.Null)
                {
                    context[outputName] = token.DeepClone();
                    // Only the two testing ids are also copied to the payload's top level.
                    if (string.Equals(outputName, "testing_file_id", StringComparison.Ordinal)
                        || string.Equals(outputName, "testing_file_version_id", StringComparison.Ordinal))
                    {
                        payload[outputName] = token.DeepClone();
                    }
                    return;
                }
            }
        }

        private static void CopyContextString(JObject context, JObject payload, string key)
        {
            // A top-level value already set from the project file takes precedence over the
            // context's value.
            if (payload[key] != null)
                return;

            string value = context[key]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(value))
                payload[key] = value;
        }

        /// <summary>
        /// A string token holding JSON text is parsed into that JSON, so "{\"a\":1}" becomes the
        /// object {a:1}, while a string that does not parse, such as "abc", is kept as the string.
        /// Null and blank strings report false.
        /// </summary>
        private static bool TryReadJsonToken(JToken token, out JToken value)
        {
            value = null;
            if (token == null || token.Type == JTokenType.Null)
                return false;

            if (token.Type == JTokenType.String)
            {
                string raw = token.Value<string>();
                if (string.IsNullOrWhiteSpace(raw))
                    return false;
                try
                {
                    value = JToken.Parse(raw);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    value = token.DeepClone();
                }
                return true;
            }

            value = token.DeepClone();
            return true;
        }

        private static string ReadAllTextWithShare(string path)
        {
            // FileShare.ReadWrite allows reading a file that another process still has open for
            // writing, and a byte-order mark overrides the UTF-8 default.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192, FileOptions.SequentialScan))
            using (var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                return sr.ReadToEnd();
        }

        private static string ComputeSha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                // Null input is hashed as an empty array.
                byte[] hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
