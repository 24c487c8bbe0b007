using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Telemetry;
using Newtonsoft.Json;

namespace Core
{
    /// <summary>
    /// Local HttpListener WebSocket endpoint. It broadcasts progress JSON to every open client and
    /// accepts only CancelExportToCad messages inbound.
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// Bumped when the protocol changes incompatibly. Sent to each new client
        /// in the ProtocolHello message under <c>protocolVersion</c>.
        /// </summary>
        public const int ProtocolVersion = 2;

        private HttpListener _listener = null!;
        private readonly List<WebSocket> _clients = new List<WebSocket>();
        private readonly object _clientsLock = new object();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly object _startLock = new object();
        private bool _running;
        private readonly int _port;
        private string? _lastTaskName;
        private double _lastPercentage;
        private const string CancelExportToCadTask = "CancelExportToCad";
        private const string ExportToCadCancelRequestedTask = "ExportToCadCancelRequested";
        // Bounds allocation per inbound message.
        private const int MaxInboundMessageBytes = 16 * 1024;
        private static volatile bool _isCadEnvironment;

        private sealed class InboundClientMessage
        {
            [JsonProperty("task")]
            public string? Task { get; set; }

            [JsonProperty("blockLotsUuid")]
            public string? BlockLotsUuid { get; set; }

            [JsonProperty("exportSessionId")]
            public int? ExportSessionId { get; set; }
        }

        /// <summary>
        /// Progress telemetry passes through a per-instance throttler built with the value 10.
        /// </summary>
        private readonly ProgressEventThrottler _progressTelemetryThrottler = new ProgressEventThrottler(10);

        public event Action? ClientConnected;

        public WebSocketServer(int port = 9000)
        {
            _port = port;
        }

        /// <summary>
        /// The unlocked _running check can let two concurrent callers both enter. The lock only
        /// serialises listener creation.
        /// </summary>
        public void Start()
        {
            if (_running) return;

            lock (_startLock)
            {
                _listener = new HttpListener();
                // only listen on localhost and use the progress path
                string listenerPrefix = $"http://localhost:{_port}/progress/";
                // The prefix binds only localhost and the /progress/ path, matching ListenerUrl in
                // WebSocketServerManager.
                _listener.Prefixes.Add(listenerPrefix);

                try
                {
                    _listener.Start();
                    _running = true;
                }
                catch (HttpListenerException ex)
                {
                    _running = false;
                    // The HttpListenerException is kept as InnerException, because the manager's
                    // port-retry loop filters on that exact shape.
                    throw new InvalidOperationException($"Failed to start WebSocket server on {_port}: {ex.Message}", ex);
                }
            }

            // The accept loop runs in the background, so Start returns as soon as the listener is
            // bound.
            _ = Task.Run(AcceptClientsAsync);
        }

        public void Stop()
        {
            // Cleared before the listener stops, so the accept loop exits instead of retrying
            // GetContextAsync.
            _running = false;

            // Snapshot then clear so we don't keep the lock during IO operations
            List<WebSocket> clientsSnapshot;
            lock (_clientsLock)
            {
                clientsSnapshot = _clients.ToList();
                _clients.Clear();
            }

            foreach (var client in clientsSnapshot)
            {
                try
                {
                    // Abort, not CloseAsync, so stopping never waits on a client's close
                    // handshake.
                    client?.Abort();
                    client?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed, safe to ignore
                }
                catch (WebSocketException)
                {
                    // Socket already closed/aborted; safe to ignore
                }
            }

            try
            {
                _listener?.Stop();
                _listener?.Close();
            }
            catch
            {
                // Listener may already be stopped/disposed; safe to ignore
            }
        }

        /// <summary>
        /// Runs until Stop. Any failure of GetContextAsync, including the one caused by stopping
        /// the listener, ends the loop.
        /// </summary>
        private async Task AcceptClientsAsync()
        {
            while (_running)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    break;
                }

