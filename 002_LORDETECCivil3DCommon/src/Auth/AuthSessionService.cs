/*
 * Resolves the plugin's current sign-in and keeps the encrypted on-disk store in AuthTokenStore in
 * step with the hosted WebView's auth cookies. GetValidStateAsync returns a stored, unexpired
 * access token as it is. Otherwise it tries the stored refresh token, and as a last resort it
 * restores from cookies through TryRestoreFromWebViewProfileAsync, which may itself refresh.
 * Expiry and email are read straight from the JWT payload, with no signature check. Each network
 * await is followed by a re-read of the store and a SameSession comparison, so a login, logout or
 * refresh saved by another caller in the meantime wins and is not overwritten.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class AuthSessionService : IAuthSessionService
    {
        /// <summary>
        /// Process-wide instance. Both collaborators get the API base URL as a delegate over
        /// EnvironmentManager rather than as a fixed string.
        /// </summary>
        internal static IAuthSessionService Current { get; } = new AuthSessionService(
            new AuthTokenRefreshService(() => EnvironmentManager.Instance.GetApiUrl(), null),
            new WebViewAuthCookieReader(() => EnvironmentManager.Instance.GetApiUrl(), null));
        private readonly IAuthTokenRefreshService _tokenRefreshService;
        private readonly IWebViewAuthCookieReader _cookieReader;

        internal AuthSessionService(IAuthTokenRefreshService tokenRefreshService, IWebViewAuthCookieReader cookieReader)
        {
            _tokenRefreshService = tokenRefreshService ?? throw new ArgumentNullException(nameof(tokenRefreshService));
            _cookieReader = cookieReader ?? throw new ArgumentNullException(nameof(cookieReader));
        }

        public AuthTokenStore.AuthState LoadStoredState()
        {
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// An empty or whitespace refresh token keeps the one already stored, so saving a new
        /// access token alone does not lose the ability to refresh. AuthTokenStore ignores a
        /// whitespace access token, so this cannot clear the store; Clear does that.
        /// </summary>
        public void SaveState(string accessToken, string email, string refreshToken)
        {
            var resolvedRefreshToken = refreshToken;
            if (string.IsNullOrWhiteSpace(resolvedRefreshToken))
            {
                resolvedRefreshToken = AuthTokenStore.LoadState()?.RefreshToken;
            }

            AuthTokenStore.SaveState(accessToken, email, resolvedRefreshToken);
        }

        public void Clear()
        {
            AuthTokenStore.ClearToken();
        }

        /// <summary>
        /// Treats the token as expired when it is empty, is not a dotted JWT, has no decodable
        /// payload, lacks an exp claim, or fails to parse. Only a readable exp more than one minute
        /// in the future counts as valid.
        /// </summary>
        public bool IsTokenExpired(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return true;
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return true;
                }

                var payloadJson = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payloadJson))
                {
                    return true;
                }

                var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (payload == null || !payload.TryGetValue("exp", out var expValue) || expValue == null)
                {
                    return true;
                }

                // exp is in Unix seconds. Json.NET hands an integer claim over as a long, and
                // Convert also accepts a double or a numeric string.
                var expSeconds = Convert.ToInt64(expValue, System.Globalization.CultureInfo.InvariantCulture);
                var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime;
        // One-minute margin. With exp at 10:00:30 and now at 09:59:45, the cutoff is 10:00:45,
        // which is past exp, so the token already counts as expired and gets refreshed before it
        // can lapse mid-request.
        var expired = expiresAt <= DateTime.UtcNow.AddMinutes(1);
        return expired;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is OverflowException || ex is ArgumentException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to validate JWT expiration", ex);
                return true;
            }
        }

        /// <summary>
        /// Returns the email claim, falls back to username, and returns null when the token is
        /// unreadable or has neither claim.
        /// </summary>
        public string TryExtractEmailFromToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return null;
                }

                var payloadJson = DecodeBase64Url(parts[1]);
                if (string.IsNullOrWhiteSpace(payloadJson))
                {
                    return null;
                }

                var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (payload == null)
                {
                    return null;
                }

                if (payload.TryGetValue("email", out var emailValue) && emailValue != null)
                {
                    // Non-string claim values are turned into text with ToString.
                    return emailValue.ToString();
                }

                if (payload.TryGetValue("username", out var usernameValue) && usernameValue != null)
                {
                    return usernameValue.ToString();
                }

                return null;
            }
            catch (FormatException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
            catch (ArgumentException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Unable to extract email from JWT", ex);
                return null;
            }
        }

        /// <summary>
        /// Order of fallbacks: 1) no stored token goes to cookie restore; 2) an unexpired token is
        /// returned with its email filled in; 3) an expired token with no refresh token is cleared,
        /// then cookies are tried; 4) otherwise a refresh is attempted. A failed refresh clears the
        /// store and tries cookies; a successful one is saved and then reloaded. The result can be
        /// null when every path fails.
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
                var email = !string.IsNullOrWhiteSpace(stored.Email)
                    ? stored.Email
                    : TryExtractEmailFromToken(stored.Token);

                // Writes the email back only when it actually changed, so a valid token does not
                // cause a file write on every call.
                if (!string.Equals(email, stored.Email, StringComparison.Ordinal))
                {
                    AuthTokenStore.SaveState(stored.Token, email, stored.RefreshToken);
                }

                stored.Email = email;
                return stored;
            }

            if (string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                // Without a refresh token the expired access token has no further use, so it is
                // removed before falling back to cookies.
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            var refreshResult = await _tokenRefreshService.TryRefreshAsync(stored.RefreshToken, cancellationToken).ConfigureAwait(false);
            // Re-reads the store after the refresh call. If another caller saved or cleared state
            // meanwhile, that state is returned and this refresh result is discarded.
            var latestState = AuthTokenStore.LoadState();
            if (!SameSession(stored, latestState))
            {
                return latestState;
            }

            if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
            {
                AuthTokenStore.ClearToken();
                return await TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            // Keeps the old refresh token when the server returns none.
            var resolvedRefreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                ? refreshResult.RefreshToken
                : stored.RefreshToken;

            // Keeps the stored email across a refresh; only when none is stored is it read from
            // the new access token.
            var refreshedEmail = !string.IsNullOrWhiteSpace(stored.Email)
                ? stored.Email
                : TryExtractEmailFromToken(refreshResult.AccessToken);

            AuthTokenStore.SaveState(refreshResult.AccessToken, refreshedEmail, resolvedRefreshToken);
            // Returns what the store now holds rather than a state built here. If the write
            // failed, which SaveState only logs, this is the file's earlier contents.
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Imports tokens from the WebView profile cookies. Returns null when there are no cookie
        /// tokens, or when a missing or expired access token cannot be refreshed; in those cases
        /// the existing store is left untouched.
        /// </summary>
        public async Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default)
        {
            var previous = AuthTokenStore.LoadState();
            var cookieState = await _cookieReader.TryReadAuthCookiesAsync(cancellationToken).ConfigureAwait(false);
            var latest = AuthTokenStore.LoadState();
            // Reading cookies is an await; if the stored session changed during it, that newer
            // state wins.
            if (!SameSession(previous, latest))
            {
                return latest;
            }

            if (cookieState == null || (string.IsNullOrWhiteSpace(cookieState.AccessToken) && string.IsNullOrWhiteSpace(cookieState.RefreshToken)))
            {
                return null;
            }

            var accessToken = cookieState.AccessToken;
            var refreshToken = cookieState.RefreshToken;

            // A missing or expired cookie access token is replaced by refreshing with the cookie
            // refresh token.
            if (string.IsNullOrWhiteSpace(accessToken) || IsTokenExpired(accessToken))
            {
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    return null;
                }

                var refreshResult = await _tokenRefreshService.TryRefreshAsync(refreshToken, cancellationToken).ConfigureAwait(false);
                if (refreshResult == null || !refreshResult.Succeeded || string.IsNullOrWhiteSpace(refreshResult.AccessToken))
                {
                    return null;
                }

                accessToken = refreshResult.AccessToken;
                refreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                    ? refreshResult.RefreshToken
                    : refreshToken;
            }

            // Checked again because the refresh is a second await during which the store may have
            // changed.
            latest = AuthTokenStore.LoadState();
            if (!SameSession(previous, latest))
            {
                return latest;
            }

            // Email is always taken from the imported token here, so an email stored for an
            // earlier session is not carried over.
            var email = TryExtractEmailFromToken(accessToken);

            AuthTokenStore.SaveState(accessToken, email, refreshToken);
            return AuthTokenStore.LoadState();
        }

        /// <summary>
        /// Two states are the same session only when both their tokens match ordinally. Two nulls
        /// match, and so do a null and a state whose two tokens are both null.
        /// </summary>
        private static bool SameSession(AuthTokenStore.AuthState left, AuthTokenStore.AuthState right)
        {
            return string.Equals(left?.Token, right?.Token, StringComparison.Ordinal) &&
                   string.Equals(left?.RefreshToken, right?.RefreshToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// JWT segments use base64url: '-' and '_' map back to '+' and '/', and stripped padding is
        /// restored. A 10-character segment (10 % 4 = 2) gets "==" to reach 12. A length with
        /// remainder 1 is left as is; FromBase64String then throws a FormatException, which the
        /// callers catch.
        /// </summary>
        private static string DecodeBase64Url(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var normalized = input.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            var bytes = Convert.FromBase64String(normalized);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
