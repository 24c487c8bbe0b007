/*
 * Keeps one client WebSocket per watched text, connected to the local progress server at
 * WebSocketServerManager.ListenerUrl, and reacts to each complete text message it receives.
 * StartTaskListener stores a socket and a cancellation source in a shared dictionary keyed by the
 * watched text. It then connects and starts a background receive loop that rebuilds frames into a
 * UTF-8 string, reports whether the string contains the watched text, passes the string on, and on
 * a match queues a callback for AutoCAD's next Idle event. StopListener removes an entry, cancels
 * its loop and closes or disposes its socket, and it is also the cleanup path whenever connecting
 * fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace Core
{
    internal static class WebSocketListenerHelper
    {
        /// <summary>
        /// Keyed by the watched text. Each entry pairs the socket with the source whose token ends
        /// that socket's receive loop. A ConcurrentDictionary lets StopListener walk the keys while
        /// removing entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (ClientWebSocket socket, CancellationTokenSource cts)> _listeners = new();

        internal static async Task StartTaskListener(
            string listenFor,
            Action<bool>? propertySetter = null,
            Action<string>? lastMessageSetter = null,
            Action<Document>? onMessageReceived = null,
            Document? doc = null)
        {
            // A repeated call for a key whose socket is still open does nothing. If there is no
            // entry, or the socket is connecting or closed, the entry is overwritten with a new
            // socket below.
            if (_listeners.TryGetValue(listenFor, out var existing) && existing.socket.State == WebSocketState.Open)
            {
                return;
            }

            var ws = new ClientWebSocket();
            var cts = new CancellationTokenSource();
            _listeners[listenFor] = (ws, cts);

            try
            {
                // The connect uses CancellationToken.None, so cancelling the stored source cannot
                // interrupt it. The URL carries whatever port WebSocketServerManager.Server bound,
                // or 0 if that property has not been read yet.
                await ws.ConnectAsync(new Uri(WebSocketServerManager.ListenerUrl), CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // Server not available or websocket error - stop listener expectedly
                StopListener(listenFor);
                return;
            }
            catch (ObjectDisposedException)
            {
                // ClientWebSocket was disposed while connecting
                StopListener(listenFor);
                return;
            }
            catch (InvalidOperationException)
            {
                // Some invalid state - treat as stop
                StopListener(listenFor);
                return;
            }
            catch (Exception ex)
            {
                // Fatal runtime exceptions are rethrown instead of being turned into an alert and
                // a stop.
                if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
                {
                    throw;
                }

                // Unexpected error - show alert and cleanup
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Unexpected error while connecting WebSocket listener for '" + listenFor + "': " + ex.Message);
                StopListener(listenFor);
                return;
            }

            // Fire a task to listen for messages, but don't block the caller
            try
            {
                _ = Task.Run(async () =>
                {
                    // Frames are read in 1024-byte chunks and gathered until EndOfMessage. For
                    // example, a 2500-byte message takes three receives of 1024, 1024 and 452
                    // bytes before it is decoded. No size limit is applied.
                    var buffer = new byte[1024];
                    var messageBuffer = new List<byte>();
                    while (ws.State == WebSocketState.Open && !cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                            messageBuffer.AddRange(buffer.AsSpan(0, result.Count).ToArray());

                            if (result.EndOfMessage)
                            {
                                string receivedMsg = Encoding.UTF8.GetString(messageBuffer.ToArray());
                                messageBuffer.Clear();

                                // The flag is true only when the message contains listenFor as an
                                // ordinal substring. For example, with listenFor "GraphComputed",
                                // a message {"task":"GraphComputed","percentage":0} gives true and
                                // any other task gives false. lastMessageSetter receives every
                                // message, matched or not.
                                propertySetter?.Invoke(receivedMsg.Contains(listenFor));
                                lastMessageSetter?.Invoke(receivedMsg);

                                if (onMessageReceived != null && doc != null && receivedMsg.Contains(listenFor))
                                {
                                    // The callback must not run on this background thread, so it
                                    // is deferred to Application.Idle. The handler detaches itself
                                    // on its first call, so each matching message runs
                                    // onMessageReceived once. Several matches arriving before the
                                    // next idle queue several handlers.
                                    void handler(object? s, EventArgs e)
                                    {
                                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                                        onMessageReceived!(doc);
                                    }
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Listener was cancelled
                            break;
                        }
                        catch (WebSocketException)
                        {
                            // Leaving the loop does not remove the entry from _listeners. The dead
                            // entry stays until StopListener removes it or a later
                            // StartTaskListener finds the socket not open and replaces it.
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            break;
                        }
                        catch
                        {
                            // Other unexpected errors - exit loop
                            break;
                        }
                    }
                });
            }
            catch (Exception)
            {
                // If task can't be started, ensure cleanup
                StopListener(listenFor);
            }
        }

        /// <summary>
        /// A null or empty argument stops every listener by recursing once per current key. Any
        /// other value stops only that key, and an unknown key does nothing.
        /// </summary>
        public static void StopListener(string? listenFor = null)
        {
            if (string.IsNullOrEmpty(listenFor))
            {
                foreach (var key in _listeners.Keys)
                {
                    StopListener(key);
                }
                return;
            }

            // TryRemove makes a second stop for the same key a no-op, even when stops race.
            if (_listeners.TryRemove(listenFor!, out var entry))
            {
                try
                {
                    // Cancelling ends the receive loop through OperationCanceledException at its
                    // pending ReceiveAsync.
                    entry.cts?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed
                }
                catch (AggregateException)
                {
                    // CTS may throw if disposed during cancel
                }

                try
                {
                    // Close the socket if open
                    if (entry.socket.State == WebSocketState.Open)
                    {
                        // The close is not awaited, so StopListener returns at once. The
                        // continuation disposes the socket whether the close completed, faulted or
                        // was cancelled, because TaskContinuationOptions.None runs it in every
                        // case.
                        entry.socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Stopping listener", CancellationToken.None)
                                    .ContinueWith(closeTask =>
                                    {
                                        try { entry.socket?.Dispose(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } catch (Exception ex) { try { _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; GradingFeatureLinesLogger.Debug($"\n[WebSocketListenerHelper] Error while disposing socket for listener '{listenFor}' in continuation: {ex.Message}"); } catch (Exception inner) { if (inner is OutOfMemoryException || inner is StackOverflowException || inner is ThreadAbortException) throw; } }
                                    }, TaskContinuationOptions.None);
                    }
                    else
                    {
                        // Sockets that are not open, such as ones that failed to connect or are
                        // already closed, are disposed directly without a close handshake.
                        try { entry.socket?.Dispose(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
                    }
                }
                catch (Exception ex)
                {
                    // If starting the close throws, the error is logged and the socket is still
                    // disposed on the next line. Only fatal runtime exceptions from logging
                    // escape.
                    try { _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; GradingFeatureLinesLogger.Debug($"\n[WebSocketListenerHelper] Error while stopping listener '{listenFor}': {ex.Message}"); } catch (Exception inner) { if (inner is OutOfMemoryException || inner is StackOverflowException || inner is ThreadAbortException) throw; }
                    try { entry.socket?.Dispose(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } catch (Exception inner) { try { _ = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; GradingFeatureLinesLogger.Debug($"\n[WebSocketListenerHelper] Error while disposing socket for listener '{listenFor}': {inner.Message}"); } catch (Exception crit) { if (crit is OutOfMemoryException || crit is StackOverflowException || crit is ThreadAbortException) throw; } }
                }
            }
        }
    }
}
