/*
 * Keeps the sign-in session usable: it reads and writes the encrypted store through
 * AuthTokenStore, checks JWT expiry and the email claim by decoding the token payload, and falls
 * back first to a token refresh and then to tokens read from the WebView profile when the stored
 * access token is missing or expired. GetValidStateAsync is the main entry. It and
 * TryRestoreFromWebViewProfileAsync snapshot the store before each await and compare it afterwards
 * with SameSession, so a session written by another caller in the meantime is returned rather than
 * overwritten. Refresh and cookie reading go through injected services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class AuthSessionService : IAuthSessionService
    {
        /// <summary>
        /// Shared instance. Both collaborators get the API URL through a lambda, so the URL is read
        /// when a collaborator calls it, not when this instance is built.
        /// </summary>
        internal static IAuthSessionService Current { get; } = new AuthSessionService(
            new AuthTokenRefreshService(() => EnvironmentManager.Instance.GetApiUrl()),
            new WebViewAuthCookieReader(() => EnvironmentManager.Instance.GetApiUrl()));

        private readonly IAuthTokenRefreshService _tokenRefreshService;
        private readonly IWebViewAuthCookieReader _cookieReader;

        internal AuthSessionService(
            IAuthTokenRefreshService tokenRefreshService,
            IWebViewAuthCookieReader cookieReader)
        {
            _tokenRefreshService = tokenRefreshService ??
                throw new ArgumentNullException(nameof(tokenRefreshService));
            _cookieReader = cookieReader ?? throw new ArgumentNullException(nameof(cookieReader));
        }

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// A blank refreshToken does not erase the stored one: the refresh token already on disk is
        /// carried over, so a caller that only has a new access token keeps the session
        /// refreshable.
        /// </summary>
        public void SaveState(string accessToken, string email, string refreshToken)
        {
            var storedRefreshToken = refreshToken;
            if (string.IsNullOrWhiteSpace(storedRefreshToken))
            {
                storedRefreshToken = AuthTokenStore.LoadState()?.RefreshToken;
            }

            AuthTokenStore.SaveState(accessToken, email, storedRefreshToken);
        }

        public void Clear()
        {
            AuthTokenStore.ClearToken();
        }

        /// <summary>
        /// Treats a token as expired one minute before its exp claim, and also whenever it cannot
        /// be read: a blank token, fewer than two dot-separated parts, an undecodable payload, no
        /// exp claim or a parse error. Example: with exp at 1000 seconds past the epoch, the token
        /// counts as expired from 940 seconds on. Only the payload (the second segment) is
        /// inspected, and the signature is not checked here.
        /// </summary>
        public bool IsTokenExpired(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                    return true;

                var parts = token.Split('.');
                if (parts.Length < 2)
                    return true;

                var payloadJson = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payloadJson))
                    return true;

                var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (payload == null || !payload.TryGetValue("exp", out var expRaw) || expRaw == null)
                    return true;

                // After JSON parsing, exp may be a number or a string, and Convert.ToInt64 accepts
                // both. A value outside the Unix range makes FromUnixTimeSeconds throw
                // ArgumentOutOfRangeException, which the ArgumentException filter catches.
                var expSeconds = Convert.ToInt64(expRaw, CultureInfo.InvariantCulture);
                var expiryUtc = DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime;
                return expiryUtc <= DateTime.UtcNow.AddMinutes(1);
            }
            catch (Exception exception) when (
                exception is FormatException ||
                exception is Newtonsoft.Json.JsonException ||
                exception is OverflowException ||
                exception is ArgumentException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to validate JWT expiration", exception);
                return true;
            }
        }

        /// <summary>
        /// Prefers the email claim and falls back to username. Returns null for blank or malformed
        /// tokens and for payloads with neither claim, and logs decode and parse failures.
        /// </summary>
        public string TryExtractEmailFromToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                    return null;

                var parts = token.Split('.');
                if (parts.Length < 2)
                    return null;

                var payloadJson = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payloadJson))
                    return null;

                var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (payload == null)
                    return null;

                if (payload.TryGetValue("email", out var emailRaw) && emailRaw != null)
                    return emailRaw.ToString();

                if (payload.TryGetValue("username", out var usernameRaw) && usernameRaw != null)
                    return usernameRaw.ToString();

                return null;
            }
            catch (FormatException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", exception);
                return null;
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", exception);
                return null;
            }
            catch (ArgumentException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", exception);
                return null;
            }
        }

        /// <summary>
        /// Order of fallbacks: with no stored token it goes straight to the WebView cookies. A live
        /// token is returned after filling in a missing email. An expired token with no refresh
        /// token is cleared and replaced from cookies. Otherwise a refresh is tried, and if it
        /// fails the store is cleared and cookies are tried. Returns null when nothing yields a
        /// session.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default)
        {
            var stored = AuthTokenStore.LoadState();
            if (stored == null || string.IsNullOrWhiteSpace(stored.Token))
            {
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!IsTokenExpired(stored.Token))
            {
                var resolvedEmail = !string.IsNullOrWhiteSpace(stored.Email)
                    ? stored.Email
                    : TryExtractEmailFromToken(stored.Token);

                // Persists only when the resolved email differs from the stored one, so a valid
                // session is not rewritten on every call.
                if (!string.Equals(resolvedEmail, stored.Email, StringComparison.Ordinal))
                {
                    AuthTokenStore.SaveState(stored.Token, resolvedEmail, stored.RefreshToken);
                }

                stored.Email = resolvedEmail;
                return stored;
            }

            if (string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            var refreshResult = await _tokenRefreshService.TryRefreshAsync(
                stored.RefreshToken,
                cancellationToken).ConfigureAwait(false);

            // The refresh awaited a network call. If the stored token pair changed meanwhile,
            // another caller already replaced or cleared the session, so its state is returned and
            // this refresh result is discarded.
            var latestState = AuthTokenStore.LoadState();
            if (!SameSession(stored, latestState))
            {
                return latestState;
            }

            if (refreshResult == null ||
                !refreshResult.Succeeded ||
                string.IsNullOrWhiteSpace(refreshResult.AccessToken))
            {
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            // A response without a refresh token keeps the previous one. An email already stored
            // wins over one taken from the new access token.
            var resolvedRefreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                ? refreshResult.RefreshToken
                : stored.RefreshToken;
            var refreshedEmail = !string.IsNullOrWhiteSpace(stored.Email)
                ? stored.Email
                : TryExtractEmailFromToken(refreshResult.AccessToken);

            AuthTokenStore.SaveState(refreshResult.AccessToken, refreshedEmail, resolvedRefreshToken);
            // Reloads instead of returning a new object, so the caller gets what is actually on
            // disk, including the StoredAtUtc stamped by the store, or the older state if the
            // write failed.
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Adopts a session from the tokens the cookie reader returns. A live access token is used
        /// as is, and an expired or missing one is exchanged through the refresh token. Returns
        /// null when neither works, without clearing the store. The email always comes from the
        /// access token here.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(
            CancellationToken cancellationToken = default)
        {
            var previous = AuthTokenStore.LoadState();
            var cookieState = await _cookieReader.TryReadAuthCookiesAsync(cancellationToken).ConfigureAwait(false);
            var latest = AuthTokenStore.LoadState();
            if (!SameSession(previous, latest))
            {
                return latest;
            }

            if (cookieState == null ||
                (string.IsNullOrWhiteSpace(cookieState.AccessToken) &&
                 string.IsNullOrWhiteSpace(cookieState.RefreshToken)))
            {
                return null;
            }

            var accessToken = cookieState.AccessToken;
            var refreshToken = cookieState.RefreshToken;

            if (string.IsNullOrWhiteSpace(accessToken) || IsTokenExpired(accessToken))
            {
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    return null;
                }

                var refreshResult = await _tokenRefreshService.TryRefreshAsync(
                    refreshToken,
                    cancellationToken).ConfigureAwait(false);
                if (refreshResult == null ||
                    !refreshResult.Succeeded ||
                    string.IsNullOrWhiteSpace(refreshResult.AccessToken))
                {
                    return null;
                }

                accessToken = refreshResult.AccessToken;
                refreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                    ? refreshResult.RefreshToken
                    : refreshToken;
            }

            // Checked again because the refresh above is a second await, during which the store
            // may have changed.
            latest = AuthTokenStore.LoadState();
            if (!SameSession(previous, latest))
            {
                return latest;
            }

            var email = TryExtractEmailFromToken(accessToken);
            AuthTokenStore.SaveState(accessToken, email, refreshToken);
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Two states count as the same session when both token strings match ordinally. Two nulls
        /// are equal, so an empty store before and after still matches.
        /// </summary>
        private static bool SameSession(AuthTokenStore.AuthState left, AuthTokenStore.AuthState right)
        {
            return string.Equals(left?.Token, right?.Token, StringComparison.Ordinal) &&
                string.Equals(left?.RefreshToken, right?.RefreshToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores the padding that JWT segments omit.
        /// Example: a 22-character segment (22 % 4 = 2) gets "==" and a 23-character one gets "=".
        /// A length with remainder 1 gets no padding, so Convert.FromBase64String throws
        /// FormatException, which both callers catch.
        /// </summary>
        private static string DecodeBase64Url(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            var padded = input.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
            }

            var bytes = Convert.FromBase64String(padded);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Outcome of one refresh attempt. AccessToken is set only when Succeeded is true, and
    /// RefreshToken may stay null even then.
    /// </summary>
    internal sealed class AuthRefreshResult
    {
        public bool Succeeded { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
