/*
 * Collects plugin telemetry events and sends them to a PostHog capture endpoint in the background.
 * PluginTelemetry lazily builds one shared PostHogTelemetryClient from loaded configuration and
 * wraps its calls so that failures never escape. PluginWorkflowTelemetryScope emits a started
 * event when it is constructed and at most one completed, cancelled or failed event, and it
 * records the active command for its document key. The client adds default properties and an
 * inferred flow, queues the event, and lets a background worker try each send up to three times.
 * Events that still fail are appended to a disk file, which an enabled client reloads into its
 * queue when constructed. PluginTelemetryCorrelation supplies a per-process id and an installation
 * id shared across processes, and ProgressTelemetryTaskFilter screens progress task names.
 */
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Static entry point for plugin code; its members swallow exceptions so that telemetry errors
    /// cannot reach the caller.
    /// </summary>
    public static class PluginTelemetry
    {
        /// <summary>
        /// Guards creation of _client so that concurrent first accesses build only one client.
        /// </summary>
        private static readonly object _sync = new object();
        private static PostHogTelemetryClient _client;

        /// <summary>
        /// Configuration is read only here, on first access to Client, so the cached client keeps
        /// the settings loaded at that moment.
        /// </summary>
        private static PostHogTelemetryClient CreateClient()
        {
            var config = PostHogTelemetryConfig.Load();
            return new PostHogTelemetryClient(config);
        }

        /// <summary>
        /// Double-checked lazy initialization: the unlocked read returns an already built client
        /// quickly, and the ??= inside the lock builds it only if no other thread did so first.
        /// </summary>
        public static PostHogTelemetryClient Client
        {
            get
            {
                if (_client != null)
                {
                    return _client;
                }

                lock (_sync)
                {
                    _client ??= CreateClient();
                }

                return _client;
            }
        }

        private static PostHogTelemetryClient EnsureClientEnabled()
        {
            var client = Client;
            _ = client.IsEnabled;
            return client;
        }

        /// <summary>
        /// A disabled client drops the event here. Any exception is swallowed, including one thrown
        /// while loading configuration or constructing the client.
        /// </summary>
        public static void Capture(
            string eventName,
            IDictionary<string, object> properties = null)
        {
            try
            {
                var client = EnsureClientEnabled();
                if (client == null || !client.IsEnabled)
                {
                    return;
                }

                client.Capture(eventName, properties);
            }
            catch
            {
                // Telemetry must never impact plugin behavior.
            }
        }

        /// <summary>
        /// Does not check IsEnabled; the client's FeatureFlagsEnabled and ApiKey settings decide
        /// whether flags are queried. Returns a completed null task if obtaining the client throws.
        /// </summary>
        public static Task<bool?> EvaluateBooleanFlagAsync(string flagKey)
        {
            try
            {
                return Client.EvaluateBooleanFlagAsync(flagKey);
            }
            catch
            {
                return Task.FromResult<bool?>(null);
            }
        }

        /// <summary>
        /// Calls contextProvider once and overlays additionalProperties, so the additional value
        /// wins on a key clash; e.g. context {"stage":"a"} plus {"stage":"b"} sends "b". The
        /// dictionary returned by the provider is modified in place.
        /// </summary>
        public static void CaptureWithContext(
            string eventName,
            Func<Dictionary<string, object>> contextProvider,
            Dictionary<string, object> additionalProperties = null)
        {
            var merged = contextProvider?.Invoke() ?? new Dictionary<string, object>();
            if (additionalProperties != null)
            {
                foreach (var entry in additionalProperties)
                {
                    merged[entry.Key] = entry.Value;
                }
            }

            Capture(eventName, merged);
        }

        /// <summary>
        /// Returns an already completed task when the client is disabled or cannot be obtained, so
        /// callers can always await the result.
        /// </summary>
        public static Task FlushAsync()
        {
            try
            {
                var client = EnsureClientEnabled();
                return client?.IsEnabled != true
                    ? Task.CompletedTask
                    : client.FlushAsync();
            }
            catch
            {
                return Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Brackets one plugin command. The first call to Complete, Cancel or Fail emits the matching
    /// terminal event with duration_ms, and later terminal calls are ignored. Disposing without a
    /// terminal call emits nothing and only clears the document's active command.
    /// </summary>
    public sealed class PluginWorkflowTelemetryScope : IDisposable
    {
        private readonly string _commandName;
        private readonly string _documentKey;
        private readonly Func<Dictionary<string, object>> _contextFactory;
        private readonly Action<string, IDictionary<string, object>> _capture;
        /// <summary>
        /// Starts at field initialization, before the constructor body runs, so duration_ms also
        /// includes the capture of the started event.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Set once by FinalizeScope; it makes the terminal methods and Dispose idempotent.
        /// </summary>
        private bool _terminalStateEmitted;

        public PluginWorkflowTelemetryScope(
            string commandName,
            string documentKey,
            Func<Dictionary<string, object>> contextFactory = null,
            Action<string, IDictionary<string, object>> capture = null)
        {
            _commandName = commandName;
            _documentKey = documentKey;
            // These defaults keep BuildProperties and event emission working when callers pass
            // null, and they let a caller route events somewhere other than PluginTelemetry.
            _contextFactory = contextFactory ?? (() => new Dictionary<string, object>());
            _capture = capture ?? ((eventName, props) => PluginTelemetry.Capture(eventName, props));

            // The active command is recorded for this document key before the started event is
            // sent; FinalizeScope or Dispose clears it again.
            PluginTelemetrySessionContextService.SetActiveCommand(_documentKey, _commandName);

            var startProps = BuildProperties();
            _capture("plugin_command_started", startProps);
        }

        public void Complete()
        {
            if (_terminalStateEmitted)
            {
                return;
            }

            var completedProps = BuildProperties();
            // Milliseconds since the scope was constructed; e.g. 1532 for a command that ran about
            // one and a half seconds.
            completedProps["duration_ms"] = _stopwatch.ElapsedMilliseconds;
            _capture("plugin_command_completed", completedProps);
            FinalizeScope();
        }

        /// <summary>
        /// A blank stage falls back to "workflow" and a blank message to "Operation cancelled.".
        /// The error code is always operation_cancelled.
        /// </summary>
        public void Cancel(string stage, string message)
        {
            if (_terminalStateEmitted)
            {
                return;
            }

            var cancelledProps = BuildProperties();
            cancelledProps["duration_ms"] = _stopwatch.ElapsedMilliseconds;
            cancelledProps["error_stage"] = string.IsNullOrWhiteSpace(stage) ? "workflow" : stage;
            cancelledProps["error_code"] = "operation_cancelled";
            cancelledProps["error_message"] = string.IsNullOrWhiteSpace(message) ? "Operation cancelled." : message;
            _capture("plugin_command_cancelled", cancelledProps);
            FinalizeScope();
        }

        /// <summary>
        /// The error code is the exception type's short name and the error message is its Message;
        /// e.g. an InvalidOperationException gives "InvalidOperationException". A null exception
        /// yields unknown_error and a generic message.
        /// </summary>
        public void Fail(Exception exception, string stage)
        {
            var errorCode = exception?.GetType().Name ?? "unknown_error";
            var errorMessage = exception?.Message ?? "Unhandled workflow failure.";
            Fail(errorCode, errorMessage, stage);
        }

        /// <summary>
        /// Blank values are replaced by defaults, so the failed event always carries non-empty
        /// error_stage, error_code and error_message.
        /// </summary>
        public void Fail(string errorCode, string errorMessage, string stage)
        {
            if (_terminalStateEmitted)
            {
                return;
            }

            var failedProps = BuildProperties();
            failedProps["duration_ms"] = _stopwatch.ElapsedMilliseconds;
            failedProps["error_stage"] = string.IsNullOrWhiteSpace(stage) ? "workflow" : stage;
            failedProps["error_code"] = string.IsNullOrWhiteSpace(errorCode) ? "unknown_error" : errorCode;
            failedProps["error_message"] = string.IsNullOrWhiteSpace(errorMessage) ? "Unhandled workflow failure." : errorMessage;
            _capture("plugin_command_failed", failedProps);
            FinalizeScope();
        }

        /// <summary>
        /// After a terminal event FinalizeScope has already cleared the active command, so only an
        /// unfinished scope needs clearing here.
        /// </summary>
        public void Dispose()
        {
            if (!_terminalStateEmitted)
            {
                PluginTelemetrySessionContextService.ClearActiveCommand(_documentKey);
            }
        }

        /// <summary>
        /// Calls the context factory for every event, so each event reflects the context at that
        /// moment. command_name overwrites any same-named key the factory supplied, and a null
        /// result is replaced by an empty dictionary.
        /// </summary>
        private Dictionary<string, object> BuildProperties()
        {
            var properties = _contextFactory() ?? new Dictionary<string, object>();
            properties["command_name"] = _commandName;
            return properties;
        }

        /// <summary>
        /// Marks the scope finished so that no second terminal event follows and Dispose skips its
        /// own clearing.
        /// </summary>
        private void FinalizeScope()
        {
            _terminalStateEmitted = true;
            PluginTelemetrySessionContextService.ClearActiveCommand(_documentKey);
        }
    }

    public static class ProgressTelemetryTaskFilter
    {
        /// <summary>
        /// Comparison ignores case, so "progress" and "PROGRESS" are filtered just like "Progress".
        /// </summary>
        private static readonly HashSet<string> IgnoredTaskNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ActivatePaletteTab",
            "ActivateDocument",
            "DocumentName",
            "PolylineDrawn",
            "Progress",
            "CancelProcess",
            "Ready to start",
            "UnknownTask"
        };

        /// <summary>
        /// Null, empty or whitespace names are never emitted; any other name is emitted unless it
        /// appears in the ignored set.
        /// </summary>
        public static bool ShouldEmit(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName))
            {
                return false;
            }

            return !IgnoredTaskNames.Contains(taskName);
        }
    }

    /// <summary>
    /// ProcessId is random for each process. InstallationId is persisted to a file, so processes
    /// that resolve the same path share it.
    /// </summary>
    public static class PluginTelemetryCorrelation
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// The Local\ prefix makes the named mutex visible to every process in the same Windows
        /// session, so concurrent plugin instances take turns creating the id file.
        /// </summary>
        private const string InstallationIdMutexName = @"Local\LORDETEC.Civil3D.PluginTelemetryCorrelation.InstallationId";
        private static string _processCorrelationId;
        private static string _installationId;

        /// <summary>
        /// Lazily created 32-character hexadecimal Guid without hyphens ("N" format), fixed for the
        /// life of the process, using the same double-checked pattern as PluginTelemetry.Client.
        /// </summary>
        public static string ProcessId
        {
            get
            {
                if (_processCorrelationId != null)
                {
                    return _processCorrelationId;
                }

                lock (Gate)
                {
                    _processCorrelationId ??= Guid.NewGuid().ToString("N");
                    return _processCorrelationId;
                }
            }
        }

        /// <summary>
        /// Loaded or created once per process and then cached. If the file cannot be used, the
        /// value falls back to ProcessId, and that fallback is cached too.
        /// </summary>
        public static string InstallationId
        {
            get
            {
                if (_installationId != null)
                {
                    return _installationId;
                }

                lock (Gate)
                {
                    return _installationId ?? (_installationId = LoadOrCreateInstallationId());
                }
            }
        }

        /// <summary>
        /// Only IOException, UnauthorizedAccessException and SecurityException fall back to
        /// ProcessId; other exceptions propagate to the InstallationId getter.
        /// </summary>
        private static string LoadOrCreateInstallationId()
        {
            try
            {
                var path = Path.Combine(
                    DesktopHostPaths.GetDesktopRootPath(),
                    "Telemetry",
                    "installation-id");

                return LoadOrCreateInstallationId(path);
            }
            catch (IOException)
            {
                return ProcessId;
            }
            catch (UnauthorizedAccessException)
            {
                return ProcessId;
            }
            catch (SecurityException)
            {
                return ProcessId;
            }
        }

        /// <summary>
        /// Under the mutex, returns an existing valid id or writes a new one through a temporary
        /// file. On I/O or permission errors it re-reads the file, which another process may have
        /// written meanwhile, before falling back to ProcessId.
        /// </summary>
        internal static string LoadOrCreateInstallationId(string path)
        {
            try
            {
                using (var mutex = new Mutex(false, InstallationIdMutexName))
                {
                    var ownsMutex = false;
                    try
                    {
                        try
                        {
                            // WaitOne has no timeout, so it blocks until no other process holds
                            // the mutex.
                            mutex.WaitOne();
                            ownsMutex = true;
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex is still acquired by this thread, so it must be
                            // released like a normal acquisition.
                            ownsMutex = true;
                        }

                        // The id is checked inside the mutex, so a process that waited behind
                        // another one picks up the id just written rather than creating a second
                        // one.
                        var existingId = ReadInstallationId(path);
                        if (existingId != null)
                        {
                            return existingId;
                        }

                        var installationId = Guid.NewGuid().ToString("N");
                        var directory = Path.GetDirectoryName(path);
                        if (!string.IsNullOrWhiteSpace(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // A unique temp name per attempt keeps concurrent writers apart. The
                        // complete id is written there first and then moved into place, so readers
                        // never see a partially written file.
                        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.WriteAllText(temporaryPath, installationId, Encoding.UTF8);
                            // File.Replace needs an existing destination, which is the case when
                            // the file held an id that did not parse; File.Move needs the
                            // destination to be absent.
                            if (File.Exists(path))
                            {
                                File.Replace(temporaryPath, path, null);
                            }
                            else
                            {
                                File.Move(temporaryPath, path);
                            }

                            return installationId;
                        }
                        finally
                        {
                            // After a successful Move or Replace the temp file no longer exists,
                            // so this only removes leftovers from a failed write.
                            DeleteTemporaryFile(temporaryPath);
                        }
                    }
                    finally
                    {
                        // The mutex is released only when it was acquired, because ReleaseMutex
                        // throws on a mutex the thread does not own.
                        if (ownsMutex)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (IOException)
            {
                return ReadInstallationId(path) ?? ProcessId;
            }
            catch (UnauthorizedAccessException)
            {
                return ReadInstallationId(path) ?? ProcessId;
            }
            catch (SecurityException)
            {
                return ReadInstallationId(path) ?? ProcessId;
            }
        }

        /// <summary>
        /// Best-effort cleanup; its failures are ignored so that they cannot replace the result or
        /// exception of the write.
        /// </summary>
        private static void DeleteTemporaryFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (SecurityException)
            {
            }
        }

        /// <summary>
        /// After trimming, accepts only a 32-digit hexadecimal Guid without hyphens and returns it
        /// through ToString("N"), so uppercase hex content comes back lowercase. A missing file,
        /// any other format or a read error returns null.
        /// </summary>
        private static string ReadInstallationId(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var candidate = File.ReadAllText(path).Trim();
                return Guid.TryParseExact(candidate, "N", out var parsed)
                    ? parsed.ToString("N")
                    : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (SecurityException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Queues events in memory and sends them to the capture endpoint from one background task; it
    /// also answers feature flag queries with a direct HTTP call.
    /// </summary>
    public sealed class PostHogTelemetryClient : IDisposable
    {
        /// <summary>
        /// Unit of the in-memory queue, and also the shape of each JSON line in the disk fallback
        /// file.
        /// </summary>
        private sealed class TelemetryEnvelope
        {
            public string EventName { get; set; }
            public Dictionary<string, object> Properties { get; set; }
        }

        private readonly PostHogTelemetryConfig _config;
        private readonly HttpClient _httpClient;
        private readonly ConcurrentQueue<TelemetryEnvelope> _queue = new ConcurrentQueue<TelemetryEnvelope>();
        /// <summary>
        /// Wakes the worker as soon as an event is queued, instead of leaving it to its 250 ms
        /// poll.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _worker;
        /// <summary>
        /// Serializes appends with the read-and-truncate of the disk queue file within this
        /// instance.
        /// </summary>
        private readonly object _fileLock = new object();

        /// <summary>
        /// Counts the oldest events discarded because the queue had reached MaxQueueSize.
        /// </summary>
        public long DroppedDueToQueueCap { get; private set; }
        public bool IsEnabled => _config.Enabled;

        public PostHogTelemetryClient(
            PostHogTelemetryConfig config,
            HttpMessageHandler messageHandler = null)
        {
            // A null config becomes a default instance, so _config is never null afterwards.
            _config = config ?? new PostHogTelemetryConfig();

            var baseUrl = (_config.Host ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://us.i.posthog.com";
            }

            _httpClient = messageHandler == null
                ? new HttpClient()
                : new HttpClient(messageHandler);
            _httpClient.BaseAddress = new Uri(baseUrl + "/");
            // Each HTTP call, flag evaluation included, gives up after 3 seconds.
            _httpClient.Timeout = TimeSpan.FromSeconds(3);

            // Events saved to disk by an earlier client are reloaded before the worker starts; a
            // disabled client leaves the file untouched.
            if (IsEnabled)
            {
                LoadDiskQueue();
            }

            // The worker also starts when telemetry is disabled; it then only polls an empty
            // queue.
            _worker = Task.Run(ProcessQueueAsync);
        }

        public void Capture(string eventName, IDictionary<string, object> properties = null)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(eventName))
            {
                return;
            }

            try
            {
                // Drops the oldest events until there is room; e.g. with MaxQueueSize 3 and three
                // events queued, one is removed before the new one is added. A failed TryDequeue
                // ends the loop if the worker has emptied the queue meanwhile.
                while (_queue.Count >= _config.MaxQueueSize && _queue.TryDequeue(out _))
                {
                    DroppedDueToQueueCap++;
                }

                // The copy ignores key case, so a caller's "Source" or "Flow" key suppresses the
                // default. Keys that differ only in case collapse into one, with the last winning,
                // and the caller's dictionary is not modified.
                var projected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (properties != null)
                {
                    foreach (var entry in properties)
                    {
                        projected[entry.Key] = entry.Value;
                    }
                }

                if (!projected.ContainsKey("source"))
                {
                    projected["source"] = "civil3d_plugin";
                }

                if (!projected.ContainsKey("surface"))
                {
                    projected["surface"] = "civil3d_plugin";
                }

                if (!projected.ContainsKey("distinct_id"))
                {
                    // Captured events default to the per-process id, whereas flag evaluation
                    // defaults to InstallationId.
                    projected["distinct_id"] = PluginTelemetryCorrelation.ProcessId;
                }

                // A flow that is present but null or blank is also replaced; e.g. an empty flow on
                // plugin_command_started with command_name "ExportDwg" becomes cad_export.
                if (!projected.ContainsKey("flow") ||
                    string.IsNullOrWhiteSpace(projected["flow"]?.ToString()))
                {
                    projected["flow"] = InferFlow(eventName, projected);
                }

                _queue.Enqueue(new TelemetryEnvelope
                {
                    EventName = eventName,
                    Properties = projected
                });
                // Because the signal follows Enqueue, the woken worker finds the event already
                // queued.
                _signal.Set();
            }
            catch
            {
                // best effort telemetry
            }
        }

        /// <summary>
        /// Returns null when flags are disabled, the ApiKey or flag key is blank, the response is
        /// unsuccessful, or anything throws. A non-null result means the response held a readable
        /// boolean for the key.
        /// </summary>
        public async Task<bool?> EvaluateBooleanFlagAsync(
            string flagKey,
            string distinctId = null,
            CancellationToken cancellationToken = default)
        {
            if (!_config.FeatureFlagsEnabled ||
                string.IsNullOrWhiteSpace(_config.ApiKey) ||
                string.IsNullOrWhiteSpace(flagKey))
            {
                return null;
            }

            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["token"] = _config.ApiKey,
                    ["distinct_id"] = string.IsNullOrWhiteSpace(distinctId)
                        ? PluginTelemetryCorrelation.InstallationId
                        : distinctId
                };

                using var content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8,
                    "application/json");
                // The caller's token applies in addition to the 3-second client timeout.
                using var response = await _httpClient.PostAsync(
                    "flags?v=2",
                    content,
                    cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var root = JObject.Parse(
                    await response.Content
                        .ReadAsStringAsync()
                        .ConfigureAwait(false));
                // The featureFlags object is checked first, then the flags field, which may be an
                // object or an array of entries carrying a key; e.g.
                // {"flags":{"beta":{"enabled":true}}} yields true for "beta".
                var featureFlags = root["featureFlags"] as JObject;
                return ReadBooleanToken(featureFlags?[flagKey]) ??
                    ReadBooleanFlag(root["flags"], flagKey);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Waits only until the worker has dequeued every event, so an envelope already taken may
        /// still be sending when this returns. The timeout is clamped to at least 250 ms and
        /// checked every 50 ms.
        /// </summary>
        public async Task FlushAsync(int timeoutMs = 3000)
        {
            if (!IsEnabled)
            {
                return;
            }

            var expiresAt = DateTime.UtcNow.AddMilliseconds(Math.Max(250, timeoutMs));
            while (!_queue.IsEmpty && DateTime.UtcNow < expiresAt)
            {
                // Signals again on each poll in case the worker is waiting.
                _signal.Set();
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Drains the whole queue on each wake-up, and at least every 250 ms without a signal,
        /// until _cts is cancelled. Exceptions are swallowed so that one failing envelope cannot
        /// stop the loop.
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    _signal.WaitOne(250);
                    while (_queue.TryDequeue(out var envelope))
                    {
                        await SendWithRetryAsync(envelope, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // keep loop alive
                }
            }
        }

        /// <summary>
        /// Tries up to three times, waiting 200 ms after the first failure and 400 ms after the
        /// second; a non-success status counts as a failure just like an exception. After the third
        /// failure the envelope is written to disk, but cancellation during a wait returns without
        /// saving.
        /// </summary>
        private async Task SendWithRetryAsync(TelemetryEnvelope envelope, CancellationToken cancellationToken)
        {
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // A new request is built for each attempt because one HttpRequestMessage
                    // cannot be sent twice.
                    using var request = BuildRequest(envelope);
                    using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch
                {
                    // let retry path handle it
                }

                if (attempt < maxAttempts)
                {
                    var delayMs = 200 * attempt;
                    try
                    {
                        await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        return;
                    }
                }
            }

            SaveToDisk(envelope);
        }

        private HttpRequestMessage BuildRequest(TelemetryEnvelope envelope)
        {
            // The anonymous type serializes with exactly these field names; @event escapes the C#
            // keyword so that the JSON field is "event".
            var payload = new
            {
                api_key = _config.ApiKey,
                @event = envelope.EventName,
                properties = envelope.Properties
            };

            var json = JsonConvert.SerializeObject(payload);
            var request = new HttpRequestMessage(HttpMethod.Post, "capture/");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// Chooses the flow from the event name first. For window, command, progress and
        /// web-message events it then uses command_name and, failing that, message_type; e.g.
        /// plugin_update_check_started gives plugin_updates, and plugin_window_opened without a
        /// usable command_name gives plugin_window.
        /// </summary>
        private static string InferFlow(string eventName, IDictionary<string, object> properties)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return "civil3d_plugin";
            }

            if (eventName.StartsWith("cad_export_", StringComparison.OrdinalIgnoreCase))
            {
                return "cad_export";
            }

            if (eventName.StartsWith("plugin_update_check_", StringComparison.OrdinalIgnoreCase))
            {
                return "plugin_updates";
            }

            // These are exact, case-sensitive comparisons, unlike the prefix checks above.
            if (eventName == "plugin_initialized" ||
                eventName == "plugin_ribbon_initialized" ||
                eventName == "plugin_sentry_initialized" ||
                eventName == "plugin_sentry_skipped" ||
                eventName == "plugin_sentry_failed")
            {
                return "plugin_startup";
            }

            if (eventName == "plugin_window_opened")
            {
                return InferFlowFromValue(TryGetString(properties, "command_name")) ?? "plugin_window";
            }

            if (eventName.StartsWith("plugin_command_", StringComparison.OrdinalIgnoreCase) ||
                eventName.StartsWith("plugin_progress_", StringComparison.OrdinalIgnoreCase) ||
                eventName == "plugin_web_message_received")
            {
                return InferFlowFromValue(TryGetString(properties, "command_name")) ??
                    InferFlowFromValue(TryGetString(properties, "message_type")) ??
                    "plugin_workflow";
            }

            return "civil3d_plugin";
        }

        /// <summary>
        /// Lowercases the value and keeps only letters and digits, so "Proceed To-2D" becomes
        /// "proceedto2d". Substrings are then tested in a fixed order and the first hit wins:
        /// "Export3D" maps to cad_export because export is tested before 3d. Any other non-empty
        /// value gives plugin_workflow, while empty input gives null so that callers try the next
        /// source.
        /// </summary>
        private static string InferFlowFromValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            var normalized = new string(raw.Trim().ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (normalized.Contains("cadexport") || normalized.Contains("export"))
            {
                return "cad_export";
            }

            if (normalized.Contains("run2d") || normalized.Contains("proceedto2d") || normalized.Contains("2d"))
            {
                return "wizard_2d";
            }

            if (normalized.Contains("run3d") || normalized.Contains("proceedto3d") || normalized.Contains("3d"))
            {
                return "wizard_3d";
            }

            if (normalized.Contains("update"))
            {
                return "plugin_updates";
            }

            if (normalized.Contains("bug"))
            {
                return "bug_report";
            }

            if (normalized.Contains("account") || normalized.Contains("login"))
            {
                return "account";
            }

            if (normalized.Contains("preset"))
            {
                return "preset_management";
            }

            if (normalized.Contains("review") || normalized.Contains("issue") || normalized.Contains("autofix"))
            {
                return "grading_prep_review";
            }

            if (normalized.Contains("wizard"))
            {
                return "wizard";
            }

            return "plugin_workflow";
        }

        /// <summary>
        /// Returns the value's ToString(), so numbers and other non-string values are converted; a
        /// missing key or a null value gives null.
        /// </summary>
        private static string TryGetString(IDictionary<string, object> properties, string key)
        {
            if (properties == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            if (!properties.TryGetValue(key, out var value) || value == null)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// Accepts a JSON boolean, a string parsed by bool.TryParse such as "True" or "false", or
        /// an object whose enabled or value field holds one of these. Anything else, including
        /// variant names, gives null.
        /// </summary>
        private static bool? ReadBooleanToken(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            if (token.Type == JTokenType.String)
            {
                return bool.TryParse(token.Value<string>(), out var parsed) ? parsed : null;
            }

            if (token.Type == JTokenType.Object)
            {
                return ReadBooleanToken(token["enabled"]) ??
                       ReadBooleanToken(token["value"]);
            }

            return null;
        }

        /// <summary>
        /// For an array, the first entry whose key matches exactly (ordinal) is read as an object
        /// through its enabled or value field.
        /// </summary>
        private static bool? ReadBooleanFlag(JToken flagsToken, string flagKey)
        {
            if (flagsToken is JObject flagObject)
            {
                return ReadBooleanToken(flagObject[flagKey]);
            }

            if (flagsToken is not JArray flagArray)
            {
                return null;
            }

            foreach (var entry in flagArray)
            {
                if (string.Equals(
                    entry["key"]?.ToString(),
                    flagKey,
                    StringComparison.Ordinal))
                {
                    return ReadBooleanToken(entry);
                }
            }

            return null;
        }

        /// <summary>
        /// Appends the envelope as one JSON line. Nothing is written when disk fallback is off or
        /// no path is set, and on any error the event is lost silently.
        /// </summary>
        private void SaveToDisk(TelemetryEnvelope envelope)
        {
            if (!_config.EnableDiskFallback || string.IsNullOrWhiteSpace(_config.DiskQueuePath))
            {
                return;
            }

            try
            {
                var dir = Path.GetDirectoryName(_config.DiskQueuePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var line = JsonConvert.SerializeObject(envelope);
                lock (_fileLock)
                {
                    File.AppendAllText(_config.DiskQueuePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // ignore disk fallback errors
            }
        }

        /// <summary>
        /// Reading and truncating under one lock keeps an append from SaveToDisk from landing
        /// between the two steps and being erased. Blank or malformed lines are skipped, and
        /// reloaded envelopes bypass the queue cap and the property defaults applied in Capture.
        /// </summary>
        private void LoadDiskQueue()
        {
            if (!_config.EnableDiskFallback || string.IsNullOrWhiteSpace(_config.DiskQueuePath))
            {
                return;
            }

            try
            {
                if (!File.Exists(_config.DiskQueuePath))
                {
                    return;
                }

                string[] lines;
                lock (_fileLock)
                {
                    lines = File.ReadAllLines(_config.DiskQueuePath);
                    File.WriteAllText(_config.DiskQueuePath, string.Empty);
                }

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        var envelope = JsonConvert.DeserializeObject<TelemetryEnvelope>(line);
                        if (envelope != null)
                        {
                            _queue.Enqueue(envelope);
                        }
                    }
                    catch
                    {
                        // skip malformed line
                    }
                }
            }
            catch
            {
                // ignore disk fallback load errors
            }
        }

        /// <summary>
        /// Gives pending events up to 500 ms to be dequeued, then cancels and wakes the worker and
        /// waits up to one second for it, before releasing the HTTP client and handles.
        /// </summary>
        public void Dispose()
        {
            try
            {
                FlushAsync(500).GetAwaiter().GetResult();
                _cts.Cancel();
                _signal.Set();
                _worker?.Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
                // ignore disposal failures
            }
            finally
            {
                _httpClient?.Dispose();
                _signal?.Dispose();
                _cts?.Dispose();
            }
        }
    }
}
