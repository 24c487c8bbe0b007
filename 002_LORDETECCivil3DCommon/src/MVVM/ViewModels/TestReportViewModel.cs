/*
 * Gathers context about the running Civil 3D session and the active drawing into a JSON object and
 * sends it to a WebView2 page as a testReportContext message. OnLoaded builds the payload once and
 * stores it with the WebView. TryPostContextPayloadForRequest answers each
 * requestTestReportContext message with that stored payload, building it on first demand if
 * loading did not. The processing context is layered from the drawing path, the pending wizard
 * layer configuration, values read from the project JSON file and the plugin activity snapshot.
 * Recoverable problems are collected as diagnostic strings and logged rather than thrown.
 */
using LORDETEC.Civil3D.Common.Diagnostics;
#nullable disable
namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Runtime;
    using Exception = System.Exception;
    using LORDETEC.Civil3D.Common.Configuration;
    using LORDETEC.Civil3D.Common.Environments;
    using LORDETEC.Civil3D.Common.Loggers;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.MVVM.Models;
    using LORDETEC.Civil3D.Common.Services;
    using Microsoft.Web.WebView2.Wpf;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Test report ViewModel. Builds the C# context (document path, session info,
    /// project JSON content) and posts it to JavaScript via PostWebMessageAsJson when the page requests it.
    /// </summary>
    public class TestReportViewModel : ViewModelBase
    {
        private const string LogPrefix = "[TestReport]";

        /// <summary>WebView passed to OnLoaded, kept for later requestTestReportContext handling.</summary>
        private WebView2 _testReportWebView;

        /// <summary>Context payload built on load, or on the first request if loading did not build it.</summary>
        private JObject _testReportPayload;

        /// <inheritdoc />
        public override void OnLoaded(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            base.OnLoaded(webView);

            // Without CoreWebView2 nothing is built or stored, but a later request that supplies a
            // WebView can still trigger a lazy build.
            if (webView?.CoreWebView2 == null)
            {
                WebView2InitLogger.Instance.LogMessage("[TestReport] OnLoaded: CoreWebView2 is null", null);
                return;
            }

            try
            {
                // Built once and reused for every later request, so the payload reflects the
                // drawing and project JSON as they were at load time.
                _testReportPayload = BuildContextPayload(out var diagnostics);

                foreach (var msg in diagnostics)
                {
                    WebView2InitLogger.Instance.LogMessage($"{LogPrefix} {msg}", null);
                }

                // Stored only after the build succeeds; if BuildContextPayload throws, both fields
                // keep their previous values.
                _testReportWebView = webView;
                WebView2InitLogger.Instance.LogMessage("[TestReport] payload ready", null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} OnLoaded failed", ex);
            }
        }

        /// <summary>
        /// Handles a requestTestReportContext message from the page by posting the context payload.
        /// </summary>
        /// <param name="message">Raw WebView message JSON.</param>
        /// <param name="webViewFromHost">Host-supplied WebView.</param>
        public void TryPostContextPayloadForRequest(string message, WebView2 webViewFromHost)
        {
            // An initialized host WebView replaces the stored one; otherwise the WebView stored
            // earlier is used.
            if (webViewFromHost?.CoreWebView2 != null)
            {
                _testReportWebView = webViewFromHost;
            }

            // With no usable WebView the message is ignored and no payload is built.
            if (_testReportWebView?.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                // A null, empty or non-object message makes the parse throw a JsonException, which
                // is logged by the first handler.
                var root = JObject.Parse(message ?? string.Empty);
                // Exact ordinal match; any other message type returns without posting, so this
                // method can receive every page message.
                if (!string.Equals(root["type"]?.Value<string>(), "requestTestReportContext", StringComparison.Ordinal))
                {
                    return;
                }

                // Builds lazily only when OnLoaded did not produce a payload; afterwards the same
                // object is posted on every request.
                if (_testReportPayload == null)
                {
                    _testReportPayload = BuildContextPayload(out var diagnostics);
                    foreach (var msg in diagnostics)
                    {
                        WebView2InitLogger.Instance.LogMessage($"{LogPrefix} lazy {msg}", null);
                    }
                }

                PostTestReportContext(_testReportWebView, _testReportPayload);
            }
            catch (JsonException jsonEx)
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"{LogPrefix} TryPostContextPayloadForRequest failed while parsing JSON",
                    jsonEx);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} TryPostContextPayloadForRequest failed", ex);
            }
        }

        /// <summary>
        /// Catches its own errors, so a failed post is only logged and never reaches the caller.
        /// </summary>
        static void PostTestReportContext(WebView2 webView, JObject payload)
        {
            try
            {
                if (webView?.CoreWebView2 == null)
                {
                    return;
                }

                // The page receives {"type":"testReportContext","payload":{...}}.
                var envelope = new JObject
                {
                    ["type"] = "testReportContext",
                    ["payload"] = payload
                };

                var json = envelope.ToString(Formatting.None);
                webView.CoreWebView2.PostWebMessageAsJson(json);
                // The logged length is the character count of the compact JSON.
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} PostWebMessageAsJson sent, length={json.Length}", null);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"{LogPrefix} PostWebMessageAsJson failed", ex);
            }
        }

        /// <summary>
        /// Returns the context together with the diagnostics gathered while building it; exceptions
        /// other than the ones handled inside propagate to the caller.
        /// </summary>
        internal static JObject BuildContextPayload(out string[] diagnostics)
        {
            var diag = new List<string>();

            var context = new JObject
            {
                ["plugin_version"] = EnvironmentManager.Instance.Version,
                ["civil3d_version"] = BuildCivil3DVersionDisplay(),
                ["hardware_snapshot"] = ReportContextFactory.BuildHardwareSnapshot(
                    Civil3DVersionInfo.BuildPayload(),
                    GetCivil3DBuild()),
                ["processing_context"] = BuildProcessingContext(diag),
            };

            // Copies the testing IDs from the processing context to the top level only when they
            // are non-blank, e.g. processing_context.testing_file_id "abc" also appears as
            // testing_file_id "abc", while a blank ID stays absent.
            var tp = context["processing_context"];
            var tid = (string)tp?["testing_file_id"];
            var tv = (string)tp?["testing_file_version_id"];
            if (!string.IsNullOrWhiteSpace(tid))
            {
                context["testing_file_id"] = tid;
            }

            if (!string.IsNullOrWhiteSpace(tv))
            {
                context["testing_file_version_id"] = tv;
            }

            diagnostics = diag.ToArray();
            return context;
        }

        /// <summary>
        /// Builds the processing context for the active drawing, its project JSON and the current plugin session.
        /// </summary>
        private static JObject BuildProcessingContext(List<string> diagnostics)
        {
            // "source" is always set, so even without an active document the context has this one
            // field.
            var context = new JObject
            {
                ["source"] = "civil3d_plugin"
            };

            var doc = DocumentManager.ActiveDocument;
            if (doc == null)
            {
                // Returning here skips the document fields, the project JSON and the activity
                // snapshot.
                diagnostics.Add("ActiveDocument is null");
                return context;
            }

            context["document_name"] = doc.Name ?? string.Empty;
            TryAddDrawingPath(context, doc, diagnostics);
            // Must run before TryAddProjectJson: that method fills layer_configuration only when
            // it is still absent, so the wizard value wins.
            TryAddPendingWizardPayload(context, doc, diagnostics);

            TryAddProjectJson(context, doc, diagnostics);

            var activitySnapshot = PluginActivityTracker.ReadCurrentSnapshot();

            context["process_session_id"] = activitySnapshot.ProcessSessionId;
            // A default DateTime means the session start is unknown and is sent as JSON null.
            context["activity_started_utc"] = activitySnapshot.SessionStartedUtc == default
                ? JValue.CreateNull()
                : JToken.FromObject(activitySnapshot.SessionStartedUtc);
            context["activity_ended_utc"] = activitySnapshot.SessionEndedUtc.HasValue
                ? JToken.FromObject(activitySnapshot.SessionEndedUtc.Value)
                : JValue.CreateNull();

            context["operation"] = activitySnapshot.Operation;

            // A project_id read from the project JSON wins; the activity snapshot fills it only
            // when it is absent or blank.
            if (string.IsNullOrWhiteSpace((string)context["project_id"]) &&
                !string.IsNullOrWhiteSpace(activitySnapshot.ProjectId))
            {
                context["project_id"] = activitySnapshot.ProjectId;
            }

            return context;
        }

        private static void TryAddDrawingPath(JObject context, Document doc, List<string> diagnostics)
        {
            try
            {
                var database = doc.Database;
                var path = database?.Filename;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Set only for a non-blank filename; otherwise both keys stay absent.
                    context["drawing_file_name"] = System.IO.Path.GetFileName(path);
                    context["drawing_path"] = path;
                }
            }
            catch (System.SystemException ex)
            {
                // The failure is recorded and the remaining context fields are still added.
                diagnostics.Add($"Database.Filename threw: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the pending wizard layer configuration to the processing context.
        /// </summary>
        private static void TryAddPendingWizardPayload(JObject context, Document doc, List<string> diagnostics)
        {
            var layerConfiguration = WizardStateService.GetPendingWizard2DPayload(doc);
            // With no pending wizard payload, layer_configuration is left for TryAddProjectJson to
            // fill from the project file.
            if (layerConfiguration == null)
            {
                diagnostics.Add("Pending wizard LayerConfiguration: none");
                return;
            }

            var configurationObject = JObject.FromObject(layerConfiguration);
            context["layer_configuration"] = configurationObject.DeepClone();

            diagnostics.Add("Pending wizard LayerConfiguration: captured");
        }

        private static void TryAddProjectJson(JObject context, Document doc, List<string> diagnostics)
        {
            var jsonPath = PersistentFileIdService.GetUnclassifiedProjectJsonPath(doc);
            // project_json_path is always present and holds an empty string when the service
            // returns null.
            context["project_json_path"] = jsonPath ?? string.Empty;

            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
            {
                diagnostics.Add("Project JSON: file does not exist");
                return;
            }

            try
            {
                var info = new FileInfo(jsonPath);
                context["project_json_file_name"] = info.Name;
                // This is the on-disk size in bytes, which can differ from the character count of
                // the decoded content.
                context["project_json_byte_size"] = info.Length;

                var content = ReadAllTextWithShare(jsonPath);
                // Whitespace-only content stops here after the file name and size are recorded,
                // but before the hash and identifiers.
                if (string.IsNullOrWhiteSpace(content))
                {
                    diagnostics.Add("Project JSON: empty");
                    return;
                }

                // Parsing comes before hashing, so invalid JSON or a non-object root yields no
                // hash and ends in the JsonException handler.
                var raw = JObject.Parse(content);
                // The hash covers the decoded text re-encoded as UTF-8, so it can differ from a
                // hash of the raw file bytes, e.g. when the file starts with a byte-order mark.
                context["project_json_content_hash"] = ReportContextFactory.ComputeSha256Hex(Encoding.UTF8.GetBytes(content));

                CopyProjectIdentifiers(raw, context);

                // Metadata.TestRunReplayContext takes priority; the top-level
                // test_run_replay_context is used only if the first yields nothing and it is an
                // object.
                if (raw["Metadata"] is JObject metadata &&
                    TryReadJsonToken(metadata["TestRunReplayContext"], out var replayContext))
                {
                    context["test_run_replay_context"] = replayContext;
                }

                if (context["test_run_replay_context"] == null)
                {
                    context["test_run_replay_context"] = (raw["test_run_replay_context"] as JObject)?.DeepClone();
                }

                // The PascalCase key is tried before the camelCase one.
                var layerConfiguration = raw["LayerConfiguration"] ?? raw["layerConfiguration"];
                if (context["layer_configuration"] == null)
                {
                    context["layer_configuration"] = layerConfiguration?.DeepClone();
                }

                diagnostics.Add("Project JSON: captured");
            }
            catch (Exception ex) when (
                ex is System.IO.IOException ||
                ex is System.UnauthorizedAccessException ||
                ex is JsonException ||
                ex is System.ArgumentException ||
                ex is System.NotSupportedException ||
                ex is System.Security.SecurityException)
            {
                // Only the listed exception types become diagnostics; any other exception
                // propagates out of BuildContextPayload.
                diagnostics.Add($"Project JSON: read failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for a missing token, JSON null or a blank string. A string holding JSON is
        /// parsed into structure, e.g. "{\"a\":1}" becomes an object. A string that is not valid
        /// JSON is kept as a copy of the string.
        /// </summary>
        private static bool TryReadJsonToken(JToken token, out JToken value)
        {
            value = null;
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            // A string value is parsed as JSON when possible.
            if (token.Type == JTokenType.String)
            {
                var raw = token.Value<string>();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                try
                {
                    value = JToken.Parse(raw);
                    return true;
                }
                catch (JsonException)
                {
                    value = token.DeepClone();
                    return true;
                }
            }

            value = token.DeepClone();
            return true;
        }

        private static void CopyProjectIdentifiers(JObject source, JObject target)
        {
            CopyFirstPresent(source, target, "project_id", "project_id", "ProjectId");
            CopyFirstPresent(source, target, "testing_file_id", "testing_file_id", "TestingFileId");
            CopyFirstPresent(source, target, "testing_file_version_id", "testing_file_version_id", "TestingFileVersionId");
            CopyFirstPresent(source, target, "lot_set_id", "lot_set_id", "LotSetId");
            CopyFirstPresent(source, target, "solution_id", "solution_id", "SolutionId");
            CopyFirstPresent(source, target, "job_id", "job_id", "JobId");
        }

        /// <summary>
        /// Copies the first input name whose value is present and not JSON null, e.g. project_id
        /// null with ProjectId "x" gives target project_id "x"; if none qualifies, the target is
        /// left untouched.
        /// </summary>
        private static void CopyFirstPresent(JObject source, JObject target, string outputName, params string[] inputNames)
        {
            if (source == null)
            {
                return;
            }

            // Only JSON null is skipped; an empty string counts as present and is copied.
            var value = inputNames
                .Select(inputName => source[inputName])
                .FirstOrDefault(candidate => candidate != null && candidate.Type != JTokenType.Null);
            if (value != null)
            {
                target[outputName] = value.DeepClone();
            }
        }

        private static string ReadAllTextWithShare(string path)
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var stream = new FileStream(
                       path,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite,
                       bufferSize: 8192,
                       FileOptions.SequentialScan))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Joins the parts as "version (build)" when both are non-blank, e.g. "A" and "B" give "A
        /// (B)". Otherwise it returns whichever is non-blank, or the build value when both are
        /// blank.
        /// </summary>
        private static string BuildCivil3DVersionDisplay()
        {
            var version = WindowFocusHelper.GetC3DVersion();
            var build = GetCivil3DBuild();
            if (!string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(build))
            {
                return version + " (" + build + ")";
            }

            return string.IsNullOrWhiteSpace(version) ? build : version;
        }

        /// <summary>
        /// Display name of the running Civil 3D build.
        /// </summary>
        private static string GetCivil3DBuild()
        {
            return Civil3DVersionInfo.BuildDisplayName();
        }
    }
}
