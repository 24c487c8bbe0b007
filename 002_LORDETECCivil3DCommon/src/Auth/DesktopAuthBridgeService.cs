/*
 * Gives the process one shared facade over the auth session service and a WebView cookie writer,
 * and raises AuthStateChanged when the bridge clears, restores or installs a session. Most members
 * forward straight to the session service. HandleBridgeMessageAsync parses JSON messages from the
 * hosted page and acts only on AuthLogout and AuthSessionAvailable from sources the origin
 * validator allows. CompleteBrowserSignInAsync stores tokens from a browser sign-in, reads them
 * back to confirm the write, then installs them as WebView cookies before notifying.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Auth
{
    public sealed class DesktopAuthBridgeService
    {
        /// <summary>
        /// Built at type initialization from the shared session service and a cookie writer whose
        /// API URL comes from a lambda calling EnvironmentManager.
        /// </summary>
        private static readonly DesktopAuthBridgeService _current =
            new DesktopAuthBridgeService(
                AuthSessionService.Current,
                new WebViewAuthCookieWriter(
                    () => EnvironmentManager.Instance.GetApiUrl(), null));

        private readonly IAuthSessionService _authSessionService;
        private readonly IWebViewAuthCookieWriter _cookieWriter;

        /// <summary>
        /// Raised synchronously from NotifyAuthStateChanged on whatever thread the triggering
        /// method is on; after the restore path, ConfigureAwait(false) means that can be a
        /// thread-pool thread.
        /// </summary>
        public event Action AuthStateChanged;

        internal DesktopAuthBridgeService(
            IAuthSessionService authSessionService,
            IWebViewAuthCookieWriter cookieWriter)
        {
            _authSessionService = authSessionService ?? throw new ArgumentNullException(nameof(authSessionService));
            _cookieWriter = cookieWriter ?? throw new ArgumentNullException(nameof(cookieWriter));
        }

        public static DesktopAuthBridgeService Current => _current;

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return _authSessionService.LoadStoredState();
        }

        public void Clear()
        {
            _authSessionService.Clear();
        }

        public Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default)
        {
            return _authSessionService.GetValidStateAsync(cancellationToken);
        }

        public Task<AuthTokenStore.AuthState> RestoreFromHostedProfileAsync(CancellationToken cancellationToken = default)
        {
            return _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken);
        }

        public async Task<AuthTokenStore.AuthState> HandleBridgeMessageAsync(
            string rawMessage,
            string sourceUrl,
            string configuredAppUrl,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Blank, unparsable or typeless messages and every other event type give null
                // without raising the event.
                if (string.IsNullOrWhiteSpace(rawMessage))
                {
                    return null;
                }

                var eventData = JsonConvert.DeserializeObject<EventData>(rawMessage);
                if (eventData == null || string.IsNullOrWhiteSpace(eventData.Type))
                {
                    return null;
                }

                if (!string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Type filtering runs before the origin check, so only auth events from a rejected
                // source get logged.
                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(eventData.Type, sourceUrl, configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Ignored desktop auth bridge event from untrusted source URL: "
                        + (sourceUrl ?? "<null>"),
                        null);
                    return null;
                }

                if (string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    // Logout returns null just like an ignored message; only the event tells the
                    // two apart.
                    _authSessionService.Clear();
                    NotifyAuthStateChanged();
                    return null;
                }

                if (string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    // The event is raised whether or not a state was restored, and the restored
                    // state or null is returned.
                    var restoredState = await _authSessionService
                        .TryRestoreFromWebViewProfileAsync(cancellationToken)
                        .ConfigureAwait(false);
                    NotifyAuthStateChanged();
                    return restoredState;
                }
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse desktop auth bridge event", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to process desktop auth bridge event", ex);
            }

            return null;
        }

        public async Task<AuthTokenStore.AuthState> CompleteBrowserSignInAsync(
            string accessToken,
            string refreshToken,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked only here; once SaveState runs, the token is only passed on
            // to the cookie writer.
            cancellationToken.ThrowIfCancellationRequested();
            _authSessionService.SaveState(
                accessToken,
                _authSessionService.TryExtractEmailFromToken(accessToken),
                refreshToken);
            // Reading back and comparing both tokens ordinally confirms the store kept them; a
            // mismatch throws IOException before any cookie is written.
            var stored = _authSessionService.LoadStoredState();
            if (!string.Equals(stored?.Token, accessToken, StringComparison.Ordinal)
                || !string.Equals(stored?.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                throw new System.IO.IOException("The sign-in session could not be saved.");
            }

            // ConfigureAwait(true) resumes on the captured synchronization context, if any, so the
            // event and the final read run there.
            if (!await _cookieWriter.TryWriteAuthCookiesAsync(accessToken, refreshToken, cancellationToken)
                    .ConfigureAwait(true))
            {
                throw new InvalidOperationException(
                    "The sign-in session could not be installed in the WebView. Try again.");
            }

            NotifyAuthStateChanged();
            // Returns a fresh read of the store rather than the state compared above.
            return _authSessionService.LoadStoredState();
        }

        internal void NotifyAuthStateChanged()
        {
            AuthStateChanged?.Invoke();
        }
    }
}
