/*
 * Holds a token refresh outcome: a success flag and any tokens returned.
 */
namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class AuthRefreshResult
    {
        public bool Succeeded { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
