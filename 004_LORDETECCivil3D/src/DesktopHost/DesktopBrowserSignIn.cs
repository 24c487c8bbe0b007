/*
 * Runs a browser sign-in that returns a session in a result object. SignInAsync checks both base
 * URLs and makes a PKCE verifier and challenge plus a random state. It opens the browser at the
 * API start URL with a loopback redirect on a free port, then accepts connections one at a time
 * until one carries the matching state. HandleCallbackAsync reads only the request head and either
 * answers and returns null to keep listening, or redeems the code through ExchangeAsync, runs the
 * completion callback, and redirects the browser to the completion page. One linked deadline
 * token, built from the caller's token plus the timeout, stops the listener and closes the current
 * connection when it fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.DesktopHost {
    /// <summary>
    /// Runs the registered-app browser authorization-code flow: opens the web app,
    /// catches the one-time code on a loopback socket, and redeems it (with PKCE) for
    /// a session.
    /// </summary>
    internal sealed class DesktopBrowserSignIn
    {
        /// <summary>
        /// Sent as the client query parameter by BuildStartUrl.
        /// </summary>
        internal const string ClientId = "desktop-host";
        private const string CallbackPath = "/callback";
        /// <summary>
        /// Upper bound on one request head; if no CRLF appears within these bytes, the request is
        /// rejected.
        /// </summary>
        private const int MaxRequestHeadBytes = 8192;

        /// <summary>
        /// The providers are called on every SignInAsync, so a changed configuration applies to the
        /// next attempt.
        /// </summary>
        private readonly Func<string> _apiBaseUrlProvider;
        private readonly Func<string> _appBaseUrlProvider;
        private readonly Action<string> _openBrowser;
        /// <summary>
        /// ExchangeAsync disposes each client this returns, so it must hand out an instance the
        /// caller does not keep.
        /// </summary>
        private readonly Func<HttpClient> _httpClientFactory;
        /// <summary>
        /// Runs after a successful exchange and before the browser is redirected; if it throws, the
        /// result becomes a failure.
        /// </summary>
        private readonly Func<DesktopBrowserSignInResult, CancellationToken, Task> _completeSession;

        internal DesktopBrowserSignIn(
            Func<string> apiBaseUrlProvider,
            Func<string> appBaseUrlProvider,
            Action<string> openBrowser,
            Func<HttpClient> httpClientFactory = null,
            Func<DesktopBrowserSignInResult, CancellationToken, Task> completeSession = null) {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            _appBaseUrlProvider = appBaseUrlProvider ?? throw new ArgumentNullException(nameof(appBaseUrlProvider));
            _openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
            _httpClientFactory = httpClientFactory ?? (() => new HttpClient());
            // The default completion does nothing, so a successful exchange is returned unchanged.
            _completeSession = completeSession ?? ((result, cancellationToken) => Task.CompletedTask);
        }

        /// <summary>
        /// Reports configuration errors, timeout and cancellation as failed results rather than
        /// exceptions; the timeout covers the whole wait, including the token exchange and the
        /// completion callback.
        /// </summary>
        internal async Task<DesktopBrowserSignInResult> SignInAsync(TimeSpan timeout, CancellationToken cancellationToken) {
            // Trimming trailing slashes keeps the appended API paths from doubling a slash; a null
            // provider value becomes empty and fails the absolute-URI check.
            string apiBaseUrl = (_apiBaseUrlProvider() ?? string.Empty).TrimEnd('/');
            if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _)) {
                return DesktopBrowserSignInResult.Failed("The API URL is not configured.", userCancelled: false);
            }

            string appBaseUrl = _appBaseUrlProvider();
            // A URL carrying user info is rejected even when it parses as absolute.
            if (!Uri.TryCreate(appBaseUrl, UriKind.Absolute, out Uri appUri)
                || !string.IsNullOrEmpty(appUri.UserInfo)
                || !AuthBridgeOriginValidator.IsTrustedSource(appBaseUrl, appBaseUrl)) {
                return DesktopBrowserSignInResult.Failed("The lordetec sign-in page is not configured.", userCancelled: false);
            }

            // Any path or query on the app URL is dropped; only scheme, host and port are kept
            // before the fixed completion path.
            string completionUrl = appUri.GetLeftPart(UriPartial.Authority) + "/login/desktop-complete";

            // 32 bytes give 44 base64 characters with one '=', so the trimmed verifier is 43
            // characters, the shortest length RFC 7636 allows.
            string verifier = Base64Url(RandomBytes(32));
            string challenge = CreateChallenge(verifier);
            // 16 bytes give 24 base64 characters with '==', so the state is 22 characters; it ties
            // the callback to this call.
            string state = Base64Url(RandomBytes(16));

            // Port 0 lets the OS pick a free port, and the socket is bound to loopback only.
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            try {
                // The real port is known only after Start.
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                // This exact string goes into the start URL and again into the token exchange, so
                // the two must match character for character.
                string redirectUri = $"http://127.0.0.1:{port}{CallbackPath}";

                // The listener is already started here, so a fast callback is not refused.
                _openBrowser(BuildStartUrl(apiBaseUrl, redirectUri, state, challenge));

                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The deadline fires on the timeout or on the caller's token, whichever comes
                // first.
                deadline.CancelAfter(timeout);
                // AcceptTcpClientAsync takes no token here, so stopping the listener on
                // cancellation is what breaks the pending accept.
                CancellationToken token = deadline.Token;
                using CancellationTokenRegistration registration = token.Register(listener.Stop);

                while (true) {
                    TcpClient client;
                    try {
                        client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) when (deadline.IsCancellationRequested
                        && (ex is ObjectDisposedException || ex is SocketException || ex is InvalidOperationException)) {
                        // An accept failure ends the flow only when the deadline fired; other
                        // failures propagate. The caller's token decides between the cancelled and
                        // timed-out message and sets userCancelled.
                        return DesktopBrowserSignInResult.Failed(
                            cancellationToken.IsCancellationRequested ? "Sign-in was cancelled." : "Timed out waiting for the browser sign-in.",
                            cancellationToken.IsCancellationRequested);
                    }

                    // Each connection serves one request and is then disposed; closing it on the
                    // deadline unblocks a pending read, write or exchange.
                    using (client) {
                        using CancellationTokenRegistration clientRegistration =
                            deadline.Token.Register(client.Close);
                        // The deadline token is passed down, so the overall timeout also bounds
                        // the exchange and the completion callback.
                        DesktopBrowserSignInResult outcome = await HandleCallbackAsync(
                            client,
                            apiBaseUrl,
                            redirectUri,
                            completionUrl,
                            state,
                            verifier,
                            deadline.Token).ConfigureAwait(false);
                        // A null outcome means the request was not a usable callback.
                        if (outcome != null) {
                            return outcome;
                        }
                        // Not our callback (e.g. a favicon or stray request) — keep waiting.
                    }
                }
            }
            finally {
                // Also reached on early returns and exceptions, so the port never stays open after
                // this method.
                listener.Stop();
            }
        }

        /// <summary>Handles one loopback request; returns null to keep waiting.</summary>
        private async Task<DesktopBrowserSignInResult> HandleCallbackAsync(
            TcpClient client,
            string apiBaseUrl,
            string redirectUri,
            string completionUrl,
            string expectedState,
            string verifier,
            CancellationToken cancellationToken) {
            // The stream belongs to the client and closes with it.
            NetworkStream stream = client.GetStream();
            string requestTarget;
            using (CancellationTokenSource requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // Connections are handled one at a time, so a two-second limit keeps a silent
                // connection from blocking the loop until the deadline.
                requestDeadline.CancelAfter(TimeSpan.FromSeconds(2));
                using CancellationTokenRegistration deadlineRegistration = requestDeadline.Token.Register(client.Close);
                try {
                    requestTarget = await ReadRequestTargetAsync(stream, requestDeadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) {
                    // If the outer deadline was what fired, the listener is already stopped, and
                    // the next accept reports the timeout or cancellation.
                    return null;
                }
                catch (ObjectDisposedException) {
                    // Closing the client during a read can surface as ObjectDisposedException.
                    return null;
                }
            }
            // A null target covers non-GET requests, other paths, malformed heads and read errors;
            // writes to a closed stream are ignored by WriteResponseAsync.
            if (requestTarget == null) {
                await WriteResponseAsync(stream, "404 Not Found", "Not found", string.Empty).ConfigureAwait(false);
                return null;
            }

            Dictionary<string, string> query = ParseQuery(requestTarget);
            query.TryGetValue("state", out string state);
            // Ordinal and exact; a missing state is null and never equals the generated non-empty
            // state, so the page is answered and listening goes on.
            if (!string.Equals(state, expectedState, StringComparison.Ordinal)) {
                await WriteResponseAsync(stream, "200 OK", "Sign-in not recognised",
                    "Start again from lordetec.").ConfigureAwait(false);
                return null;
            }

            query.TryGetValue("code", out string code);
            // An error parameter ends the flow as a browser cancellation even when a code is also
            // present.
            if (query.ContainsKey("error") || string.IsNullOrEmpty(code)) {
                await WriteCompletionRedirectAsync(stream, completionUrl, "cancelled").ConfigureAwait(false);
                return DesktopBrowserSignInResult.Failed("Sign-in was cancelled in the browser.", userCancelled: true);
            }

            DesktopBrowserSignInResult result = await ExchangeAsync(apiBaseUrl, code, verifier, redirectUri, cancellationToken)
                .ConfigureAwait(false);
            if (result.Succeeded) {
                try {
                    // Checking the deadline first keeps a session from being installed after the
                    // timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    await _completeSession(result, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) {
                    result = DesktopBrowserSignInResult.Failed(
                        "The session could not be installed. Try signing in again from lordetec.",
                        userCancelled: false);
                }
            }

            // The browser is redirected in every case, whether the flow succeeded or failed.
            await WriteCompletionRedirectAsync(stream, completionUrl,
                result.Succeeded ? "success" : "failed").ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Posts the code, verifier and loopback redirect URI as JSON to the token endpoint, and
        /// succeeds only when both tokens come back non-blank.
        /// </summary>
        private async Task<DesktopBrowserSignInResult> ExchangeAsync(
            string apiBaseUrl, string code, string verifier, string redirectUri, CancellationToken cancellationToken) {
            try {
                using HttpClient client = _httpClientFactory();
                // Fifteen seconds per exchange; the deadline token may end it sooner.
                client.Timeout = TimeSpan.FromSeconds(15);

                using HttpRequestMessage request = new HttpRequestMessage(
                    HttpMethod.Post, apiBaseUrl + "/api/v1/auth/cli/token");
                request.Headers.Add("Accept", "application/json");
                // The JSON field names are code, code_verifier and redirect_uri.
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(new {
                        code,
                        code_verifier = verifier,
                        redirect_uri = redirectUri
                    }),
                    Encoding.UTF8,
                    "application/json");

                HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Any non-2xx status fails with its numeric code in the message.
                if (!response.IsSuccessStatusCode) {
                    return DesktopBrowserSignInResult.Failed(
                        $"The sign-in code was refused ({(int)response.StatusCode}).", userCancelled: false);
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A malformed or non-object body throws a JsonException subtype, which the catch
                // below turns into a failure.
                JObject payload = JObject.Parse(body);
                string accessToken = payload["access_token"]?.ToString();
                string refreshToken = payload["refresh_token"]?.ToString();
                // A response with only one token counts as incomplete.
                if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken)) {
                    return DesktopBrowserSignInResult.Failed("The sign-in response was incomplete.", userCancelled: false);
                }

                return new DesktopBrowserSignInResult {
                    Succeeded = true,
                    AccessToken = accessToken,
                    RefreshToken = refreshToken
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException) {
                // Only HTTP errors, timeouts or cancellations (TaskCanceledException) and JSON
                // errors are turned into failures; other exceptions propagate.
                return DesktopBrowserSignInResult.Failed(
                    "The sign-in code could not be exchanged: " + ex.Message, userCancelled: false);
            }
        }

        /// <summary>Reads the request head and returns the request-target of a GET, or null.</summary>
        private static async Task<string> ReadRequestTargetAsync(Stream stream, CancellationToken cancellationToken) {
            // One fixed buffer; anything past MaxRequestHeadBytes is never read.
            byte[] buffer = new byte[MaxRequestHeadBytes];
            int total = 0;
            // Reads until the blank line ending the head, end of stream, or a full buffer.
            while (total < buffer.Length) {
                int read;
                try {
                    read = await stream.ReadAsync(buffer, total, buffer.Length - total, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (IOException) {
                    // A reset or closed connection is treated as no usable request.
                    return null;
                }

                if (read == 0) {
                    break;
                }
                total += read;
                // Decodes the whole buffer on each read to find the end of the head; this stays
                // bounded by the 8192-byte buffer.
                if (Encoding.ASCII.GetString(buffer, 0, total).Contains("\r\n\r\n")) {
                    break;
                }
            }

            string requestHead = Encoding.ASCII.GetString(buffer, 0, total);
            int requestLineEnd = requestHead.IndexOf("\r\n", StringComparison.Ordinal);
            if (requestLineEnd < 0) {
                return null;
            }

            string[] parts = requestHead.Substring(0, requestLineEnd).Split(' ');
            // The request line must have exactly three space-separated parts and a case-sensitive
            // GET, e.g. "GET /callback?code=a&state=b HTTP/1.1".
            if (parts.Length != 3 || parts[0] != "GET") {
                return null;
            }

            string target = parts[1];
            int queryStart = target.IndexOf('?');
            string path = queryStart < 0 ? target : target.Substring(0, queryStart);
            // The path must equal CallbackPath exactly, so /favicon.ico or /callback/ give null;
            // on a match the full target, query included, is returned.
            return path == CallbackPath ? target : null;
        }

        /// <summary>
        /// Example: "/callback?state=x&amp;code=a%2Bb&amp;code=z" gives state "x" and code "a+b",
        /// and the second code is ignored; keys are case-sensitive, a pair without '=' maps to an
        /// empty value, and '+' is not turned into a space.
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string target) {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            int queryStart = target.IndexOf('?');
            if (queryStart < 0) {
                return values;
            }

            string[] pairs = target.Substring(queryStart + 1).Split('&');
            foreach (string pair in pairs) {
                // Skips empty segments from "&&" or a trailing '&'.
                if (pair.Length == 0) {
                    continue;
                }

                int equals = pair.IndexOf('=');
                string key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1));
                // The first occurrence of a key wins.
                if (!values.ContainsKey(key)) {
                    values[key] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// Title and message are inserted into the HTML exactly as given.
        /// </summary>
        private static async Task WriteResponseAsync(Stream stream, string status, string title, string message) {
            string html =
                "<!doctype html><html><head><meta charset=\"utf-8\"><title>lordetec — " + title + "</title>" +
                "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"></head>" +
                "<body style=\"font-family:system-ui,sans-serif;display:grid;place-items:center;min-height:100vh;margin:0;background:#101918;color:#f0f6f3\">" +
                "<main style=\"text-align:center;max-width:420px;padding:32px\"><p style=\"color:#96c9ac;letter-spacing:4px\">lordetec</p>" +
                "<h1>" + title + "</h1><p>" + message + "</p></main>" +
                // Strip the one-time code from the address bar so a refresh can't keep it or leak it via Referer.
                "<script>history.replaceState(null,'','/callback');</script></body></html>";

            // Content-Length counts UTF-8 bytes, not characters; the dash in the title takes more
            // than one byte.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(html);
            // The policy allows inline style and script only, which the page needs for its styles
            // and its replaceState call; Connection: close matches one request per connection.
            byte[] headerBytes = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + "\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                "Content-Length: " + bodyBytes.Length + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Referrer-Policy: no-referrer\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; frame-ancestors 'none'\r\n" +
                "Connection: close\r\n\r\n");

            // Write errors are swallowed so a closed browser tab does not fail the flow.
            try {
                await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
                await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException) {
                // The browser may close the loopback socket early; the flow still completes.
            }
            catch (ObjectDisposedException) {
            }
        }

        /// <summary>
        /// A 303 makes the browser GET the completion page; result is added without escaping, and
        /// callers pass only success, failed or cancelled.
        /// </summary>
        private static async Task WriteCompletionRedirectAsync(Stream stream, string completionUrl, string result) {
            byte[] headerBytes = Encoding.ASCII.GetBytes(
                "HTTP/1.1 303 See Other\r\n" +
                "Location: " + completionUrl + "?result=" + result + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Referrer-Policy: no-referrer\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\n" +
                "Content-Length: 0\r\n" +
                "Connection: close\r\n\r\n");

            // Errors here are ignored for the same reason as in WriteResponseAsync.
            try {
                await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException) {
                // The browser may close the loopback socket early; the flow still completes.
            }
            catch (ObjectDisposedException) {
            }
        }

        /// <summary>
        /// Trims the slash again because this is callable on its own; every value except ClientId
        /// is escaped, and S256 matches CreateChallenge.
        /// </summary>
        internal static string BuildStartUrl(string apiBaseUrl, string redirectUri, string state, string challenge) {
            return apiBaseUrl.TrimEnd('/')
                + "/api/v1/auth/cli/start?client=" + ClientId
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&state=" + Uri.EscapeDataString(state)
                + "&code_challenge=" + Uri.EscapeDataString(challenge)
                + "&code_challenge_method=S256";
        }

        /// <summary>
        /// SHA-256 of the verifier's ASCII bytes, then base64url, as the S256 method requires; the
        /// verifier holds only base64url characters, so ASCII encodes it exactly.
        /// </summary>
        internal static string CreateChallenge(string verifier) {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
            return Base64Url(hash);
        }

        /// <summary>
        /// Uses the cryptographic generator, not System.Random.
        /// </summary>
        private static byte[] RandomBytes(int length) {
            byte[] bytes = new byte[length];
            using RandomNumberGenerator rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);
            return bytes;
        }

        private static string Base64Url(byte[] bytes) {
            // Base64url without padding, e.g. "ab+/cd==" becomes "ab-_cd".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
