/*
 * Keeps a single desktop host instance by relaying the arguments of later launches to it over a
 * named pipe. TrySendToRunningInstance is the client side: it writes the serialized forwardable
 * arguments and reports whether a listener took them. Start is the server side: a background loop
 * takes one connection at a time, reads at most MaxPayloadChars characters, filters the arguments
 * again and passes any that remain to the handler on a thread-pool thread. Dispose cancels the
 * loop and disposes the pipe it is waiting on, which both sides share through _serverLock.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.DesktopHost
{
    internal sealed class DesktopSingleInstanceCommandRelay : IDisposable
    {
        private const string PipeName = "LORDETEC.Civil3D.DesktopHost.Commands";
        /// <summary>
        /// Counted in decoded characters, not bytes.
        /// </summary>
        private const int MaxPayloadChars = 4096;
        private readonly Action<string[]> _handleArguments;
        /// <summary>
        /// Guards _currentServer, which the loop sets and clears while Dispose may dispose it from
        /// another thread.
        /// </summary>
        private readonly object _serverLock = new();

        private CancellationTokenSource _cancellationTokenSource;
        private Task _listenLoopTask;
        private NamedPipeServerStream _currentServer;

        internal DesktopSingleInstanceCommandRelay(Action<string[]> handleArguments)
        {
            _handleArguments = handleArguments ?? throw new ArgumentNullException(nameof(handleArguments));
        }

        /// <summary>
        /// A second call while the loop runs returns at once. After Dispose clears the token
        /// source, a new call starts a fresh loop.
        /// </summary>
        internal void Start()
        {
            if (_cancellationTokenSource != null)
            {
                return;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            _listenLoopTask = Task.Run(() => ListenLoopAsync(_cancellationTokenSource.Token));
        }

        internal static bool TrySendToRunningInstance(string[] args)
        {
            var forwardedArgs = DesktopCommandLine.GetForwardableArguments(args);
            // False means no instance answered. A start with nothing to forward still asks (and
            // hands over an empty list, which the instance ignores): where the instance mutex is
            // per process (Mono), that start would otherwise become a second instance whose pipe
            // server takes the pipe's name from the first, which then hears nothing more.
            try
            {
                // net48 has no PipeOptions.CurrentUserOnly; the pipe's default security lets only
                // the user who created it open it for writing, so one user's launches still can't
                // reach another user's instance.
                using (var client = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out,
                    PipeOptions.None))
                {
                    // Waits up to 5000 ms for a listener. Any failure, including this timeout, is
                    // caught below and yields false.
                    client.Connect(5000);

                    // Disposing the writer flushes it and closes the client stream. That end of
                    // stream is how ReadBoundedAsync on the server knows the payload is complete.
                    using (var writer = new StreamWriter(client, Encoding.UTF8))
                    {
                        writer.Write(DesktopCommandLine.SerializeArguments(forwardedArgs));
                        writer.Flush();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to forward command to running instance", ex);
                return false;
            }
        }

        /// <summary>
        /// Each pass serves exactly one connection and one payload, then disposes that server and
        /// creates a new one, so launches are handled one after another.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;

                try
                {
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    lock (_serverLock)
                    {
                        _currentServer = server;
                    }

                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                    // leaveOpen stops the reader from disposing the server. The finally block
                    // disposes it after clearing _currentServer.
                    using (var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
                    {
                        var serializedArgs = await ReadBoundedAsync(reader, cancellationToken).ConfigureAwait(false);
                        // An oversized payload comes back null and becomes an empty list.
                        // Deserialized arguments pass through GetForwardableArguments again, so
                        // the handler only ever sees arguments that filter keeps.
                        var commandArgs = serializedArgs == null
                            ? Array.Empty<string>()
                            : DesktopCommandLine.GetForwardableArguments(DesktopCommandLine.DeserializeArguments(serializedArgs));

                        if (commandArgs.Length > 0)
                        {
                            _handleArguments(commandArgs);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop. Other failures are logged only while no
                    // cancellation is pending, and the loop then tries a new server.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost] Command relay server disposed unexpectedly");
                    }
                }
                catch (IOException ex)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost] Command relay pipe error", ex);
                    }
                }
                catch (Exception ex)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost] Command relay listener failed", ex);
                    }
                }
                finally
                {
                    lock (_serverLock)
                    {
                        // The field is cleared only if it still points at this server, because
                        // Dispose may already have cleared and disposed it.
                        if (ReferenceEquals(_currentServer, server))
                        {
                            _currentServer = null;
                        }
                    }

                    server?.Dispose();
                }
            }
        }

        /// <summary>
        /// The buffer is one char larger than the limit, so filling it means the payload was too
        /// long. Example: 4096 chars fill 4096 slots, the next read returns 0, and the text is
        /// returned. 4097 or more fill all 4097 slots, the loop exits, and null is returned without
        /// reading the rest.
        /// </summary>
        private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            var buffer = new char[MaxPayloadChars + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var cnt = await reader.ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false);
                if (cnt == 0)
                {
                    return new string(buffer, 0, total);
                }

                total += cnt;
            }

            LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("[DesktopHost] Ignored oversized command relay payload");
            return null;
        }

        public void Dispose()
        {
            // The fields are read and cleared first, so a second Dispose returns at once.
            var cancellationTokenSource = _cancellationTokenSource;
            var listenLoopTask = _listenLoopTask;

            if (cancellationTokenSource == null)
            {
                return;
            }

            _cancellationTokenSource = null;
            _listenLoopTask = null;

            cancellationTokenSource.Cancel();

            // ReadBoundedAsync gets no token, so disposing the server here is what ends a read in
            // progress.
            lock (_serverLock)
            {
                _currentServer?.Dispose();
                _currentServer = null;
            }

            // Dispose does not wait for the loop. The token source is disposed only once the loop
            // task completes, so the loop never touches a disposed token.
            if (listenLoopTask != null)
            {
                listenLoopTask.ContinueWith(
                    task =>
                    {
                        if (task.IsFaulted)
                        {
                            LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage(
                                "[DesktopHost] Command relay listen loop failed during dispose",
                                task.Exception?.GetBaseException());
                        }

                        cancellationTokenSource.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            else
            {
                cancellationTokenSource.Dispose();
            }
        }
    }
}
