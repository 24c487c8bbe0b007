/*
 * Persists the current sign-in (access token, refresh token, email and save time) as one JSON
 * document in a per-user file. The JSON is encrypted with Windows DPAPI for the current user and
 * written as base64 behind a "dpapi:" marker. LoadState reverses that chain and turns each
 * expected failure into a logged null, so callers treat unreadable state as signed out. Those
 * failures are a missing or empty file, a wrong marker, bad base64, failed decryption and bad
 * JSON. SaveState overwrites the whole file each time and ClearToken deletes it; both log and
 * swallow their errors, so callers must re-read to learn what actually persisted.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Auth
{
    public static class AuthTokenStore
    {
        private const string TokenFileName = "auth_token.json";
        /// <summary>
        /// Marks encrypted content. Unprotect rejects any file that does not start with it,
        /// including plain JSON.
        /// </summary>
        private const string ProtectedPrefix = "dpapi:";

        /// <summary>
        /// Returns only the access token, or null when no state loads.
        /// </summary>
        public static string LoadToken()
        {
            try
            {
                var state = LoadState();
                return state?.Token;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth token", ex);
                return null;
            }
        }

        public static string LoadRefreshToken()
        {
            try
            {
                var state = LoadState();
                return state?.RefreshToken;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored refresh token", ex);
                return null;
            }
        }

        public static AuthState LoadState()
        {
            try
            {
                var path = GetTokenPath();
                if (!File.Exists(path))
                {
                    return null;
                }

                // Trimmed so surrounding whitespace or a trailing newline in the file does not
                // break base64 decoding.
                var protectedPayload = File.ReadAllText(path).Trim();
                if (string.IsNullOrWhiteSpace(protectedPayload))
                {
                    return null;
                }

                // Decryption failures are logged separately from format failures, and both read as
                // no state. DPAPI data written under another Windows user cannot be decrypted
                // here; a missing marker or bad base64 counts as a format failure.
                string payload;
                try
                {
                    payload = Unprotect(protectedPayload);
                }
                catch (CryptographicException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to decrypt stored auth state", ex);
                    return null;
                }
                catch (FormatException ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to decode stored auth state", ex);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(payload))
                {
                    return null;
                }

                // A JSON literal null deserializes to null and is also treated as no state.
                var state = JsonConvert.DeserializeObject<AuthState>(payload);
                if (state == null)
                {
                    return null;
                }

                return state;
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", ex);
                return null;
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse stored auth state", ex);
                return null;
            }
        }

        /// <summary>
        /// A whitespace token returns silently and leaves any existing file unchanged. The refresh
        /// token is optional and is stored as null when omitted.
        /// </summary>
        public static void SaveState(string token, string email, string refreshToken = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            try
            {
                var path = GetTokenPath();
                var dir = Path.GetDirectoryName(path);
                // Creates the folder on the first save.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var state = new AuthState
                {
                    Token = token,
                    RefreshToken = refreshToken,
                    Email = email,
                    StoredAtUtc = DateTime.UtcNow
                };

                var payload = JsonConvert.SerializeObject(state);
                var protectedPayload = Protect(payload);
                // WriteAllText replaces the entire file, so fields not passed in are not kept from
                // the previous state.
                File.WriteAllText(path, protectedPayload);
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", ex);
            }
            catch (CryptographicException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to encrypt auth state", ex);
            }
        }

        /// <summary>
        /// Deleting when no file exists is a no-op; IO and permission errors are logged, not
        /// thrown.
        /// </summary>
        public static void ClearToken()
        {
            try
            {
                var path = GetTokenPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
            catch (SecurityException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", ex);
            }
        }

        private static string GetTokenPath()
        {
            return LORDETEC.Civil3D.Common.Configuration.DesktopHostPaths.GetAuthTokenPath();
        }

        /// <summary>
        /// CurrentUser scope with no extra entropy, so only the same Windows user account can
        /// decrypt the result.
        /// </summary>
        private static string Protect(string plaintext)
        {
            var bytes = Encoding.UTF8.GetBytes(plaintext);
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Throws FormatException when the marker is missing. FromBase64String can also throw
        /// FormatException and ProtectedData.Unprotect can throw CryptographicException; LoadState
        /// handles both.
        /// </summary>
        private static string Unprotect(string payload)
        {
            if (!payload.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                throw new FormatException("Auth state is not protected.");
            }

            var base64 = payload.Substring(ProtectedPrefix.Length);
            var bytes = Convert.FromBase64String(base64);
            var unprotected = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }

        /// <summary>
        /// Serialized with camelCase property names. StoredAtUtc starts at the current time on
        /// construction, so JSON without storedAtUtc loads with the load time.
        /// </summary>
        public class AuthState
        {
            [JsonProperty("token")] public string Token { get; set; }
            [JsonProperty("refreshToken")] public string RefreshToken { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("storedAtUtc")] public DateTime StoredAtUtc { get; set; } = DateTime.UtcNow;
        }
    }
}
