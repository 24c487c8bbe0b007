/*
 * Wraps a ClientWebSocket that raises one event for each complete text message and another for
 * human-readable status changes. ConnectAsync opens the socket and then stays in the receive loop
 * until the connection closes, fails or is cancelled. DisconnectAsync cancels that loop through
 * the shared CancellationTokenSource, closes the socket if it is still open and always disposes
 * it.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.MVVM.Helpers
{
    public class WebSocketClientHelper
    {
        private ClientWebSocket _webSocket;
        private CancellationTokenSource _cancellationTokenSource;
        public bool IsConnected => _webSocket != null && _webSocket.State == WebSocketState.Open;

        public event Action<string> OnMessageReceived;
        public event Action<string> OnStatusChanged;

        /// <summary>
        /// Each call creates a new socket and token source without closing any previous ones.
        /// Connection errors, such as a bad URL, are reported through OnStatusChanged and are not
        /// thrown.
        /// </summary>
        public async Task ConnectAsync(string url)
        {
            _webSocket = new ClientWebSocket();
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                await _webSocket.ConnectAsync(new Uri(url), _cancellationTokenSource.Token);
                OnStatusChanged?.Invoke($"Connected to WebSocket server on port {(global::Core.WebSocketServerManager.ServerPort)}");

                // Start receiving messages
                await ReceiveMessagesAsync();
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"Connect failed: {ex.Message}");
            }
        }

        public async Task DisconnectAsync()
        {
            if (_webSocket == null) return;

            try
            {
                // Cancelling first ends a pending ReceiveAsync in the receive loop.
                _cancellationTokenSource.Cancel();

                if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnecting", CancellationToken.None);
                    OnStatusChanged?.Invoke("Disconnected");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"Close error: {ex.Message}");
            }
            finally
            {
                // _webSocket keeps pointing at the disposed socket after this.
                _webSocket.Dispose();
            }
        }

        private async Task ReceiveMessagesAsync()
        {
            // ReceiveAsync results are collected until EndOfMessage, so a text message longer than
            // 4096 bytes reaches subscribers whole.
            var buffer = new byte[4096];
            var messageBytes = new MemoryStream();

            try
            {
                while (_webSocket != null && _webSocket.State == WebSocketState.Open)
                {
                    var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancellationTokenSource.Token);

                    // Answering a Close frame moves the socket out of the Open state, so the loop
                    // ends after this pass.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                        OnStatusChanged?.Invoke("Disconnected");
                    }
                    else
                    {
                        // Frames of every type except Close are added to the buffer and decoded as
                        // UTF-8.
                        messageBytes.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            // GetBuffer avoids a copy, and Length limits the decode to the bytes
                            // actually written. SetLength(0) then reuses the stream for the next
                            // message.
                            var message = Encoding.UTF8.GetString(messageBytes.GetBuffer(), 0, (int)messageBytes.Length);
                            messageBytes.SetLength(0);
                            OnMessageReceived?.Invoke(message);
                        }
                    }
                }
            }
            catch (WebSocketException)
            {
                OnStatusChanged?.Invoke("Disconnected");
            }
            catch (OperationCanceledException)
            {
                OnStatusChanged?.Invoke("Disconnected");
            }
            catch (ObjectDisposedException)
            {
                OnStatusChanged?.Invoke("Disconnected");
            }
        }
    }
}
