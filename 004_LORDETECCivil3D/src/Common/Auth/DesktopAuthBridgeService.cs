/*
 * Public entry point for the rest of the plugin. It forwards session loading, validation and
 * restore to the shared AuthSessionService and reacts to logout and session-available bridge
 * messages. It also installs the tokens from a completed browser sign-in into both the encrypted
 * store and the WebView cookies. AuthStateChanged is raised after a logout, after a
 * session-available restore attempt and after a browser sign-in completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Auth
{
    public sealed class DesktopAuthBridgeService
    {
        /// <summary>
        /// Single shared instance built on AuthSessionService.Current; the cookie writer reads the
        /// API URL through a lambda whenever it calls it.
        /// </summary>
        private static readonly DesktopAuthBridgeService _current = new DesktopAuthBridgeService(
            AuthSessionService.Current,
            new WebViewAuthCookieWriter(() => EnvironmentManager.Instance.GetApiUrl()));

        public event Action AuthStateChanged;

        public static DesktopAuthBridgeService Current => _current;

        internal DesktopAuthBridgeService(
            IAuthSessionService authSessionService,
            IWebViewAuthCookieWriter cookieWriter)
        {
            _authSessionService = authSessionService ??
                throw new ArgumentNullException(nameof(authSessionService));
            _cookieWriter = cookieWriter ?? throw new ArgumentNullException(nameof(cookieWriter));
        }

        private readonly IAuthSessionService _authSessionService;
        private readonly IWebViewAuthCookieWriter _cookieWriter;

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

        public Task<AuthTokenStore.AuthState> RestoreFromHostedProfileAsync(
            CancellationToken cancellationToken = default)
        {
            return _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken);
        }

        /// <summary>
        /// Acts only on AuthLogout and AuthSessionAvailable, matched case-insensitively, and only
        /// from a source the validator allows for that event type. Returns the restored state for
        /// AuthSessionAvailable and null otherwise, including logout and every logged failure.
        /// Critical exceptions still propagate.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> HandleBridgeMessageAsync(
            string rawMessage,
            string sourceUrl,
            string configuredAppUrl,
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawMessage))
                {
                    return null;
                }

                var payload = JsonConvert.DeserializeObject<EventData>(rawMessage);
                if (payload == null || string.IsNullOrWhiteSpace(payload.Type))
                {
                    return null;
                }

                var isAuthSyncEvent =
                    string.Equals(payload.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(payload.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase);
                if (!isAuthSyncEvent)
                {
                    return null;
                }

                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(
                    payload.Type,
                    sourceUrl,
                    configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Ignored desktop auth bridge event from untrusted source URL: " +
                        (sourceUrl ?? "<null>"));
                    return null;
                }

                if (string.Equals(payload.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    _authSessionService.Clear();
                    NotifyAuthStateChanged();
                    return null;
                }

                if (string.Equals(payload.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    // The event is raised whether or not the restore found a session.
                    var restored = await _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken)
                        .ConfigureAwait(false);
                    NotifyAuthStateChanged();
                    return restored;
                }
            }
            catch (JsonException exception)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[AUTH] Failed to parse desktop auth bridge event",
                    exception);
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[AUTH] Failed to process desktop auth bridge event",
                    exception);
            }

            return null;
        }

        /// <summary>
        /// Saves first, then reloads and requires the stored pair to match exactly, because the
        /// store logs write failures instead of throwing. A blank refreshToken therefore passes
        /// only when no earlier refresh token was stored, since SaveState carries that one over.
        /// Cookie installation follows, and its failure throws after the store already holds the
        /// new session.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> CompleteBrowserSignInAsync(
            string accessToken,
            string refreshToken,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _authSessionService.SaveState(
                accessToken,
                _authSessionService.TryExtractEmailFromToken(accessToken),
                refreshToken);

            var stored = _authSessionService.LoadStoredState();
            if (!string.Equals(stored?.Token, accessToken, StringComparison.Ordinal) ||
                !string.Equals(stored?.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                throw new System.IO.IOException("The sign-in session could not be saved.");
            }

            var cookiesWritten = await _cookieWriter.TryWriteAuthCookiesAsync(
                accessToken,
                refreshToken,
                cancellationToken).ConfigureAwait(true);
            if (!cookiesWritten)
            {
                throw new InvalidOperationException(
                    "The sign-in session could not be installed in the WebView. Try again.");
            }

            NotifyAuthStateChanged();
            return _authSessionService.LoadStoredState();
        }

        /// <summary>
        /// Raises the event synchronously on the calling thread, so a handler's exception
        /// propagates to the caller.
        /// </summary>
        internal void NotifyAuthStateChanged()
        {
            AuthStateChanged?.Invoke();
        }
    }
}
