/*
 * Builds the attachment payload for the bug report page and exposes it to WebView2 script. When
 * the view loads, OnLoaded gets the report context from TestReportViewModel, creates a support
 * bundle zip, embeds the active drawing as base64 when it qualifies, and registers a
 * BugReportAttachmentsHost under the script name "bugReportAttachments". The host replaces each
 * listed local file path with a random attachment id and keeps the id-to-path map to itself, so
 * script reads file sizes and slices by id. Caught failures become diagnostic lines logged with
 * the "[BugReport]" prefix, or messages in attachments.errors. A smaller host and registrar expose
 * a pre-file-check gate decision, serialized to JSON, under "preFileCheckHoldUp".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// View model for the bug report WebView2 page; all its work happens in OnLoaded, which
    /// assembles the payload once and hands it to script.
    /// </summary>
    public class BugReportViewModel : ViewModelBase
    {
        /// <summary>
        /// 4 × 1024 × 1024 × 10 = 41,943,040 bytes (40 MiB), the largest drawing that gets embedded
        /// as base64.
        /// </summary>
        private const long MaxAutoAttachBytes = 4L * 1024L * 1024L * 10L;
        private const string LogPrefix = "[BugReport]";

        public BugReportViewModel() { }

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            // Host objects can only be registered once CoreWebView2 exists, so a view that is not
            // initialized yet only gets a log line.
            if (webView?.CoreWebView2 == null)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded: CoreWebView2 is null", null);
                return;
            }

            try
            {
                // Each diagnostic line is logged before the empty check, so the log shows why
                // nothing was attached.
                var payload = BuildAttachmentPayload(out var diagnostics);
                foreach (var d in diagnostics)
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} {d}", null);

                if (payload == null || payload.Count == 0)
                {
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} No files to auto-attach (save the DWG and/or ensure PersistentFileIdService project JSON exists under LocalApplicationData\\LORDETEC\\Civil3D\\Data).", null);
                    return;
                }

                // Compact JSON; the host constructor parses it again to swap local paths for
                // attachment ids.
                var json = payload.ToString(Newtonsoft.Json.Formatting.None);
                try
                {
                    // The host is built here from the finished payload, so the page sees ids
                    // instead of paths from its first read.
                    webView.CoreWebView2.AddHostObjectToScript(
                        "bugReportAttachments",
                        new BugReportAttachmentsHost(json));
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript(bugReportAttachments) OK, length={json.Length}", null);
                }
                catch (COMException comEx)
                {
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", comEx);
                }
                catch (InvalidOperationException invEx)
                {
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", invEx);
                }
                catch (ArgumentException argEx)
                {
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", argEx);
                }
            }
            catch (InvalidOperationException invEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", invEx);
            }
            catch (System.IO.IOException ioEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", ioEx);
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", jsonEx);
            }
            catch (ArgumentException argEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", argEx);
            }
        }

        /// <summary>
        /// Reads a whole file into memory if it is no larger than maxBytes; returns false with a
        /// reason text instead of throwing for the listed I/O and path exceptions.
        /// </summary>
        private static bool TryReadFileBytesWithShare(string path, long maxBytes, out byte[] bytes, out string failureReason)
        {
            bytes = null;
            failureReason = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened even when another process still has
                // it open for writing.
                using (var fs = new System.IO.FileStream(
                    path,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite,
                    bufferSize: 8192,
                    System.IO.FileOptions.SequentialScan))
                {
                    // Length is checked again after opening, because the file can grow between the
                    // caller's FileInfo check and this open.
                    if (fs.Length > maxBytes)
                    {
                        failureReason = $"length {fs.Length} exceeds max {maxBytes}";
                        return false;
                    }
                    // The int cast cannot overflow here, since the length was just limited to
                    // maxBytes.
                    using (var ms = new System.IO.MemoryStream((int)fs.Length))
                    {
                        fs.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is SecurityException || ex is ArgumentException || ex is ArgumentNullException
                || ex is System.IO.PathTooLongException || ex is NotSupportedException)
            {
                failureReason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the payload in a fixed order: the report context under reportContext, then the
        /// support bundle under attachments.files, then the drawing under attachments.dwg. Missing
        /// pieces are noted in diagnostics instead of failing the whole payload.
        /// </summary>
        internal static JObject BuildAttachmentPayload(out string[] diagnostics)
        {
            var diag = new List<string>();
            var ctx = TestReportViewModel.BuildContextPayload(out var ctxDiag);
            diag.AddRange(ctxDiag);
            var payload = new JObject
            {
                ["reportContext"] = ctx
            };

            // Runs before the document checks, so the support bundle is attached even when no
            // drawing is open.
            AddSupportBundle(payload, ctx, diag);

            var doc = Managers.DocumentManager.ActiveDocument;
            if (doc == null)
            {
                diag.Add("ActiveDocument is null");
                diagnostics = diag.ToArray();
                return payload;
            }

            diag.Add($"ActiveDocument.Name={doc.Name}");

            if (doc.Database != null)
            {
                string dwgPath = null;
                // Reading Filename can throw; that case is recorded and handled like an unsaved
                // drawing.
                try { dwgPath = doc.Database.Filename; } catch (SystemException ex) { diag.Add("Database.Filename threw: " + ex.Message); }
                if (string.IsNullOrWhiteSpace(dwgPath))
                    diag.Add("DWG: Database.Filename is empty (save the drawing to disk for DWG auto-attach)");
                else if (!System.IO.File.Exists(dwgPath))
                    diag.Add("DWG: path does not exist: " + dwgPath);
                else
                {
                    var dwgInfo = new System.IO.FileInfo(dwgPath);
                    diag.Add($"DWG: path={dwgPath}, size={dwgInfo.Length}");
                    // An empty or oversized file is skipped before any read. Example: a 50 MiB
                    // drawing exceeds 41,943,040 bytes and is only noted in diagnostics.
                    if (dwgInfo.Length == 0)
                        diag.Add("DWG: file is empty, skip");
                    else if (dwgInfo.Length > MaxAutoAttachBytes)
                        diag.Add($"DWG: exceeds MaxAutoAttachBytes ({MaxAutoAttachBytes}), skip");
                    else if (TryReadFileBytesWithShare(dwgPath, MaxAutoAttachBytes, out var dwgBytes, out var readReason))
                    {
                        // Reuses the attachments object that AddSupportBundle may have created, so
                        // its files and errors entries are kept next to dwg.
                        var attachments = payload["attachments"] as JObject ?? new JObject();
                        attachments["dwg"] = new JObject
                        {
                            ["fileName"] = dwgInfo.Name,
                            ["base64"] = Convert.ToBase64String(dwgBytes)
                        };
                        payload["attachments"] = attachments;
                        diag.Add("DWG: embedded in payload");
                    }
                    else
                        diag.Add("DWG: read failed: " + (readReason ?? "unknown"));
                }
            }
            else diag.Add("Database is null");

            diagnostics = diag.ToArray();
            return payload;
        }

        /// <summary>
        /// Creates a new support bundle zip on disk and lists it as the only entry in
        /// attachments.files. On a caught I/O, access or argument failure it adds an error message
        /// instead.
        /// </summary>
        private static void AddSupportBundle(JObject payload, JObject reportContext, List<string> diagnostics)
        {
            try
            {
                var crashBundlesRoot = DesktopHostPaths.GetCrashBundlesDirectoryPath();
                // The folder name uses UTC time down to milliseconds, so bundles made within the
                // same second still get separate folders.
                var bundleDirectory = DesktopHostPaths.CombineUnder(
                    crashBundlesRoot,
                    "manual-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
                var reportPath = DesktopHostPaths.CombineUnder(bundleDirectory, "lordetec-support-bundle.zip");
                var bundlePath = SupportBundleFactory.Create(
                    reportPath,
                    reportContext: reportContext,
                    activity: PluginActivityTracker.ReadCurrentSnapshot(),
                    sessionEndUtc: DateTime.UtcNow);
                // Pruning runs only after the new bundle exists.
                DesktopHostPaths.PruneOldCrashBundleDirectories();

                var bundleInfo = new System.IO.FileInfo(bundlePath);
                var attachments = payload["attachments"] as JObject ?? new JObject();
                // Assigning files replaces any earlier list. localPath is for the host only, which
                // converts it to an attachmentId before script can see it.
                attachments["files"] = new JArray
                {
                    new JObject
                    {
                        ["fileName"] = bundleInfo.Name,
                        ["mimeType"] = "application/zip",
                        ["localPath"] = bundleInfo.FullName,
                        ["fileSize"] = bundleInfo.Length,
                        ["required"] = true,
                        ["selectedByDefault"] = true
                    }
                };
                payload["attachments"] = attachments;
                diagnostics.Add("Support bundle: " + bundleInfo.FullName);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                diagnostics.Add("Support bundle: failed: " + ex.Message);
                // The bundle is marked required, so its absence is reported to the page as an
                // error rather than silently dropped.
                AddRequiredAttachmentError(payload, "The required LORDETEC support bundle could not be attached: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one message to attachments.errors, creating attachments and the errors array if
        /// they are missing; each call adds another entry, even for duplicate text.
        /// </summary>
        internal static void AddRequiredAttachmentError(JObject payload, string message)
        {
            var attachments = payload["attachments"] as JObject ?? new JObject();
            var errors = attachments["errors"] as JArray ?? new JArray();
            errors.Add(message);
            attachments["errors"] = errors;
            payload["attachments"] = attachments;
        }
    }

    /// <summary>
    /// Exposed to the bug report WebView2 (same-origin script) via AddHostObjectToScript.
    /// </summary>
    [ComVisible(true)]
    public sealed class BugReportAttachmentsHost
    {
        /// <summary>
        /// Current payload JSON as script sees it, with local paths already replaced by ids.
        /// </summary>
        private string _payloadJson;
        private BugReportLocalFileAccess _localFileAccess;
        /// <summary>
        /// Map from attachment id to full local path. It is only extended and never pruned, so ids
        /// handed out earlier stay valid after later updates.
        /// </summary>
        private Dictionary<string, string> _attachmentPaths;
        /// <summary>
        /// Guards the three fields above so a payload update is seen as a whole.
        /// </summary>
        private readonly object _sync = new object();

        public BugReportAttachmentsHost(string payloadJson)
        {
            UpdatePayload(payloadJson);
        }

        public string GetPayload()
        {
            lock (_sync)
            {
                return _payloadJson;
            }
        }

        /// <summary>
        /// Updates the already exposed host's JSON, replacing local file paths with opaque attachment ids.
        /// </summary>
        internal void UpdatePayload(string payloadJson)
        {
            lock (_sync)
            {
                var paths = new Dictionary<string, string>(_attachmentPaths ?? new Dictionary<string, string>(), StringComparer.Ordinal);
                _payloadJson = BuildOpaquePayload(payloadJson ?? string.Empty, paths);
                _attachmentPaths = paths;
                _localFileAccess = new BugReportLocalFileAccess(new ReadOnlyDictionary<string, string>(paths));
            }
        }

        /// <summary>
        /// Takes the current file-access object under the lock and reads outside it, so a slow read
        /// does not block GetPayload or UpdatePayload.
        /// </summary>
        public string ReadFileSlice(string attachmentId, long offset, int length)
        {
            BugReportLocalFileAccess localFileAccess;
            lock (_sync)
            {
                localFileAccess = _localFileAccess;
            }
            return localFileAccess.ReadBase64Slice(attachmentId, offset, length);
        }

        public long GetLocalFileSize(string attachmentId)
        {
            BugReportLocalFileAccess localFileAccess;
            lock (_sync)
            {
                localFileAccess = _localFileAccess;
            }
            return localFileAccess.GetFileSizeBytes(attachmentId);
        }

        /// <summary>
        /// Returns compact JSON in which every file entry with a usable path carries an
        /// attachmentId instead of a path. New ids are added to attachmentPaths. Blank or
        /// unparseable input gives an empty string.
        /// </summary>
        private static string BuildOpaquePayload(
            string payloadJson,
            IDictionary<string, string> attachmentPaths)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return string.Empty;
            }

            JObject payload;
            try
            {
                payload = JObject.Parse(payloadJson);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return string.Empty;
            }

            // Without an attachments section, files is looked for at the top level of the payload.
            var attachmentSection = payload["attachments"] ?? payload;
            if (attachmentSection["files"] is not JArray files)
            {
                return payload.ToString(Newtonsoft.Json.Formatting.None);
            }

            foreach (var token in files)
            {
                if (token is not JObject file)
                {
                    continue;
                }

                // Both camel-case and Pascal-case property names are accepted.
                var localPath = file["localPath"]?.ToString() ?? file["LocalPath"]?.ToString();
                if (string.IsNullOrWhiteSpace(localPath))
                {
                    continue;
                }

                try
                {
                    // GetFullPath normalizes the path so that two spellings of one file match, and
                    // it throws on an invalid path.
                    var normalizedPath = System.IO.Path.GetFullPath(localPath);
                    // Linear, case-insensitive search by path; if nothing matches, the default
                    // pair has a null key, which leads to a new id below.
                    var attachmentId = System.Linq.Enumerable.FirstOrDefault(
                        attachmentPaths,
                        item => string.Equals(
                            item.Value,
                            normalizedPath,
                            StringComparison.OrdinalIgnoreCase)).Key;
                    if (string.IsNullOrWhiteSpace(attachmentId))
                    {
                        // The "N" format gives 32 hex digits with no dashes; the random id reveals
                        // nothing about the path.
                        attachmentId = "attachment-" + Guid.NewGuid().ToString("N");
                        attachmentPaths.Add(attachmentId, normalizedPath);
                    }
                    file["attachmentId"] = attachmentId;
                    // Both spellings are removed so that no local path reaches script.
                    file.Remove("localPath");
                    file.Remove("LocalPath");
                }
                catch (ArgumentException)
                {
                    file.Remove("localPath");
                    file.Remove("LocalPath");
                }
                catch (System.IO.IOException)
                {
                    file.Remove("localPath");
                    file.Remove("LocalPath");
                }
            }

            return payload.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// Exposed to the PreFileCheck hold-up WebView2 via AddHostObjectToScript. Script reads the
    /// gate decision JSON through hostObjects.preFileCheckHoldUp.GetPayload().
    /// </summary>
    [ComVisible(true)]
    public sealed class PreFileCheckHoldUpHost
    {
        /// <summary>
        /// Fixed at construction; a null input becomes an empty string, so script always gets a
        /// string back.
        /// </summary>
        private readonly string _payloadJson;

        public PreFileCheckHoldUpHost(string payloadJson)
        {
            _payloadJson = payloadJson ?? string.Empty;
        }

        public string GetPayload()
        {
            return _payloadJson;
        }
    }

    internal static class PreFileCheckHoldUpHostRegistrar
    {
        private const string LogPrefix = "[PreFileCheckHoldUp]";

        /// <summary>
        /// Serializes the decision with default JSON settings and registers it. A null decision or
        /// an uninitialized view does nothing, and registration failures are only logged.
        /// </summary>
        public static void TryRegister(WebView2 webView, Core.PreFileCheck.PreFileCheckGateDecision decision)
        {
            if (decision == null || webView?.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(decision);
                webView.CoreWebView2.AddHostObjectToScript(
                    "preFileCheckHoldUp",
                    new PreFileCheckHoldUpHost(json));
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript(preFileCheckHoldUp) OK, status={decision.Status}", null);
            }
            catch (COMException comEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", comEx);
            }
            catch (InvalidOperationException invEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", invEx);
            }
            catch (ArgumentException argEx)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} AddHostObjectToScript failed", argEx);
            }
        }
    }
}
