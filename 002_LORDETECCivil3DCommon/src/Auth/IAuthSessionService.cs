/*
 * Declares the stored sign-in session contract: load, save or clear the access token, email and
 * refresh token, check expiry, read an email from a token, and fetch a valid or WebView-restored
 * state asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IAuthSessionService
    {
        AuthTokenStore.AuthState LoadStoredState();
        void SaveState(string accessToken, string email, string refreshToken);
        void Clear();
        bool IsTokenExpired(string token);
        string TryExtractEmailFromToken(string token);

        Task<AuthTokenStore.AuthState> GetValidStateAsync(CancellationToken cancellationToken = default);

        Task<AuthTokenStore.AuthState> TryRestoreFromWebViewProfileAsync(CancellationToken cancellationToken = default);
    }
}
