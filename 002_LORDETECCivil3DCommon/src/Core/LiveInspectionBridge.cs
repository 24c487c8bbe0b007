/*
 * Serves a local named pipe through which a separate inspection worker sends length-prefixed JSON
 * requests and gets read-only facts about the active drawing: its identity, layers, model-space
 * entities, the implied selection, Civil 3D surfaces, corridors and alignments, and project JSON
 * and wizard state. Start reads the pipe name, token and marker-file paths from environment
 * variables and runs a loop that accepts one connection, reads one request and answers it. Each
 * parsed request is queued onto AutoCAD's Idle event, where ExecuteRequest runs its gate checks
 * before dispatching to a tool. A session.open call pins the drawing's identity under _gate, and
 * later calls succeed only while the client's identity and the current drawing both still equal
 * that snapshot. Dispose cancels the loop and clears session state, so Start can run again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
    /// <summary>
    /// Exposes a narrow request/response contract to the isolated read-only inspection worker.
    /// Every drawing read happens on AutoCAD's main thread; the request handler never throws across
    /// the pipe boundary.
    /// </summary>
    internal sealed class LiveInspectionBridge : IDisposable
    {
        /// <summary>
        /// Echoed in every response and required to match exactly in every request; a request
        /// carrying any other value is refused before the token is checked.
        /// </summary>
        internal const int ProtocolVersion = 1;
        /// <summary>
        /// Caps the length prefix a client may send (64 KiB) and doubles as the pipe's inbound
        /// buffer size.
        /// </summary>
        private const int MaxRequestBytes = 65536;
        /// <summary>
        /// 256 KiB; a serialized response above this is replaced by a small response_too_large
        /// error carrying the same request_id.
        /// </summary>
        private const int MaxResponseBytes = 262144;
        /// <summary>
        /// 16 MiB; above this the project JSON is reported with its size but is neither hashed nor
        /// parsed.
        /// </summary>
        private const long MaxProjectJsonBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Entity paging defaults and caps; EntityScanLimit clamps the scan count to 1..5000 and
        /// EntityTimeBudgetMs clamps the budget to 10..500 ms.
        /// </summary>
        private const int DefaultEntityScanLimit = 1000;
        private const int MaxEntityScanLimit = 5000;
        private const int DefaultEntityTimeBudgetMs = 100;
        private const int MaxEntityTimeBudgetMs = 500;
        /// <summary>
        /// Also serves as the upper bound that Limit applies to every list size, not only to
        /// selections.
        /// </summary>
        private const int MaxSelectionHandles = 200;
        private const int SnapshotSelectionHandles = 20;

        /// <summary>
        /// Compared with ordinal, case-sensitive matching, so "Session.Open" is rejected as
        /// unsupported_tool.
        /// </summary>
        private static readonly string[] AllowedTools =
        {
            "session.open", "session.snapshot", "cad.layers.list", "cad.entities.query",
            "cad.entity.get", "cad.selection.get", "civil.collections.list", "civil.object.get",
            "lordetec.state.get"
        };

        /// <summary>
        /// Process-wide single instance; Start and Dispose act on this shared object.
        /// </summary>
        internal static LiveInspectionBridge Current { get; } = new LiveInspectionBridge();

        /// <summary>
        /// Guards the listener fields and the session fields, which are touched both from the
        /// listen task's thread pool threads and from the CAD thread.
        /// </summary>
        private readonly object _gate = new();
        private CancellationTokenSource? _stop;
        private Task? _listenTask;
        /// <summary>
        /// Held so Dispose can dispose the instance that is waiting for a connection and so end the
        /// pending wait.
        /// </summary>
        private NamedPipeServerStream? _server;
        private string? _pipeName;
        private string? _token;
        private string? _handoffPath;
        private string? _endPath;
        private string? _heartbeatPath;
        /// <summary>
        /// The identity snapshot taken at session.open; DocumentMatches compares every later
        /// request against it field by field.
        /// </summary>
        private JObject? _pinnedDocument;
        private bool _sessionOpen;
        /// <summary>
        /// Stays true after InvalidateSession, so a session can be opened once per Start; only
        /// Dispose resets it.
        /// </summary>
        private bool _sessionEverOpened;

        internal void Start()
        {
            var pipeName = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_PIPE_NAME");
            var token = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_TOKEN");
            var handoffPath = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_HANDOFF_PATH");
            var endPath = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_END_PATH");
            var heartbeatPath = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_HEARTBEAT_PATH");
            // The end and heartbeat paths are optional here, but without a heartbeat file
            // IsWorkerAlive returns false, so every request that reaches that check ends with
            // session_expired.
            if (string.IsNullOrWhiteSpace(pipeName)
                || string.IsNullOrWhiteSpace(token)
                || string.IsNullOrWhiteSpace(handoffPath))
            {
                return;
            }
            lock (_gate)
            {
                // A second Start while the loop runs keeps the first configuration; Dispose sets
                // _listenTask back to null so a later Start can take new values.
                if (_listenTask != null) return;
                _pipeName = pipeName;
                _token = token;
                // Paths are resolved to absolute form once, so later File.Exists checks do not
                // depend on the process's current directory changing.
                _handoffPath = Path.GetFullPath(handoffPath);
                _endPath = string.IsNullOrWhiteSpace(endPath) ? null : Path.GetFullPath(endPath);
                _heartbeatPath = string.IsNullOrWhiteSpace(heartbeatPath) ? null : Path.GetFullPath(heartbeatPath);
                _stop = new CancellationTokenSource();
                _sessionEverOpened = false;
                _listenTask = Task.Run(() => ListenLoopAsync(_stop.Token));
            }
        }

        /// <summary>
        /// Drops the pinned identity and marks the session closed; since _sessionEverOpened stays
        /// set, a new session.open is refused until Dispose and Start run again.
        /// </summary>
        internal void InvalidateSession()
        {
            lock (_gate)
            {
                _sessionOpen = false;
                _pinnedDocument = null;
            }
        }

        /// <summary>
        /// Each pass serves exactly one connection: create an instance, wait, handle one request,
        /// then dispose it in finally and create a fresh instance for the next client.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = CreateServer();
                    lock (_gate) _server = server;
                    // Cancellation here throws OperationCanceledException, which ends the loop
                    // rather than being logged.
                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    await HandleClientAsync(server, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Other failures, such as a client closing mid-frame (EndOfStreamException
                    // from ReadExactAsync), are logged and followed by a 250 ms pause before the
                    // next instance is created.
                    Debug.WriteLine($"Live inspection bridge stopped serving a connection: {ex.Message}");
                    try { CadDebugLogger.WriteException("LiveInspectionBridge", ex); } catch { }
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Dispose may already have cleared or replaced _server, so the field is only
                    // reset when it still points at this loop's instance.
                    lock (_gate) if (ReferenceEquals(_server, server)) _server = null;
                    server?.Dispose();
                }
            }
        }

        /// <summary>
        /// One instance at a time, asynchronous byte mode, with access granted only to the current
        /// Windows user's SID, including the right to create further instances. Elsewhere (Mono)
        /// the user's SID and a pipe's access control are not implemented: the pipe goes without
        /// its access rule.
        /// </summary>
        private NamedPipeServerStream CreateServer()
        {
            // Access rules are applied only on Windows NT; on other platforms the pipe is created
            // with default access.
            var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var pipeSecurity = new PipeSecurity();
            if (onWindows)
            {
                pipeSecurity.AddAccessRule(new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User!,
                    PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
                    AccessControlType.Allow));
            }
            // Never grant server-side permissions to the named group "Everyone": an inspected
            // drawing or MCP sidecar in another Windows session could otherwise create an
            // authenticated instance and occupy the bounded accept slot.

            var server = new NamedPipeServerStream(
                _pipeName!,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                MaxRequestBytes,
                MaxResponseBytes);
            // Access control is applied after construction, before the server is handed to the
            // loop and starts waiting for a client.
            if (onWindows) server.SetAccessControl(pipeSecurity);
            return server;
        }

        /// <summary>
        /// Frame format is a 4-byte length in the machine's byte order (BitConverter) followed by
        /// that many UTF-8 JSON bytes; the response uses the same framing.
        /// </summary>
        private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            var lengthBytes = await ReadExactAsync(pipe, 4, cancellationToken).ConfigureAwait(false);
            var length = BitConverter.ToInt32(lengthBytes, 0);
            // Two bytes is the smallest JSON object, "{}"; a length of 70000 exceeds 65536 and
            // gets an error with a null request_id because nothing has been parsed yet.
            if (length < 2 || length > MaxRequestBytes)
            {
                await WriteResponseAsync(pipe, ErrorResponse(null, "invalid_request", "Request size is invalid"), cancellationToken).ConfigureAwait(false);
                return;
            }
            var payload = await ReadExactAsync(pipe, length, cancellationToken).ConfigureAwait(false);
            JObject request;
            try
            {
                // A valid JSON value that is not an object, such as an array, makes JObject.Parse
                // throw a JsonReaderException, which is a JsonException and lands in the same
                // invalid_request reply.
                request = JObject.Parse(Encoding.UTF8.GetString(payload));
            }
            catch (JsonException)
            {
                await WriteResponseAsync(pipe, ErrorResponse(null, "invalid_request", "Request is not valid JSON"), cancellationToken).ConfigureAwait(false);
                return;
            }
            // No cancellation token is passed here; the request waits until AutoCAD next raises
            // Idle, and only the response write observes cancellation.
            var response = await ExecuteOnCadThreadAsync(request).ConfigureAwait(false);
            await WriteResponseAsync(pipe, response, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loops because a pipe read may return fewer bytes than asked; a zero-byte read means the
        /// client hung up, and the partial frame is abandoned by throwing.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            var result = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(result, offset, count - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return result;
        }

        private static async Task WriteResponseAsync(Stream stream, JObject response, CancellationToken cancellationToken)
        {
            var payload = Encoding.UTF8.GetBytes(response.ToString(Formatting.None));
            // The size check is on the UTF-8 byte count, not the character count, so multibyte
            // names count more than once toward the 256 KiB cap.
            if (payload.Length > MaxResponseBytes)
            {
                payload = Encoding.UTF8.GetBytes(ErrorResponse(response["request_id"], "response_too_large", "Response exceeds 256 KiB").ToString(Formatting.None));
            }
            // Builds one buffer holding prefix and payload so the frame goes out in a single
            // write.
            var frame = new byte[payload.Length + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            await stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Bridges the pipe thread to AutoCAD's main thread and returns a task the pipe thread can
        /// await; the task never faults, because every failure is turned into an internal_error
        /// response.
        /// </summary>
        private Task<JObject> ExecuteOnCadThreadAsync(JObject request)
        {
            var completion = new TaskCompletionSource<JObject>();
            EventHandler? idle = null;
            idle = (_, __) =>
            {
                // The handler unsubscribes itself first, so it handles exactly one Idle event even
                // if AutoCAD raises Idle again while ExecuteRequest is still running.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idle;
                try { completion.TrySetResult(ExecuteRequest(request)); }
                catch (Exception ex) { completion.TrySetResult(ErrorResponse(request["request_id"], "internal_error", ex.Message)); }
            };
            // Do not resume reading CAD state, application state, or Civil 3D managed objects
            // on the pipe-server thread. Autodesk's supported way to obtain access is to queue
            // work for AutoCAD and handle it in its Idle callback.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idle; }
            catch (Exception ex) { completion.TrySetResult(ErrorResponse(request["request_id"], "internal_error", ex.Message)); }
            // If subscribing failed, the task is already complete with an error; otherwise it
            // completes on the next Idle event.
            return completion.Task;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing one decides the error: protocol
        /// version, token, deadline, allowlist, active drawing, one-time open, end marker,
        /// heartbeat, active command, handoff file, then session state and identity.
        /// </summary>
        private JObject ExecuteRequest(JObject request)
        {
            var requestId = request["request_id"]?.Value<string>();
            // A missing field gives null, which is not equal to 1, so such requests fail here.
            if (request["protocol_version"]?.Value<int>() != ProtocolVersion)
            {
                return ErrorResponse(requestId, "invalid_request", "Unsupported protocol version");
            }
            // Compared in constant time over equal-length input so response timing does not reveal
            // how many leading bytes of the token matched.
            if (!FixedTimeEquals(request["token"]?.Value<string>(), _token))
            {
                return ErrorResponse(requestId, "unauthorized", "Invalid inspection token");
            }
            // A missing or unparseable deadline_at skips this check entirely; a parsed time at or
            // before now rejects the request with timeout.
            if (DateTime.TryParse(request["deadline_at"]?.Value<string>(), out var deadline)
                && deadline.ToUniversalTime() <= DateTime.UtcNow)
            {
                return ErrorResponse(requestId, "timeout", "Inspection request deadline expired");
            }
            var tool = request["tool"]?.Value<string>();
            if (!AllowedTools.Contains(tool, StringComparer.Ordinal))
            {
                return ErrorResponse(requestId, "unsupported_tool", "Tool is not allowlisted");
            }
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                return ErrorResponse(requestId, "not_found", "No active drawing");
            }
            // Only session.open is limited to one use; other tools continue to the remaining
            // checks.
            if (string.Equals(tool, "session.open", StringComparison.Ordinal) && _sessionEverOpened)
            {
                return ErrorResponse(requestId, "session_expired", "Inspection session can only be opened once");
            }
            // The end marker file closes the session for good: once it exists, every request,
            // including session.open, fails here.
            if (_endPath != null && File.Exists(_endPath))
            {
                return ErrorResponse(requestId, "session_expired", "Inspection has been finished");
            }
            if (!IsWorkerAlive())
            {
                return ErrorResponse(requestId, "session_expired", "Inspection worker heartbeat expired");
            }

            // Built before the busy check so that the identity reflects the drawing as it is when
            // this Idle event is handled.
            var current = CurrentDocument(document);
            // Private wizard/processing/test applications currently mix UI with engineering
            // work. Never enter those reentrancy-sensitive routines because a human sent an
            // inspection request; a command-scoped identity path needs to opt in explicitly.
            if (!string.IsNullOrWhiteSpace(document.CommandInProgress))
            {
                return ErrorResponse(requestId, "busy", "Civil 3D has an active command");
            }
            if (!File.Exists(_handoffPath!))
            {
                return ErrorResponse(requestId, "session_expired", "Inspection handoff is not ready");
            }
            if (tool == "session.open")
            {
                // Only the path is compared here; the pinned identity then also records process,
                // file id, fingerprint, revision and DBMOD for later requests.
                var expectedPath = (request["request"] as JObject)?["expected_path"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(expectedPath)
                    || !PathsEqual(expectedPath!, current["path"]?.Value<string>()!))
                {
                    return ErrorResponse(requestId, "wrong_document", "Active drawing does not match the automation-owned file");
                }
                lock (_gate)
                {
                    // All three session fields change together under the lock so DocumentMatches
                    // and IdentityErrorCode never see a half-opened session.
                    _pinnedDocument = current;
                    _sessionOpen = true;
                    _sessionEverOpened = true;
                }
                return SuccessResponse(requestId, current, new JObject { ["document"] = current });
            }
            if (!_sessionOpen)
            {
                return ErrorResponse(requestId, "session_expired", "Inspection session is not open");
            }
            // Identity includes drawing_revision and dbmod, so an edit after session.open that
            // changes either makes this check fail for every later request, since the pinned copy
            // is only set by session.open.
            if (!DocumentMatches(request["document_identity"] as JObject, current))
            {
                return ErrorResponse(requestId, IdentityErrorCode(request["document_identity"] as JObject, current), "Drawing identity no longer matches");
            }
            if (tool == "session.snapshot") return SuccessResponse(requestId, current, Snapshot(document, current));
            if (tool == "cad.layers.list") return SuccessResponse(requestId, current, Layers(document, request["request"] as JObject));
            if (tool == "cad.entities.query") return SuccessResponse(requestId, current, Entities(document, request["request"] as JObject));
            if (tool == "cad.entity.get") return SuccessResponse(requestId, current, Entity(document, request["request"] as JObject));
            if (tool == "cad.selection.get") return SuccessResponse(requestId, current, Selection(document, MaxSelectionHandles));
            if (tool == "civil.collections.list") return SuccessResponse(requestId, current, CivilCollections(document, request["request"] as JObject));
            if (tool == "civil.object.get") return SuccessResponse(requestId, current, CivilObject(document, request["request"] as JObject));
            // Every allowlisted tool except lordetec.state.get has already returned, so this
            // fallback serves that tool.
            return SuccessResponse(requestId, current, State(document));
        }

        /// <summary>
        /// Each field degrades to a value instead of throwing: a path that cannot be resolved keeps
        /// the raw document name, and a failed fingerprint or file id lookup stays an empty string.
        /// </summary>
        private JObject CurrentDocument(Document document)
        {
            var path = string.Empty;
            try { path = Path.GetFullPath(document.Name ?? string.Empty); }
            catch { path = document.Name ?? string.Empty; }
            var fingerprint = string.Empty;
            try { fingerprint = document.Database.FingerprintGuid.ToString(); }
            catch { }
            var persistentFileId = string.Empty;
            try { persistentFileId = PersistentFileIdService.GetPersistentFileId(document) ?? string.Empty; }
            catch { }
            // Version semantics are clone-oriented: LORDETEC allocates a process-independent
            // committed generation, while DBMOD remains a cheap same-Database fact.
            return new JObject
            {
                ["process_id"] = Process.GetCurrentProcess().Id,
                ["path"] = path,
                ["persistent_file_id"] = persistentFileId,
                ["database_fingerprint"] = fingerprint,
                ["drawing_revision"] = DrawingRevisionTracker.CurrentRevision(document.Name),
                ["dbmod"] = ReadDbmod()
            };
        }

        /// <summary>
        /// Returns -1 when the system variable cannot be read or converted, which still takes part
        /// in identity comparison as a plain value.
        /// </summary>
        private static int ReadDbmod()
        {
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")); }
            catch { return -1; }
        }

        /// <summary>
        /// The worker counts as alive only if its heartbeat file was written within the last 30
        /// seconds; a heartbeat last touched 31 seconds ago fails, as does any error reading the
        /// time.
        /// </summary>
        private bool IsWorkerAlive()
        {
            if (string.IsNullOrWhiteSpace(_heartbeatPath) || !File.Exists(_heartbeatPath)) return false;
            try
            {
                var last = File.GetLastWriteTimeUtc(_heartbeatPath);
                return last >= DateTime.UtcNow.AddSeconds(-30.0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Bundles the same outputs the separate tools give, with fixed smaller caps: at most 50
        /// layers and 20 selection handles.
        /// </summary>
        private JObject Snapshot(Document document, JObject current)
        {
            return new JObject
            {
                ["document"] = current,
                // Cheap change detector only. Do not scan all entities or synchronously query
                // every typed Civil collection for every human document tab switch.
                ["command_in_progress"] = document.CommandInProgress ?? string.Empty,
                ["layers"] = Layers(document, new JObject { ["limit"] = 50 }),
                ["selection"] = Selection(document, SnapshotSelectionHandles),
                ["state"] = State(document)
            };
        }

        /// <summary>
        /// Walks the layer table in its own order and stops once limit layers have been collected;
        /// truncated is set whenever that cap was reached.
        /// </summary>
        private JObject Layers(Document document, JObject? request)
        {
            var limit = Limit(request);
            var items = new JArray();
            var database = document.Database;
            // An open-close transaction is used for reading; Commit ends it once all records have
            // been read.
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not LayerTableRecord layer) continue;
                    items.Add(new JObject
                    {
                        ["name"] = layer.Name,
                        ["off"] = layer.IsOff,
                        ["frozen"] = layer.IsFrozen,
                        ["locked"] = layer.IsLocked
                    });
                    if (items.Count >= limit) break;
                }
                transaction.Commit();
            }
            return new JObject { ["items"] = items, ["truncated"] = items.Count >= limit };
        }

        /// <summary>
        /// Pages through model space by position: cursor is how many entries to skip, and
        /// next_cursor is cursor plus the entries examined in this call. With cursor 0 and
        /// scan_limit 1000, entries 1..1000 are examined, the 1001st trips the cap, and next_cursor
        /// becomes 1000, so the next call resumes at entry 1001.
        /// </summary>
        private JObject Entities(Document document, JObject? request)
        {
            var limit = Limit(request);
            var after = Cursor(request);
            var scanLimit = EntityScanLimit(request);
            var timeBudgetMs = EntityTimeBudgetMs(request);
            var requestedLayer = request?["layer"]?.Value<string>();
            var requestedType = request?["type"]?.Value<string>();
            var items = new JArray();
            long scanned = 0;
            long position = 0;
            var truncated = false;
            // Started only after the skipped entries are passed, so skipping up to the cursor does
            // not eat into the time budget.
            Stopwatch? budget = null;
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var block = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(block[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    position++;
                    if (position <= after) continue;
                    if (budget == null) budget = Stopwatch.StartNew();
                    // Continue scanning an honestly huge model from the previous cursor. Time truncation
                    // still reports a cursor when the file contains no lower scan-time cap.
                    if (scanned >= scanLimit || budget.ElapsedMilliseconds >= timeBudgetMs)
                    {
                        truncated = true;
                        break;
                    }
                    // Non-entity objects and filtered-out entities still count as scanned, so a
                    // narrow layer or type filter can use up the scan limit with no items
                    // returned.
                    scanned++;
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                    if (!string.IsNullOrWhiteSpace(requestedLayer)
                        && !string.Equals(entity.Layer, requestedLayer, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The type filter matches the managed class name, such as "Line" or
                    // "Polyline", ignoring case.
                    var type = entity.GetType().Name;
                    if (!string.IsNullOrWhiteSpace(requestedType)
                        && !string.Equals(type, requestedType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    items.Add(new JObject { ["handle"] = entity.Handle.ToString(), ["type"] = type, ["layer"] = entity.Layer });
                    // Truncating on the item limit also leaves the cursor just past the last
                    // returned entity, because that entity was already counted in scanned.
                    if (items.Count >= limit)
                    {
                        truncated = true;
                        break;
                    }
                }
                transaction.Commit();
            }
            return new JObject
            {
                ["items"] = items,
                ["truncated"] = truncated,
                ["scanned_count"] = scanned,
                ["next_cursor"] = truncated ? after + scanned : JValue.CreateNull(),
                ["scan_limit"] = scanLimit,
                ["time_budget_ms"] = timeBudgetMs
            };
        }

        /// <summary>
        /// An empty, malformed or unknown handle, or an object that is not an entity, gives found
        /// false instead of an error.
        /// </summary>
        private JObject Entity(Document document, JObject? request)
        {
            var handle = request?["handle"]?.Value<string>();
            if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id, null, null, null) || !id.IsValid)
            {
                return new JObject { ["found"] = false };
            }
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                {
                    return new JObject { ["found"] = false };
                }
                return new JObject
                {
                    ["found"] = true,
                    ["handle"] = entity.Handle.ToString(),
                    ["type"] = entity.GetType().Name,
                    ["layer"] = entity.Layer
                };
            }
        }

        // Implied selection is stored outside the user's Database. Read it on CAD's thread as a
        // current human context. Never Editor.SetImpliedSelection, because that would turn this
        // observation endpoint into a selection mutation tool.
        private static JObject Selection(Document document, int handleLimit)
        {
            // Reads the pickfirst set without prompting; any status other than OK, such as no
            // selection, leaves count at 0 and the list empty.
            var result = document.Editor.SelectImplied();
            var handles = new JArray();
            var count = 0;
            if (result != null && result.Status == PromptStatus.OK && result.Value != null)
            {
                count = result.Value.Count;
                foreach (SelectedObject selected in result.Value)
                {
                    if (handles.Count >= handleLimit) break;
                    if (selected != null) handles.Add(selected.ObjectId.Handle.ToString());
                }
            }
            // truncated compares the full selection count with the handles collected, so it is set
            // when the cap cut the list or when null entries were skipped.
            return new JObject { ["count"] = count, ["handles"] = handles, ["truncated"] = count > handles.Count };
        }

        /// <summary>
        /// Returns supported false when there is no active Civil document; otherwise each of the
        /// three lists is capped at limit on its own.
        /// </summary>
        private static JObject CivilCollections(Document document, JObject? request)
        {
            var civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            if (civilDoc == null) return new JObject { ["supported"] = false };
            var limit = Limit(request);
            var surfaces = new JArray();
            var corridors = new JArray();
            var alignments = new JArray();
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in civilDoc.GetSurfaceIds())
                {
                    // Surface ids of other kinds, such as grid surfaces, are skipped and do not
                    // count toward the limit.
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.TinSurface surface) continue;
                    surfaces.Add(new JObject { ["handle"] = surface.Handle.ToString(), ["name"] = surface.Name, ["type"] = "surface" });
                    if (surfaces.Count >= limit) break;
                }
                foreach (ObjectId id in civilDoc.CorridorCollection)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Corridor corridor) continue;
                    corridors.Add(new JObject { ["handle"] = corridor.Handle.ToString(), ["name"] = corridor.Name, ["type"] = "corridor" });
                    if (corridors.Count >= limit) break;
                }
                foreach (ObjectId id in civilDoc.GetAlignmentIds())
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Alignment alignment) continue;
                    alignments.Add(new JObject { ["handle"] = alignment.Handle.ToString(), ["name"] = alignment.Name, ["type"] = "alignment" });
                    if (alignments.Count >= limit) break;
                }
                transaction.Commit();
            }
            return new JObject { ["supported"] = true, ["surfaces"] = surfaces, ["corridors"] = corridors, ["alignments"] = alignments };
        }

        /// <summary>
        /// Only TIN surfaces, corridors and alignments are described; any other object, including
        /// plain AutoCAD entities, gives found false and supported false.
        /// </summary>
        private static JObject CivilObject(Document document, JObject? request)
        {
            var handle = request?["handle"]?.Value<string>();
            if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id, null, null, null) || !id.IsValid)
            {
                return new JObject { ["found"] = false };
            }
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var obj = transaction.GetObject(id, OpenMode.ForRead);
                if (obj is Autodesk.Civil.DatabaseServices.TinSurface surface)
                {
                    return new JObject { ["found"] = true, ["type"] = "surface", ["handle"] = surface.Handle.ToString(), ["name"] = surface.Name };
                }
                if (obj is Autodesk.Civil.DatabaseServices.Corridor corridor)
                {
                    return new JObject { ["found"] = true, ["type"] = "corridor", ["handle"] = corridor.Handle.ToString(), ["name"] = corridor.Name };
                }
                if (obj is Autodesk.Civil.DatabaseServices.Alignment alignment)
                {
                    return new JObject { ["found"] = true, ["type"] = "alignment", ["handle"] = alignment.Handle.ToString(), ["name"] = alignment.Name };
                }
                return new JObject { ["found"] = false, ["supported"] = false };
            }
        }

        /// <summary>
        /// Starts from defaults meaning "no project file" and fills them in step by step; an
        /// exception from reading the file is not caught here and reaches the Idle handler, which
        /// answers internal_error.
        /// </summary>
        private JObject State(Document document)
        {
            var projectPath = PersistentFileIdService.GetUnclassifiedProjectJsonPath(document);
            var result = new JObject
            {
                ["project_json_hash"] = string.Empty,
                ["project_json_size"] = 0,
                ["project_id"] = PersistentFileIdService.GetPersistentFileId(document) ?? string.Empty,
                ["project_json_available"] = false,
                ["project_json_parseable"] = false,
                ["issue_counts"] = new JObject { ["available"] = false, ["reason"] = "review_not_active" },
                ["wizard_identity"] = WizardIdentity(document)
            };
            if (!string.IsNullOrWhiteSpace(projectPath) && File.Exists(projectPath))
            {
                var info = new FileInfo(projectPath);
                result["project_json_size"] = info.Length;
                result["project_json_available"] = true;
                // Size is always reported once the file exists, but hashing and parsing happen
                // only at or below 16 MiB.
                if (info.Length <= MaxProjectJsonBytes)
                {
                    var bytes = File.ReadAllBytes(projectPath);
                    using (var sha256 = SHA256.Create())
                    {
                        // Lower-case hex without separators, for example 64 characters for the
                        // 32-byte SHA-256 digest.
                        result["project_json_hash"] = BitConverter.ToString(sha256.ComputeHash(bytes))
                            .Replace("-", string.Empty)
                            .ToLowerInvariant();
                    }
                    var project = TryReadProjectJson(projectPath);
                    if (project != null)
                    {
                        result["project_json_parseable"] = true;
                        AddProjectSummary(result, project);
                    }
                }
            }
            // Issue counts replace the review_not_active default only while a review view model
            // exists and has not been disposed.
            var review = Commands.Production.GradingStateManager.Wizard2DReviewViewModel;
            if (review != null && !review.IsDisposed)
            {
                result["issue_counts"] = review.GetLiveInspectionState();
            }
            return result;
        }

        // Wizard identifiers are drawing facts maintained by LORDETEC's public services.
        // The pending payload is only an immutable identity snapshot; never use it to
        // advance, continue, or reopen the human-facing wizard.
        private static JObject WizardIdentity(Document document)
        {
            var payload = WizardStateService.GetPendingWizard2DPayload(document);
            return new JObject
            {
                ["session_id"] = WizardStateService.GetWizardSessionId(document),
                ["completed_once"] = WizardStateService.HasCompletedWizardOnce(document),
                ["project_id"] = payload?.ProjectId ?? string.Empty,
                ["project_name"] = payload?.ProjectName ?? string.Empty,
                ["submit_mode"] = payload?.SubmitMode ?? string.Empty,
                ["content_hash"] = payload?.ContentHash ?? string.Empty
            };
        }

        // Avoid JsonString.CreateJsonFile, which strips numbers, booleans, and nested objects
        // because it is intentionally designed for string-only metadata.
        private static JObject? TryReadProjectJson(string path)
        {
            try
            {
                // Opened with FileShare.ReadWrite so the read still works while another part of
                // the application holds the file open for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                using var jsonReader = new JsonTextReader(reader);
                return JObject.Load(jsonReader);
            }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Accepts either PascalCase or lower-case keys for the collections and metadata;
        /// project_name, created_at and updated_at read only the PascalCase keys.
        /// </summary>
        private static void AddProjectSummary(JObject result, JObject project)
        {
            result["project_name"] = StringValue(project, "DwgFileName");
            result["created_at"] = StringValue(project, "CreatedDate");
            result["updated_at"] = StringValue(project, "UpdatedDate");
            result["lot_block_counts"] = CountMap(project["LotBlockElements"] ?? project["lot_block_elements"]);
            result["corridor_counts"] = CountMap(project["Corridors"] ?? project["corridors"]);
            var metadata = project["Metadata"] as JObject ?? project["metadata"] as JObject;
            if (metadata != null)
            {
                var keys = new JArray();
                // Only names are copied, at most the first 50, so metadata values never reach the
                // response.
                foreach (var property in metadata.Properties().Take(50))
                {
                    keys.Add(property.Name);
                }
                result["metadata_keys"] = keys;
            }
        }

        private static string StringValue(JObject value, string name)
        {
            // Both a JSON null and a missing property become an empty string.
            return value[name]?.Type == JTokenType.Null ? string.Empty : value[name]?.Value<string>() ?? string.Empty;
        }

        /// <summary>
        /// Maps each property name to the length of its array value, or 0 when the value is not an
        /// array; at most the first 100 properties are read, and a non-object input gives an empty
        /// map.
        /// </summary>
        private static JObject CountMap(JToken? value)
        {
            var result = new JObject();
            if (value is not JObject map) return result;
            foreach (var property in map.Properties().Take(DefaultEntityTimeBudgetMs))
            {
                result[property.Name] = property.Value is JArray array ? array.Count : 0;
            }
            return result;
        }

        private static int Limit(JObject? request)
        {
            // Defaults to 50 and clamps to 1..200, so a limit of 0 becomes 1 and 1000 becomes 200;
            // a non-numeric value throws and is reported as internal_error.
            var value = request?["limit"]?.Value<int>() ?? 50;
            return Math.Max(1, Math.Min(MaxSelectionHandles, value));
        }

        private static long Cursor(JObject? request)
        {
            // Negative cursors become 0 and anything above one billion is capped there.
            var value = request?["cursor"]?.Value<long>() ?? 0;
            return Math.Max(0, Math.Min(1000000000L, value));
        }

        private static int EntityScanLimit(JObject? request)
        {
            var value = request?["scan_limit"]?.Value<int>() ?? DefaultEntityScanLimit;
            return Math.Max(1, Math.Min(MaxEntityScanLimit, value));
        }

        private static int EntityTimeBudgetMs(JObject? request)
        {
            var value = request?["time_budget_ms"]?.Value<int>() ?? DefaultEntityTimeBudgetMs;
            return Math.Max(10, Math.Min(MaxEntityTimeBudgetMs, value));
        }

        /// <summary>
        /// Requires the client's identity and the current drawing to both equal the pinned snapshot
        /// exactly, including process_id, drawing_revision and dbmod; with no pinned snapshot it is
        /// always false.
        /// </summary>
        private bool DocumentMatches(JObject? identity, JObject current)
        {
            lock (_gate)
            {
                return identity != null
                    && _pinnedDocument != null
                    && JToken.DeepEquals(identity, _pinnedDocument)
                    && JToken.DeepEquals(current, _pinnedDocument);
            }
        }

        /// <summary>
        /// Reports drawing_changed when requested, pinned and current all share path, file id and
        /// fingerprint (the same file, edited since pinning), and wrong_document in every other
        /// case, including no pinned snapshot.
        /// </summary>
        private string IdentityErrorCode(JObject? requested, JObject current)
        {
            lock (_gate)
            {
                if (_pinnedDocument != null
                    && SameDrawing(requested, current)
                    && SameDrawing(_pinnedDocument, current))
                {
                    return "drawing_changed";
                }
            }
            return "wrong_document";
        }

        /// <summary>
        /// Paths compare ignoring case, while file id and fingerprint must match exactly; a null
        /// side counts as different.
        /// </summary>
        private static bool SameDrawing(JObject? left, JObject? right)
        {
            if (left == null || right == null) return false;
            return string.Equals(left["path"]?.Value<string>(), right["path"]?.Value<string>(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(left["persistent_file_id"]?.Value<string>(), right["persistent_file_id"]?.Value<string>(), StringComparison.Ordinal)
                && string.Equals(left["database_fingerprint"]?.Value<string>(), right["database_fingerprint"]?.Value<string>(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares resolved absolute paths ignoring case; a path that cannot be resolved makes the
        /// comparison false instead of throwing.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            try
            {
                return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// ORs together the XOR of every byte pair, so the loop always runs the full length; "ab"
        /// against "ac" gives 'b' XOR 'c' = 1 and returns false. Unequal lengths return at once.
        /// </summary>
        private static bool FixedTimeEquals(string? left, string? right)
        {
            if (left == null || right == null) return false;
            var leftBytes = Encoding.UTF8.GetBytes(left);
            var rightBytes = Encoding.UTF8.GetBytes(right);
            if (leftBytes.Length != rightBytes.Length) return false;
            var difference = 0;
            for (var i = 0; i < leftBytes.Length; i++) difference |= leftBytes[i] ^ rightBytes[i];
            return difference == 0;
        }

        /// <summary>
        /// current_document is sent with every success so the worker can spot changes such as a new
        /// dbmod.
        /// </summary>
        private static JObject SuccessResponse(string? requestId, JObject document, JObject result)
        {
            return new JObject
            {
                ["protocol_version"] = ProtocolVersion,
                ["request_id"] = requestId,
                ["success"] = true,
                ["current_document"] = document,
                ["result"] = result
            };
        }

        /// <summary>
        /// requestId is a token so the raw request_id value can be echoed back, or null when the
        /// request could not be parsed.
        /// </summary>
        private static JObject ErrorResponse(JToken? requestId, string code, string message)
        {
            return new JObject
            {
                ["protocol_version"] = ProtocolVersion,
                ["request_id"] = requestId,
                ["success"] = false,
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            };
        }

        /// <summary>
        /// Fields are copied and cleared under the lock, but cancel and dispose run outside it; a
        /// second Dispose finds _stop null and returns at once.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource? stop;
            NamedPipeServerStream? server;
            lock (_gate)
            {
                if (_stop == null) return;
                stop = _stop;
                server = _server;
                _stop = null;
                _server = null;
                _listenTask = null;
                _sessionOpen = false;
                _pinnedDocument = null;
                _sessionEverOpened = false;
            }
            stop.Cancel();
            // Disposing the waiting instance ends WaitForConnectionAsync, so the loop exits
            // instead of waiting for a client that never comes.
            server?.Dispose();
        }
    }
}
