/*
 * Coordinates a browser sign-in between the page in the WebView and a separately launched host
 * process, using one JSON file per request named by the request id. HandleAsync writes a pending
 * record, launches the host and polls the file until it reports completion. Complete overwrites
 * the file with a completed record through an atomic swap. HandleAsync deletes the file when it
 * ends, and a sign-in request ends with a BrowserSignInResult reply unless the caller's token was
 * cancelled.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Auth
{
    /// <summary>
    /// Also the file format: a fresh instance (all flags false, no error) marks a pending request,
    /// and Completed true marks a final one.
    /// </summary>
    internal sealed class BrowserSignInRequest
    {
        public bool Completed { get; set; }
        public bool Succeeded { get; set; }
        public bool Cancelled { get; set; }
        public bool AlreadyInProgress { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Places the file beside the auth token file. "N" formats the Guid as 32 hex digits
        /// without hyphens, the same form passed on the host's command line.
        /// </summary>
        internal static string GetPath(Guid requestId)
        {
            return Path.Combine(
                Path.GetDirectoryName(DesktopHostPaths.GetAuthTokenPath()),
                "browser-sign-in-" + requestId.ToString("N") + ".json");
        }

        /// <summary>
        /// Does nothing when the request file is gone, so completing an unknown or already
        /// cleaned-up request is dropped. The record goes to a uniquely named temporary file and is
        /// swapped in with File.Replace, so a poller never reads half-written JSON. If the file
        /// vanishes between the check and the replace, the IOException is logged, and the temporary
        /// file is removed in every case.
        /// </summary>
        internal static void Complete(
            Guid requestId,
            bool succeeded,
            string error,
            bool cancelled = false,
            bool alreadyInProgress = false)
        {
            var path = GetPath(requestId);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                if (!File.Exists(path))
                    return;

                File.WriteAllText(temporary, JsonConvert.SerializeObject(new BrowserSignInRequest
                {
                    Completed = true,
                    Succeeded = succeeded,
                    Error = error,
                    Cancelled = cancelled,
                    AlreadyInProgress = alreadyInProgress
                }));
                File.Replace(temporary, path, null);
            }
            catch (IOException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Sign-in completion was no longer writable", exception);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
                catch (IOException)
                {
                }
            }
        }

        internal static async Task HandleAsync(
            EventData message,
            string sourceUrl,
            string configuredAppUrl,
            Action<string> launchHost,
            Action<string> reply,
            CancellationToken cancellationToken,
            Func<bool> isHostRunning = null)
        {
            // Messages from sources that AuthBridgeOriginValidator rejects are ignored without any
            // reply.
            if (!AuthBridgeOriginValidator.IsTrustedSource(sourceUrl, configuredAppUrl))
                return;

            if (message.Type == "BrowserSignInCapabilities")
            {
                reply(JsonConvert.SerializeObject(new
                {
                    type = "BrowserSignInCapabilities",
                    browserSignIn = true
                }));
                return;
            }

            // Cancel and sign-in messages need a parsable requestId in their object payload;
            // otherwise they are dropped without a reply.
            var payload = message.Object as JObject;
            if (!Guid.TryParse(payload?["requestId"]?.ToString(), out var requestId))
                return;

            var path = GetPath(requestId);
            if (message.Type == "BrowserSignInCancel")
            {
                // Marks the pending request cancelled, so a HandleAsync call polling this id ends
                // with a cancelled result, then tells the host to cancel as well.
                Complete(requestId, false, "Sign-in was cancelled.", true);
                launchHost("--cancel-browser-sign-in --sign-in-request " + requestId.ToString("N"));
                return;
            }

            if (message.Type != "BrowserSignIn")
                return;

            BrowserSignInRequest result = null;
            try
            {
                // The pending file must exist before the host starts, because Complete ignores
                // requests whose file is missing.
                File.WriteAllText(path, JsonConvert.SerializeObject(new BrowserSignInRequest()));
                launchHost("--sign-in-browser --sign-in-request " + requestId.ToString("N"));

                var started = DateTime.UtcNow;
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Six-minute overall limit on top of the caller's token. When it fires, the
                    // cancellation exception is caught below and turned into a generic error
                    // result.
                    deadline.CancelAfter(TimeSpan.FromMinutes(6));
                    while (result == null || !result.Completed)
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        // Opened with ReadWrite and Delete sharing so this reader does not block
                        // the replace or deletion done elsewhere.
                        using (var stream = new FileStream(
                            path,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                        using (var reader = new StreamReader(stream))
                        {
                            result = JsonConvert.DeserializeObject<BrowserSignInRequest>(reader.ReadToEnd());
                        }

                        if (result == null || !result.Completed)
                        {
                            // Gives the host five seconds before checking whether it is running.
                            // After that, a host that has exited fails the wait at once instead of
                            // running out the six minutes.
                            if (isHostRunning != null &&
                                DateTime.UtcNow - started > TimeSpan.FromSeconds(5) &&
                                !isHostRunning())
                            {
                                throw new IOException(
                                    "The desktop companion stopped before sign-in finished.");
                            }
                        }

                        if (result == null || !result.Completed)
                        {
                            // Polls every 250 ms, and the delay ends early on cancellation.
                            await Task.Delay(250, deadline.Token).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in handoff failed", exception);
                result = new BrowserSignInRequest
                {
                    Error = "Sign-in could not complete. Try again from lordetec."
                };
            }
            finally
            {
                try
                {
                    // A non-completed outcome also tells the host to cancel its side.
                    if (result == null || !result.Completed)
                    {
                        launchHost("--cancel-browser-sign-in --sign-in-request " + requestId.ToString("N"));
                    }
                }
                catch (Exception exception) when (!(exception is OutOfMemoryException))
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in cancellation failed", exception);
                }
                finally
                {
                    try
                    {
                        // The request file is always removed, which also turns later Complete
                        // calls for this id into no-ops.
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch (IOException exception)
                    {
                        WebView2InitLogger.Instance.LogMessage("[AUTH] Browser sign-in cleanup failed", exception);
                    }
                }
            }

            // No reply after caller cancellation. result is never null here, because the loop
            // exits only with a completed record and the catch replaces it on any failure.
            if (!cancellationToken.IsCancellationRequested)
            {
                reply(JsonConvert.SerializeObject(new
                {
                    type = "BrowserSignInResult",
                    requestId = requestId.ToString("N"),
                    succeeded = result.Succeeded,
                    error = result.Error,
                    cancelled = result.Cancelled,
                    alreadyInProgress = result.AlreadyInProgress
                }));
            }
        }
    }
}
