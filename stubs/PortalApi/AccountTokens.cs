// Stand-in for the portal API's sign-in, written for this project from its callers: one-time codes
// bound to a PKCE challenge, signed access tokens and rotating refresh tokens for one account.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalApi
{
    internal sealed class AccountTokens
    {
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

        private readonly byte[] _signingKey = RandomBytes(32);
        private readonly ConcurrentDictionary<string, PendingCode> _codes = new ConcurrentDictionary<string, PendingCode>();
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new ConcurrentDictionary<string, string>();

        internal AccountTokens(string email)
        {
            Email = email;
        }

        /// <summary>The account the browser session is signed in as.</summary>
        internal string Email { get; }

        internal string IssueCode(string challenge, string redirectUri)
        {
            string code = Base64Url(RandomBytes(32));
            _codes[code] = new PendingCode(challenge, redirectUri, DateTime.UtcNow + CodeLifetime);
            return code;
        }

        /// <summary>
        /// A code is spent by its first redemption, right or wrong. Null with the reason when the
        /// code is unknown, spent, expired, sent back to another address or the verifier does not
        /// hash to its challenge.
        /// </summary>
        internal JObject Redeem(string code, string verifier, string redirectUri, out string refusal)
        {
            refusal = null;
            if (string.IsNullOrEmpty(code) || !_codes.TryRemove(code, out PendingCode pending) || pending.ExpiresUtc < DateTime.UtcNow)
            {
                refusal = "The code is unknown, spent or expired.";
            }
            else if (!string.Equals(pending.RedirectUri, redirectUri, StringComparison.Ordinal))
            {
                refusal = "The redirect_uri is not the one the code was issued for.";
            }
            else if (string.IsNullOrEmpty(verifier) || !string.Equals(S256(verifier), pending.Challenge, StringComparison.Ordinal))
            {
                refusal = "The code_verifier does not match the code_challenge.";
            }
            return refusal == null ? IssueTokens() : null;
        }

        /// <summary>The refresh token is replaced by a new one; null when it is not a live one.</summary>
        internal JObject Refresh(string refreshToken)
        {
            return !string.IsNullOrEmpty(refreshToken) && _refreshTokens.TryRemove(refreshToken, out _) ? IssueTokens() : null;
        }

        /// <summary>The email of a token this server signed that has not expired, else null.</summary>
        internal string VerifyAccessToken(string token)
        {
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3 || !string.Equals(Sign(parts[0] + "." + parts[1]), parts[2], StringComparison.Ordinal))
            {
                return null;
            }

            JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            return DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]) > DateTimeOffset.UtcNow ? (string)claims["email"] : null;
        }

        private JObject IssueTokens()
        {
            var now = DateTimeOffset.UtcNow;
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string claims = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                sub = Email,
                email = Email,
                iat = now.ToUnixTimeSeconds(),
                exp = (now + AccessTokenLifetime).ToUnixTimeSeconds()
            })));
            string refreshToken = Base64Url(RandomBytes(32));
            _refreshTokens[refreshToken] = Email;
            return new JObject
            {
                ["access_token"] = header + "." + claims + "." + Sign(header + "." + claims),
                ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds
            };
        }

        private string Sign(string signedPart)
        {
            using (var hmac = new HMACSHA256(_signingKey))
            {
                return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(signedPart)));
            }
        }

        private static string S256(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
        }

        private static byte[] RandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        private sealed class PendingCode
        {
            internal PendingCode(string challenge, string redirectUri, DateTime expiresUtc)
            {
                Challenge = challenge;
                RedirectUri = redirectUri;
                ExpiresUtc = expiresUtc;
            }

            internal string Challenge { get; }
            internal string RedirectUri { get; }
            internal DateTime ExpiresUtc { get; }
        }
    }
}
