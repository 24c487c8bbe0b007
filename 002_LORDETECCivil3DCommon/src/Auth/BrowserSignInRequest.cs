/*
 * Runs a sign-in through a separate desktop host process, using one small JSON file per request id
 * as the channel between the two sides. HandleAsync writes an empty request file, launches the
 * host with that id, then polls the file every 250 ms until it reads Completed. It also stops if
 * the host is seen to have exited, after six minutes, or on cancellation. Complete writes an
 * outcome into an existing request file through a staged temp file and File.Replace. The class is
 * both the file's schema and the message handler, and HandleAsync deletes the file when it
 * finishes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class BrowserSignInRequest
    {
        /// <summary>
        /// Set only by Complete; the empty object HandleAsync writes first leaves it false, which
        /// keeps the polling loop going.
        /// </summary>
        public bool Completed { get; set; }
        public bool Succeeded { get; set; }
        public bool Cancelled { get; set; }
        public bool AlreadyInProgress { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// The file sits next to the auth token file and is named from the id as 32 hex digits
        /// without hyphens, so both sides derive the same path from the id alone.
        /// </summary>
        internal static string GetPath(Guid requestId) =>
            Path.Combine(Path.GetDirectoryName(DesktopHostPaths.GetAuthTokenPath()),
                "browser-sign-in-" + requestId.ToString("N") + ".json");

        internal static void Complete(Guid requestId, bool succeeded, string error,
            bool cancelled = false, bool alreadyInProgress = false)
        {
            var path = GetPath(requestId);
            // A unique temp name beside the target keeps concurrent completions from sharing a
            // staging file and keeps File.Replace within one directory.
            var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Only an existing request file is completed; once HandleAsync has cleaned up, the
                // outcome is dropped instead of recreating the file.
                if (!File.Exists(path))
                {
                    return;
                }
                File.WriteAllText(staged, JsonConvert.SerializeObject(new BrowserSignInRequest
                {
                    Completed = true,
                    Succeeded = succeeded,
                    Error = error,
                    Cancelled = cancelled,
                    AlreadyInProgress = alreadyInProgress
                }));
                // Replace swaps the whole staged content in, so the poller does not read the
                // result while it is still being written.
                File.Replace(staged, path, null);
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Sign-in completion was no longer writable", ex);
            }
            finally
            {
                try
                {
                    // Removes the staged file if Replace failed or never ran; a failed delete is
                    // ignored.
                    if (File.Exists(staged))
                    {
                        File.Delete(staged);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        internal static async Task HandleAsync(EventData message, string sourceUrl, string configuredAppUrl,
            Action<string> launchHost, Action<string> reply,
            CancellationToken cancellationToken, Func<bool> isHostRunning = null)
        {
            // Messages from a source the origin validator rejects are dropped without a reply.
            if (!AuthBridgeOriginValidator.IsTrustedSource(sourceUrl, configuredAppUrl))
            {
                return;
            }
            // A capabilities probe needs no request id and is answered immediately.
            if (message.Type == "BrowserSignInCapabilities")
            {
                reply(JsonConvert.SerializeObject(new
                {
                    Type = "BrowserSignInCapabilities",
                    SystemBrowserSignIn = true
                }));
                return;
            }
            // Every other message must carry a requestId in its Object payload that parses as a
            // Guid, or it is ignored.
            if (!Guid.TryParse((message.Object as Newtonsoft.Json.Linq.JObject)?["requestId"]?.ToString(),
                out var requestId))
            {
                return;
            }
            var path = GetPath(requestId);
            if (message.Type == "BrowserSignInCancel")
            {
                // Marks the file cancelled for the poller, then tells the host to cancel its side
                // as well.
                Complete(requestId, false, "Sign-in was cancelled.", true);
                launchHost("--cancel-browser-sign-in --sign-in-request " + requestId.ToString("N"));
                return;
            }
            if (message.Type != "BrowserSignIn")
            {
                return;
            }

            BrowserSignInRequest result = null;
            try
            {
                // Writing an uncompleted request before launching the host creates the file that
                // Complete requires to exist.
                File.WriteAllText(path, JsonConvert.SerializeObject(new BrowserSignInRequest()));
                launchHost("--sign-in-browser --sign-in-request " + requestId.ToString("N"));
                var launchedAt = DateTime.UtcNow;
                // The linked source lets either the caller's token or the six-minute limit end the
                // wait; both land in the catch below as an error result.
                using (var ownsTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    ownsTimeout.CancelAfter(TimeSpan.FromMinutes(6));
                    while (result == null || !result.Completed)
                    {
                        var token = ownsTimeout.Token;
                        token.ThrowIfCancellationRequested();
                        // ReadWrite and Delete sharing keep this read from blocking File.Replace
                        // or deletion by the other side.
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        using (var reader = new StreamReader(stream))
                        {
                            result = JsonConvert.DeserializeObject<BrowserSignInRequest>(reader.ReadToEnd());
                        }
                        // After a five-second grace period from launch, a host reported as stopped
                        // ends the wait with an error instead of polling until the timeout.
                        if ((result == null || !result.Completed) && isHostRunning != null
                            && DateTime.UtcNow - launchedAt > TimeSpan.FromSeconds(5) && !isHostRunning())
                        {
                            throw new IOException("The desktop companion stopped before sign-in finished.");
                        }
                        if (result == null || !result.Completed)
                        {
                            await Task.Delay(250, ownsTimeout.Token).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Timeout, cancellation and any other failure become a result with Completed false
                // and a generic message.
                WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in handoff failed", ex);
                result = new BrowserSignInRequest { Error = "Sign-in could not complete. Try again from lordetec." };
            }
            finally
            {
                try
                {
                    // An unfinished request means the host may still be waiting, so it is told to
                    // cancel; a completed one needs no signal.
                    if (result == null || !result.Completed)
                    {
                        launchHost("--cancel-browser-sign-in --sign-in-request " + requestId.ToString("N"));
                    }
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in cancellation failed", ex);
                }
                finally
                {
                    try
                    {
                        // The request file is deleted whatever the outcome; an IOException here is
                        // only logged.
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    catch (IOException ex)
                    {
                        WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in cleanup failed", ex);
                    }
                }
            }
            // result is non-null here because the loop completed or the catch set it; no reply is
            // sent after the caller cancels, but a timeout alone still replies with the error.
            if (!cancellationToken.IsCancellationRequested)
            {
                reply(JsonConvert.SerializeObject(new
                {
                    Type = "BrowserSignInResult",
                    RequestId = requestId.ToString("N"),
                    result.Succeeded,
                    result.Error,
                    result.Cancelled,
                    result.AlreadyInProgress
                }));
            }
        }
    }
}
