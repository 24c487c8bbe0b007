// Stand-in for the portal API and the release store, written for this project from their callers
// (DesktopBrowserSignIn, AuthTokenRefreshService, InternalToolsAccessService, Civil3DLoginReporter,
// BenchmarkCadExportReporter, UpdateManagerCore): only the endpoints they call, on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalApi
{
    internal sealed class PortalApiServer : IDisposable
    {
        private const string ClientId = "desktop-host";

        private readonly HttpListener _listener = new HttpListener();
        private readonly AccountTokens _tokens;
        private readonly string _releasesRoot;
        private readonly TextWriter _log;

        /// <summary>Port 0 takes a free one. The release folder may be null (no release store).</summary>
        internal PortalApiServer(int port, string email, string releasesFolder, TextWriter log)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            BaseUrl = "http://127.0.0.1:" + port;
            _tokens = new AccountTokens(email);
            _releasesRoot = releasesFolder == null ? null : Path.GetFullPath(releasesFolder);
            _log = TextWriter.Synchronized(log ?? TextWriter.Null);
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>http://127.0.0.1:PORT, no trailing slash.</summary>
        internal string BaseUrl { get; }

        internal void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        return;
                    }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            string note;
            try
            {
                status = Route(request, context.Response, out note);
            }
            catch (JsonException)
            {
                status = Reply(context.Response, 400, new JObject { ["error"] = "invalid_request" });
                note = "the body is not JSON";
            }
            _log.WriteLine("[PortalApi] " + request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + status + (note == null ? string.Empty : ": " + note));
            _log.Flush();
            context.Response.Close();
        }

        private int Route(HttpListenerRequest request, HttpListenerResponse response, out string note)
        {
            note = null;
            string path = request.Url.AbsolutePath;
            string method = request.HttpMethod;
            if (method == "GET" && path == "/api/v1/auth/cli/start")
            {
                return StartSignIn(request, response, out note);
            }
            if (method == "POST" && path == "/api/v1/auth/cli/token")
            {
                JObject body = ReadJson(request);
                JObject tokens = _tokens.Redeem((string)body["code"], (string)body["code_verifier"], (string)body["redirect_uri"], out note);
                note = note ?? "tokens issued for " + _tokens.Email;
                return Reply(response, tokens == null ? 400 : 200, tokens ?? new JObject { ["error"] = "invalid_grant", ["error_description"] = note });
            }
            if (method == "POST" && path == "/api/v1/auth/token/refresh")
            {
                JObject tokens = _tokens.Refresh((string)ReadJson(request)["refresh_token"]);
                note = tokens == null ? "the refresh token is not a live one" : "tokens renewed for " + _tokens.Email;
                return Reply(response, tokens == null ? 401 : 200, tokens ?? new JObject { ["error"] = "invalid_grant" });
            }

            string email = _tokens.VerifyAccessToken(BearerToken(request));
            if (method == "GET" && path == "/api/v1/auth/status")
            {
                // The account is signed in; the stand-in never grants internal tools access.
                note = email == null ? "no valid access token" : email + ", no internal tools access";
                return email == null
                    ? Reply(response, 401, new JObject { ["authenticated"] = false })
                    : Reply(response, 200, new JObject { ["authenticated"] = true, ["email"] = email, ["isAdmin"] = false, ["isTester"] = false });
            }
            if (method == "POST" && (path == "/api/v1/users/me/civil3d-login" || path == "/api/v1/benchmarks/cad-export-events"))
            {
                if (email == null)
                {
                    note = "no valid access token";
                    return Reply(response, 401, new JObject { ["error"] = "not_authenticated" });
                }
                if (path == "/api/v1/users/me/civil3d-login")
                {
                    note = "Civil 3D login of " + email;
                    return Reply(response, 200, new JObject { ["email"] = email });
                }

                note = "CAD export event from " + email + ": " + ReadJson(request).ToString(Formatting.None);
                return Reply(response, 201, new JObject { ["received"] = true });
            }
            if (method == "GET" && path == "/login/desktop-complete")
            {
                note = "sign-in " + request.QueryString["result"];
                return ReplyText(response, 200, "text/html; charset=utf-8", "<!doctype html><title>Sign-in</title><p>Sign-in " + WebUtility.HtmlEncode(request.QueryString["result"]) + ". You can close this window.</p>");
            }
            if (method == "GET" && _releasesRoot != null)
            {
                return ServeRelease(path, response);
            }
            return ReplyText(response, 404, "text/plain", "Not found");
        }

        /// <summary>Answers as the browser session of a signed-in user: back to the caller with a one-time code.</summary>
        private int StartSignIn(HttpListenerRequest request, HttpListenerResponse response, out string note)
        {
            string redirectUri = request.QueryString["redirect_uri"];
            string state = request.QueryString["state"];
            string challenge = request.QueryString["code_challenge"];
            if (request.QueryString["client"] != ClientId
                || !Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri redirect)
                || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback
                || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(challenge)
                || request.QueryString["code_challenge_method"] != "S256")
            {
                note = "needs client=" + ClientId + ", a loopback http redirect_uri, state, code_challenge and code_challenge_method=S256";
                return ReplyText(response, 400, "text/plain", note);
            }

            string code = _tokens.IssueCode(challenge, redirectUri);
            response.Redirect(redirectUri + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state));
            note = "signed in as " + _tokens.Email + ", code sent to " + redirect.GetLeftPart(UriPartial.Path);
            return (int)HttpStatusCode.Redirect;
        }

        /// <summary>The release folder as files: {channel}/latest.json and the artifacts it names.</summary>
        private int ServeRelease(string path, HttpListenerResponse response)
        {
            string file = Path.GetFullPath(Path.Combine(_releasesRoot, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(_releasesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                return ReplyText(response, 404, "text/plain", "Not found");
            }

            byte[] content = File.ReadAllBytes(file);
            response.StatusCode = 200;
            response.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            return 200;
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : null;
        }

        private static JObject ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private static int Reply(HttpListenerResponse response, int status, JObject body)
        {
            return ReplyText(response, status, "application/json", body.ToString(Formatting.None));
        }

        private static int ReplyText(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] content = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            return status;
        }
    }
}
