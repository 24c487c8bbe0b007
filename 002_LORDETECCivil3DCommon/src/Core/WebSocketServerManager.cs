using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Core
{
    /// <summary>
    /// Process-wide holder for a single progress server. Creation is lazy and uses double-checked
    /// locking on _sync.
    /// </summary>
    public static class WebSocketServerManager
    {
        private static readonly object _sync = new object();
        private static WebSocketServer? _progressServer;
        private static int _port;

        public static WebSocketServer Server
        {
            get
            {
                if (_progressServer != null)
                {
                    return _progressServer;
                }

                lock (_sync)
                {
                    if (_progressServer != null)
                    {
                        return _progressServer;
                    }

                    // Attempt to find and bind to an available port with retries to avoid
                    // race conditions where multiple processes/AppDomains contend for the same port.
                    int globalPort = FindAvailablePort(9000);
                    int attempts = 0;
                    const int maxAttempts = 10;

                    while (attempts < maxAttempts)
                    {
                        try
                        {
                            // _port is set before Start succeeds. After a complete failure it
                            // holds the last port tried, even though no server is running.
                            _port = globalPort;
                            var candidate = new WebSocketServer(_port);
                            candidate.Start();

                            _progressServer = candidate;
                            WebView2InitLogger.Instance.LogMessage(
                                $"WebSocket server started on port {_port}");
                            return _progressServer;
                        }
                        catch (InvalidOperationException ex) when (ex.InnerException is HttpListenerException)
                        {
                            // Port likely taken by another process, try the next port
                            globalPort++;
                            attempts++;
                            continue;
                        }
                    }

                    throw new InvalidOperationException("Unable to start WebSocket server: exhausted port attempts.");
                }
            }
        }

        /// <summary>
        /// Stays 0 until Server has been read successfully, and ListenerUrl then points at port 0.
        /// </summary>
        public static int ServerPort => _port;

        /// <summary>
        /// WebSocket URL that clients should connect to for progress notifications.
        /// Tracks the actual bound port chosen by <see cref="Server"/>.
        /// </summary>
        public static string ListenerUrl => $"ws://localhost:{_port}/progress/";

        /// <summary>
        /// Finds an available port starting from the specified port.
        /// </summary>
        private static int FindAvailablePort(int startPort)
        {
            var port = startPort;
            // Has no upper bound, so it keeps climbing until some port opens.
            while (!IsPortAvailable(port))
            {
                port++;
            }
            return port;
        }

        /// <summary>
        /// Checks if a port is available by attempting to create a listener.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                // The probe binds only loopback over raw TCP, so it can disagree with the
                // HttpListener localhost binding.
                var testListener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
                testListener.Start();
                testListener.Stop();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string? ReceivedMessage { get; set; } = string.Empty;
    }
}
