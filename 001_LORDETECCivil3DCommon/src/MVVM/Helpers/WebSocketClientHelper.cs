/*
 * Wraps a ClientWebSocket that receives text messages and reports both the messages and connection
 * changes through two events. ConnectAsync opens the socket and then runs the receive loop itself,
 * so its task lasts as long as the connection. DisconnectAsync cancels the shared token source,
 * sends a close handshake if the socket state allows it, and disposes the socket. Connection
 * failures and loop errors are reported as status text instead of being thrown.
 */
#nullable disable
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core;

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
        /// Each call creates a fresh socket and token source and replaces the fields. Handlers run
        /// on whatever thread completes the receive.
        /// </summary>
        public async Task ConnectAsync(string url)
        {
            _webSocket = new ClientWebSocket();
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                await _webSocket.ConnectAsync(new Uri(url), _cancellationTokenSource.Token);
                OnStatusChanged?.Invoke($"Connected to WebSocket server on port {WebSocketServerManager.ServerPort}");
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
                // Cancelling first ends the pending ReceiveAsync in the loop, which then reports
                // Disconnected through its catch.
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
                // The socket is disposed even when closing fails, and the field keeps the disposed
                // instance.
                _webSocket.Dispose();
            }
        }

        private async Task ReceiveMessagesAsync()
        {
            // ReceiveAsync results are collected until EndOfMessage, so a message longer than 4096 bytes
            // arrives as one OnMessageReceived call, and a multi-byte UTF-8 character split
            // across reads is decoded as a whole.
            var buffer = new byte[4096];
            var messageBuffer = new MemoryStream();
            try
            {
                while (_webSocket != null && _webSocket.State == WebSocketState.Open)
                {
                    var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancellationTokenSource.Token);
                    // Replying to a close frame moves the socket out of Open, so the while
                    // condition ends the loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                        OnStatusChanged?.Invoke("Disconnected");
                    }
                    else
                    {
                        messageBuffer.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            // GetBuffer avoids a copy, but only the first Length bytes are valid.
                            // SetLength(0) then reuses the stream for the next message.
                            var message = Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);
                            messageBuffer.SetLength(0);
                            OnMessageReceived?.Invoke(message);
                        }
                    }
                }
            }
            catch (WebSocketException)
            {
                // Socket errors, cancellation and disposal all end the loop with the same status
                // text.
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