                if (context.Request.IsWebSocketRequest && IsAllowedOrigin(context.Request.Headers["Origin"]))
                {
                    // A failed upgrade drops only this request; the accept loop keeps running.
                    HttpListenerWebSocketContext wsContext;
                    try
                    {
                        wsContext = await context.AcceptWebSocketAsync(null);
                    }
                    catch (Exception acceptEx) when (!ExceptionHelper.IsCriticalException(acceptEx))
                    {
                        continue;
                    }
                    lock (_clientsLock)
                    {
                        // Remove disposed/closed websocket instances before adding new ones
                        _clients.RemoveAll(c => c == null || c.State != WebSocketState.Open);
                        // The client is registered before the hello is sent. A broadcast can
                        // therefore reach it first, and the hello is not guaranteed to be its
                        // first message.
                        _clients.Add(wsContext.WebSocket);
                    }

                    // Send the protocol handshake on this new socket only, as a
                    // single message of form
                    // `{"task":"ProtocolHello","protocolVersion":N}`.
                    try
                    {
                        await SendProtocolHelloAsync(wsContext.WebSocket);
                    }
                    catch (Exception sendInitEx) when (!ExceptionHelper.IsCriticalException(sendInitEx))
                    {
                        // Drop this client; don't start a receive loop on a dead socket.
                        lock (_clientsLock)
                        {
                            _clients.Remove(wsContext.WebSocket);
                        }
                        wsContext.WebSocket.Dispose();
                        continue;
                    }

                    // The receive loop and ClientConnected run only after the hello succeeds, so
                    // handlers see a client that already knows the protocol version.
                    _ = ReceiveLoop(wsContext.WebSocket);
                    RaiseClientConnected();
                }
                else
                {
                    context.Response.StatusCode = context.Request.IsWebSocketRequest ? 403 : 400;
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// A browser names the page's origin in the upgrade request, so only the plug-in's own web
        /// app (the origin of its pages' URL) may connect; any other page is refused. The
        /// plug-in's own listeners (ClientWebSocket) send no Origin.
        /// </summary>
        private static bool IsAllowedOrigin(string? origin)
        {
            return string.IsNullOrEmpty(origin)
                || (Uri.TryCreate(EnvironmentManager.Instance.GetUrl(), UriKind.Absolute, out var app)
                    && string.Equals(origin, app.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase));
        }

        private void RaiseClientConnected()
        {
            try
            {
                // A throwing subscriber is logged, so the accept loop keeps running.
                ClientConnected?.Invoke();
            }
            catch (Exception eventEx) when (!ExceptionHelper.IsCriticalException(eventEx))
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"WebSocketServer: ClientConnected handler failed: {eventEx.Message}");
            }
        }

        private async Task SendProtocolHelloAsync(WebSocket client)
        {
            var hello = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["task"] = "ProtocolHello",
                ["protocolVersion"] = ProtocolVersion
            });
            var payload = new ArraySegment<byte>(Encoding.UTF8.GetBytes(hello));
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await SendToClientAsync(client, payload, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Each client has its own 1024-byte buffer and message accumulator.
        /// </summary>
        private async Task ReceiveLoop(WebSocket ws)
        {
            var buffer = new byte[1024];
            var message = new List<byte>();
            bool oversized = false;

            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the client's close. The socket then leaves Open and the loop
                        // ends.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // The check includes the incoming chunk. For example, 16000 bytes held
                        // plus a 1024-byte chunk gives 17024, which exceeds 16384, so the message
                        // is marked oversized.
                        if (!oversized && message.Count + result.Count <= MaxInboundMessageBytes)
                        {
                            message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                        }
                        else
                        {
                            // Discard accumulated bytes for this frame sequence and never
                            // process the truncated payload. Subsequent frames continue to
                            // be rejected up to the next end-of-message.
                            message.Clear();
                            oversized = true;
                        }
                        if (result.EndOfMessage)
                        {
                            // Empty messages are ignored. The state is reset after every
                            // end-of-message, so one oversized message never affects the next.
                            if (!oversized && message.Count > 0)
                            {
                                HandleInboundMessage(Encoding.UTF8.GetString(message.ToArray()));
                            }

                            message.Clear();
                            oversized = false;
                        }
                    }
                }
            }
            catch (WebSocketException)
            {
                // Connection closing by the client
            }
            catch (ObjectDisposedException)
            {
                // Socket may be disposed during shutdown
            }
            catch (InvalidOperationException)
            {
                // ReceiveAsync may throw if socket is in an invalid state
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Unexpected error reading from socket, ignore to avoid crashing plugin
            }
        }

        /// <summary>
        /// Every message is parsed as JSON, but only task == "CancelExportToCad" has an effect. A
        /// parse failure is logged rather than thrown.
        /// </summary>
        private void HandleInboundMessage(string json)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<InboundClientMessage>(json);
                if (message == null || message.Task != CancelExportToCadTask)
                {
                    return;
                }

                var outcome = CadExportCancellationService.Request(
                    message.BlockLotsUuid,
                    message.ExportSessionId,
                    "websocket");

                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][cancel] request outcome={outcome} " +
                    $"export={message.BlockLotsUuid ?? "unknown"} " +
                    $"session={message.ExportSessionId?.ToString() ?? "unknown"}");

                var extraData = new Dictionary<string, object?>
                {
                    ["outcome"] = outcome.ToExportWireValue(),
                    ["accepted"] = outcome == LORDETEC.Civil3D.Common.Cancellation.CancelRequestOutcome.Accepted
                        || outcome == LORDETEC.Civil3D.Common.Cancellation.CancelRequestOutcome.AlreadyRequested,
                    ["blockLotsUuid"] = message.BlockLotsUuid,
                    ["exportSessionId"] = message.ExportSessionId,
                };

                // The acknowledgement goes to every connected client, not just the sender, and is
                // not awaited. A null percentage keeps the last value.
                _ = SendProgress(
                    ExportToCadCancelRequestedTask,
                    null,
                    extraData);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[CAD Export][cancel] Malformed inbound message.",
                    ex);
            }
        }

        /// <summary>
        /// Sends one progress snapshot to all open clients. Task name and percentage carry over
        /// from the previous call when omitted, so state is shared across callers.
        /// </summary>
        public async Task SendProgress(
            string? taskName = null,
            double? percentage = null,
            Dictionary<string, object?>? extraData = null)
        {
            // ExportToCad* events and GraphComputed get delivery diagnostics recorded.
            var recordDelivery = taskName == "ExportToCadStarted"
                || taskName == "ExportToCadSucceeded"
                || taskName == "ExportToCadFailed"
                || taskName == "ExportToCadCancelled"
                || taskName == "ExportToCadRestoring"
                || taskName == "GraphComputed";

            var deliveryStopwatch = recordDelivery ? Stopwatch.StartNew() : null;
            int clientCount = 0;
            int successfulSends = 0;
            int failedSends = 0;
            bool timedOut = false;

            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!string.IsNullOrWhiteSpace(taskName))
                {
                    // A new task name with no percentage resets to 0, so the bar does not inherit
                    // the previous task's value. The same name with no percentage keeps the last
                    // one.
                    if (!percentage.HasValue && !string.Equals(taskName, _lastTaskName, StringComparison.Ordinal))
                    {
                        percentage = 0;
                    }

                    _lastTaskName = taskName;
                }
                else
                {
                    // With no task name and no earlier call, the literal "UnknownTask" is sent.
                    taskName = _lastTaskName ?? "UnknownTask";
                }

                if (percentage.HasValue)
                {
                    _lastPercentage = percentage.Value;
                }
                else
                {
                    percentage = _lastPercentage;
                }

                var payload = new Dictionary<string, object?>
                {
                    ["task"] = taskName,
                    ["percentage"] = percentage.Value
                };

                if (extraData != null)
                {
                    foreach (var item in extraData)
                    {
                        // extraData overwrites the standard fields on key clash, including "task"
                        // and "percentage".
                        payload[item.Key] = item.Value;
                    }
                }

                if (CanCaptureProgressTelemetry())
                {
                    TryCaptureProgressTelemetry(taskName, percentage.Value);
                }

                var json = JsonConvert.SerializeObject(payload);
                var bytes = Encoding.UTF8.GetBytes(json);

                // Snapshot the clients under lock, then send without holding the lock
                List<WebSocket> clientsSnapshot;
                lock (_clientsLock)
                {
                    // Non-open sockets are pruned on every send, so the list does not grow with
                    // clients that have gone away.
                    _clients.RemoveAll(c => c == null || c.State != WebSocketState.Open);
                    clientsSnapshot = _clients.ToList();
                }

                clientCount = clientsSnapshot.Count;

                // Bound the time we'll wait on a slow/hung client.
                var sendTimeout = TimeSpan.FromSeconds(
                    Math.Max(3d, Math.Min(30d, bytes.Length / 1_000_000d * 2d)));

                using var sendCts = new CancellationTokenSource(sendTimeout);

                foreach (var client in clientsSnapshot)
                {
                    try
                    {
                        await SendToClientAsync(client, new ArraySegment<byte>(bytes), sendCts.Token);
                        successfulSends++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Timeout reached - stop sending to the remaining clients
                        timedOut = true;
                        failedSends++;
                        // Once the shared budget is gone, later clients are skipped without being
                        // counted as failed.
                        break;
                    }
                    catch (WebSocketException)
                    {
                        // Don't fail loudly if a single send fails; continue sending to other clients.
                        failedSends++;
                    }
                    catch (ObjectDisposedException)
                    {
                        failedSends++;
                    }
                    catch (InvalidOperationException)
                    {
                        failedSends++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when a send times out - don't surface as a plugin failure
            }
            catch (WebSocketException)
            {
                // Connection closed — gracefully abort progress messages
            }
            catch (JsonException jsonEx)
            {
                ReportDroppedPayload(taskName, jsonEx);
            }
            catch (ObjectDisposedException disposedEx)
            {
                ReportDroppedPayload(taskName, disposedEx);
            }
            catch (InvalidOperationException invalidOpEx)
            {
                ReportDroppedPayload(taskName, invalidOpEx);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                ReportDroppedPayload(taskName, ex);
                // This return has no effect on the finally block, which still records delivery.
                return;
            }
            finally
            {
                _sendLock.Release();
                // Delivery is recorded even on error paths, with whatever counts were reached.
                if (deliveryStopwatch != null)
                {
                    deliveryStopwatch.Stop();
                    RecordExportProgressDelivery(
                        taskName,
                        extraData,
                        clientCount,
                        successfulSends,
                        failedSends,
                        timedOut,
                        deliveryStopwatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Emits a structured log + Civil3D E2E event recording how the most
        /// recently emitted ExportToCad* / GraphComputed event was delivered to
        /// the webview (client count, per-client send outcome, timeout, elapsed
        /// time).
        /// </summary>
        private static void RecordExportProgressDelivery(
            string? taskName,
            Dictionary<string, object?>? extraData,
            int clientCount,
            int successfulSends,
            int failedSends,
            bool timedOut,
            long elapsedMs)
        {
            try
            {
                var data = new Dictionary<string, object?>
                {
                    ["task"] = taskName,
                    ["clientCount"] = clientCount,
                    ["successfulSends"] = successfulSends,
                    ["failedSends"] = failedSends,
                    ["timedOut"] = timedOut,
                    ["elapsedMs"] = elapsedMs
                };

                // Echo identity fields so the event can be correlated back to a
                // specific cadExport / lotset run without consulting the payload.
                if (extraData != null)
                {
                    // Only these identity keys are copied into the event, not the rest of the
                    // payload.
                    foreach (var key in new[] { "blockLotsUuid", "lotSetId", "exportSessionId" })
                    {
                        if (extraData.ContainsKey(key))
                        {
                            data[key] = extraData[key];
                        }
                    }
                }

                WebView2InitLogger.Instance.LogMessage(
                    $"[CAD Export][delivery] task={taskName} clients={clientCount} " +
                    $"sent={successfulSends} failed={failedSends} timedOut={timedOut} " +
                    $"elapsedMs={elapsedMs}");

                LORDETEC.Civil3D.Common.Services.Civil3dE2EEventSink.Record(
                    "cad-export-progress-delivery",
                    null,
                    data,
                    string.Empty);
            }
            catch (Exception diagEx) when (!ExceptionHelper.IsCriticalException(diagEx))
            {
                // Delivery diagnostics must never affect the export send path.
            }
        }

        // Separated for mockability: tests can override this to avoid touching real WebSockets
        protected virtual System.Threading.Tasks.Task SendToClientAsync(WebSocket client, ArraySegment<byte> payload, CancellationToken cancellationToken)
        {
            return client.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
        }

        /// <summary>
        /// Optional hook tests can install to verify that drops surface as observable
        /// events rather than silent swallows. Invoked once per dropped payload.
        /// Null in production by default.
        /// </summary>
        public static Action<string, Exception>? PayloadDropped { get; set; }

        private void ReportDroppedPayload(string? taskName, Exception ex)
        {
            // Null task names are reported as "(null)", so the hook always receives a non-null
            // string.
            PayloadDropped?.Invoke(taskName ?? "(null)", ex);
            HandleNonCriticalSendProgressException(ex);
        }

        /// <summary>
        /// Hook for tests to observe non-critical exceptions swallowed by SendProgress.
        /// Default implementation is a no-op to keep the send path lightweight.
        /// </summary>
        /// <param name="ex">The non-critical exception that was handled.</param>
        protected virtual void HandleNonCriticalSendProgressException(Exception ex)
        {
            // intentionally empty - tests may override this hook
        }

        private static bool CanCaptureProgressTelemetry()
        {
            if (_isCadEnvironment)
            {
                return true;
            }

            // Until the accoremgd assembly is found, the assembly list is scanned on every call.
            // After it is found once, the result is cached and never scanned again.
            _isCadEnvironment = AppDomain.CurrentDomain
                .GetAssemblies()
                .Any(static a => string.Equals(a.GetName().Name, "accoremgd", StringComparison.OrdinalIgnoreCase));

            return _isCadEnvironment;
        }

        private void TryCaptureProgressTelemetry(string taskName, double percentage)
        {
            try
            {
                if (!ProgressTelemetryTaskFilter.ShouldEmit(taskName))
                {
                    return;
                }

                if (!_progressTelemetryThrottler.ShouldCapture(taskName, percentage))
                {
                    return;
                }

                // A missing DocumentManager gives a null document, which is passed on to the
                // context factory as is.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                var payload = LORDETEC.Civil3D.Common.Services.PluginTelemetryContextFactory.Create(doc);
                payload["task_name"] = taskName;
                payload["progress_percentage"] = percentage;

                var activeCommand = LORDETEC.Civil3D.Common.Services.PluginTelemetrySessionContextService.GetActiveCommand(doc?.Name);
                if (!string.IsNullOrWhiteSpace(activeCommand))
                {
                    payload["command_name"] = activeCommand;
                }

                PluginTelemetry.Capture("plugin_progress_updated", payload);
            }
            catch (FileNotFoundException)
            {
                // Telemetry methods may not be present in all installed CAD plugin versions.
            }
            catch (TypeLoadException)
            {
                // Telemetry methods may not be present in all installed CAD plugin versions.
            }
            catch (Exception telemetryEx) when (!ExceptionHelper.IsCriticalException(telemetryEx))
            {
                // Telemetry must never break core progress messages.
            }
        }
    }
}
