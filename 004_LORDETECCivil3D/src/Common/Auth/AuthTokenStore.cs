/*
 * Persists a single AuthState (access token, refresh token, email, save time) as one file at the
 * path DesktopHostPaths provides. The JSON is encrypted with Windows DPAPI for the current user
 * and written as the "dpapi:" prefix followed by base64, and LoadState accepts only that form.
 * Each public method logs I/O, permission, encryption and parse errors and turns them into null or
 * a no-op. Callers therefore cannot tell an absent file from an unreadable one, and a failed save
 * does not throw.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Auth
{
    public static class AuthTokenStore
    {
        private const string TokenFileName = "auth_token.json";
        private const string ProtectedPrefix = "dpapi:";

        /// <summary>
        /// Serialized shape of the stored file. The JsonProperty names are the on-disk keys, so a
        /// file whose keys differ loads with those fields null.
        /// </summary>
        public class AuthState
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            /// <summary>
            /// Defaults to construction time, so a file without this key loads with the time it was
            /// read.
            /// </summary>
            [JsonProperty("storedAtUtc")]
            public DateTime StoredAtUtc { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// Convenience wrapper that returns one field of LoadState, or null when no state can be
        /// read.
        /// </summary>
        public static string LoadToken()
        {
            try
            {
                return LoadState()?.Token;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth token", exception);
                return null;
            }
        }

        public static string LoadRefreshToken()
        {
            try
            {
                return LoadState()?.RefreshToken;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is System.Security.SecurityException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored refresh token", exception);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing or blank file, a payload without the protection prefix,
        /// invalid base64, data that cannot be decrypted (for example a file written under another
        /// Windows user) and unparsable JSON. Every case except a missing or blank file is logged.
        /// </summary>
        public static AuthState LoadState()
        {
            try
            {
                var path = GetTokenPath();
                if (!File.Exists(path))
                    return null;

                // Trimmed so that surrounding whitespace or a trailing newline does not break the
                // prefix check or the base64 decode.
                var protectedJson = File.ReadAllText(path).Trim();
                if (string.IsNullOrWhiteSpace(protectedJson))
                    return null;

                string json;
                try
                {
                    json = Unprotect(protectedJson);
                }
                catch (CryptographicException exception)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Failed to decrypt stored auth state",
                        exception);
                    return null;
                }
                catch (FormatException exception)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Failed to decode stored auth state",
                        exception);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var state = JsonConvert.DeserializeObject<AuthState>(json);
                return state ?? null;
            }
            catch (IOException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", exception);
                return null;
            }
            catch (UnauthorizedAccessException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", exception);
                return null;
            }
            catch (System.Security.SecurityException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to load stored auth state", exception);
                return null;
            }
            catch (JsonException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to parse stored auth state", exception);
                return null;
            }
        }

        /// <summary>
        /// Does nothing for a blank token, so the store can only be emptied through ClearToken.
        /// Creates the directory when needed, replaces the whole file and stamps StoredAtUtc at
        /// save time.
        /// </summary>
        public static void SaveState(string token, string email, string refreshToken = null)
        {
            if (string.IsNullOrWhiteSpace(token))
                return;

            try
            {
                var path = GetTokenPath();
                var directory = Path.GetDirectoryName(path);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var state = new AuthState
                {
                    Token = token,
                    RefreshToken = refreshToken,
                    Email = email,
                    StoredAtUtc = DateTime.UtcNow
                };

                var json = JsonConvert.SerializeObject(state);
                var protectedJson = Protect(json);
                File.WriteAllText(path, protectedJson);
            }
            catch (IOException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", exception);
            }
            catch (System.Security.SecurityException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to persist auth state", exception);
            }
            catch (CryptographicException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to encrypt auth state", exception);
            }
        }

        /// <summary>
        /// Deletes the file so the next LoadState returns null; a missing file is not an error.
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
            catch (IOException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", exception);
            }
            catch (System.Security.SecurityException exception)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to clear stored auth token", exception);
            }
        }

        private static string GetTokenPath()
        {
            return DesktopHostPaths.GetAuthTokenPath();
        }

        /// <summary>
        /// DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user account
        /// can decrypt the bytes. The prefix is what Unprotect checks before decoding.
        /// </summary>
        private static string Protect(string plaintext)
        {
            var bytes = Encoding.UTF8.GetBytes(plaintext);
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Throws FormatException for input without the prefix, which LoadState logs and maps to
        /// null, the same outcome as bad base64 after the prefix. Otherwise the base64 after the
        /// prefix is decoded, decrypted and read as UTF-8 JSON.
        /// </summary>
        private static string Unprotect(string payload)
        {
            if (!payload.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                throw new FormatException("Auth state is not protected.");
            }

            var protectedBytes = Convert.FromBase64String(payload.Substring(ProtectedPrefix.Length));
            var unprotected = ProtectedData.Unprotect(
                protectedBytes,
                null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
    }
}
