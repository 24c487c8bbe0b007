/*
 * Builds the JSON object handed to the desktop host from a bug report's prefill fields, its crash
 * and report context dictionaries, its attachments and its attachment warnings and errors.
 * ToHostPayloadObject does all the building, and ToHostPayloadJson only writes its result
 * compactly. Both context dictionaries are converted with Newtonsoft and then walked by
 * RemoveLocalPaths, which deletes path-like entries at any depth. Attachments and messages without
 * usable content are dropped silently. The attachments section, with its three arrays, is written
 * even when every list is null or empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost
{
    public sealed class DesktopBugReportPayload
    {
        public DesktopBugReportPrefill Prefill { get; set; }

        public IDictionary<string, object> ReportContext { get; set; }

        public IDictionary<string, object> CrashContext { get; set; }

        /// <summary>
        /// Each entry needs a FileName and either Base64 content or a LocalPath with a positive
        /// FileSizeBytes; otherwise ToHostPayloadObject leaves it out.
        /// </summary>
        public IList<DesktopHostAttachmentPayload> Attachments { get; set; }

        public IList<DesktopHostAttachmentMessagePayload> AttachmentWarnings { get; set; }

        public IList<DesktopHostAttachmentMessagePayload> AttachmentErrors { get; set; }

        public JObject ToHostPayloadObject()
        {
            var payload = new JObject();

            if (Prefill != null)
            {
                payload["prefill"] = new JObject
                {
                    ["title"] = Prefill.Title,
                    ["description"] = Prefill.Description,
                    ["url"] = Prefill.Url
                };
            }

            // An empty dictionary is treated like null, so no key is written. Stripping runs on
            // the converted JObject copy, so the caller's dictionary is never changed.
            if (CrashContext != null && CrashContext.Count > 0)
            {
                var crashJson = JObject.FromObject(CrashContext);
                RemoveLocalPaths(crashJson);
                payload["crashContext"] = crashJson;
            }

            if (ReportContext != null && ReportContext.Count > 0)
            {
                var reportJson = JObject.FromObject(ReportContext);
                RemoveLocalPaths(reportJson);
                payload["reportContext"] = reportJson;
            }

            var inlineFiles = new JArray();
            foreach (var file in Attachments ?? new List<DesktopHostAttachmentPayload>())
            {
                if (file == null || string.IsNullOrWhiteSpace(file.FileName))
                {
                    continue;
                }

                var hasInlineContent = !string.IsNullOrWhiteSpace(file.Base64);
                // A path reference counts only when the size is above zero, so a LocalPath whose
                // FileSizeBytes is null or 0 counts as no content.
                var hasPathReference = !string.IsNullOrWhiteSpace(file.LocalPath) && file.FileSizeBytes > 0;
                if (!hasInlineContent && !hasPathReference)
                {
                    continue;
                }

                var attachment = new JObject
                {
                    ["fileName"] = file.FileName,
                    ["mimeType"] = file.MimeType,
                    ["required"] = file.Required,
                    ["selectedByDefault"] = file.SelectedByDefault
                };

                // Size and timestamp are copied whenever they are known, including for Base64-only
                // files. The path branch below writes fileSize again with the same value.
                if (file.FileSizeBytes.HasValue)
                {
                    attachment["fileSize"] = file.FileSizeBytes.Value;
                }

                if (file.LastWriteUtc.HasValue)
                {
                    attachment["lastWriteUtc"] = file.LastWriteUtc.Value;
                }

                if (!string.IsNullOrWhiteSpace(file.Sha256))
                {
                    attachment["sha256"] = file.Sha256;
                }

                // The two flags are independent, so one entry can carry both base64 and localPath.
                // Attachment entries never pass through RemoveLocalPaths, so localPath reaches the
                // host unchanged.
                if (hasInlineContent)
                {
                    attachment["base64"] = file.Base64;
                }

                if (hasPathReference)
                {
                    attachment["localPath"] = file.LocalPath;
                    attachment["fileSize"] = file.FileSizeBytes.GetValueOrDefault();
                }

                inlineFiles.Add(attachment);
            }

            payload["attachments"] = new JObject
            {
                ["files"] = inlineFiles,
                ["warnings"] = ToHostMessages(AttachmentWarnings),
                ["errors"] = ToHostMessages(AttachmentErrors)
            };

            return payload;
        }

        public string ToHostPayloadJson()
        {
            return ToHostPayloadObject().ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Counts every list entry, including null or skipped entries that ToHostPayloadObject
        /// leaves out of files.
        /// </summary>
        public int CountInlineAttachments()
        {
            return Attachments?.Count ?? 0;
        }

        /// <summary>
        /// Drops null messages and messages with a blank Code. Null Parameters become an empty
        /// object.
        /// </summary>
        private static JArray ToHostMessages(IEnumerable<DesktopHostAttachmentMessagePayload> messages)
        {
            var result = new JArray();
            foreach (var message in messages ?? Enumerable.Empty<DesktopHostAttachmentMessagePayload>())
            {
                if (message == null || string.IsNullOrWhiteSpace(message.Code))
                {
                    continue;
                }

                result.Add(new JObject
                {
                    ["code"] = message.Code,
                    ["parameters"] = JObject.FromObject(message.Parameters ?? new Dictionary<string, string>())
                });
            }

            return result;
        }

        /// <summary>
        /// Edits the token in place and recurses into nested objects and arrays; primitive tokens
        /// are left alone. The ToList snapshots allow removal during the loop, because changing a
        /// JObject or JArray while enumerating it throws. Example:
        /// {"cwd":"C:\\w","items":["/tmp/a","x"],"meta":{"logPath":"a","n":1}} becomes
        /// {"items":["x"],"meta":{"n":1}}.
        /// </summary>
        private static void RemoveLocalPaths(JToken token)
        {
            if (token is JObject obj)
            {
                foreach (var property in obj.Properties().ToList())
                {
                    if (IsLocalPathProperty(property.Name)
                        || (property.Value.Type == JTokenType.String && IsRootedLocalPath(property.Value.Value<string>())))
                    {
                        obj.Remove(property.Name);
                        continue;
                    }

                    RemoveLocalPaths(property.Value);
                }

                return;
            }

            if (token is JArray array)
            {
                foreach (var item in array.ToList())
                {
                    if (item.Type == JTokenType.String && IsRootedLocalPath(item.Value<string>()))
                    {
                        array.Remove(item);
                        continue;
                    }

                    RemoveLocalPaths(item);
                }
            }
        }

        /// <summary>
        /// The comparison ignores case. In effect, any name ending in "path" or "paths" matches,
        /// for example "FilePath", "searchPaths" or "xpath", whatever its value.
        /// </summary>
        private static bool IsLocalPathProperty(string propertyName)
        {
            var normalized = (propertyName ?? string.Empty).ToLowerInvariant();
            return normalized == "path"
                || normalized.EndsWith("_path")
                || normalized.EndsWith("_paths")
                || normalized.EndsWith("path")
                || normalized.EndsWith("paths");
        }

        /// <summary>
        /// The explicit drive-letter test catches "D:/logs" or "D:\logs" even where
        /// Path.IsPathRooted follows Unix rules. Relative strings such as "logs/a.txt" are kept.
        /// </summary>
        private static bool IsRootedLocalPath(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && (Path.IsPathRooted(value) || (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/')));
        }
    }

    public sealed class DesktopBugReportPrefill
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Url { get; set; }
    }

    public sealed class DesktopHostAttachmentPayload
    {
        public string FileName { get; set; }

        public string Base64 { get; set; }

        public string MimeType { get; set; }

        public string LocalPath { get; set; }

        public long? FileSizeBytes { get; set; }

        public DateTime? LastWriteUtc { get; set; }

        public string Sha256 { get; set; }

        public bool Required { get; set; }

        /// <summary>
        /// Defaults to true, so an attachment is preselected unless the caller turns this off.
        /// </summary>
        public bool SelectedByDefault { get; set; } = true;
    }

    public sealed class DesktopHostAttachmentMessagePayload
    {
        public const string AttachmentUnavailableCode = "attachment_unavailable";

        public string Code { get; set; }

        public IDictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// The fileName parameter is passed through as given, null included. ToHostMessages keeps
        /// the message because its code is always set.
        /// </summary>
        public static DesktopHostAttachmentMessagePayload Unavailable(string fileName)
        {
            return new DesktopHostAttachmentMessagePayload
            {
                Code = AttachmentUnavailableCode,
                Parameters = new Dictionary<string, string>
                {
                    { "fileName", fileName }
                }
            };
        }
    }
}
