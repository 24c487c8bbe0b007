using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    /// <summary>
    /// Bridges Civil3D.plugin's auth session into an embedded WebView2 sidecar so
    /// that the WebView's web context becomes authenticated without the user
    /// having to sign in again.
    /// </summary>
    internal interface IWebViewAuthCookieWriter
    {
        /// <summary>
        /// Writes the current auth session into the WebView2 cookie jar at
        /// <c>/api/auth</c>, <c>localhost</c> and <c>127.0.0.1</c>, matching the
        /// contract the front-end already satisfies when it reads
        /// <c>auth_session</c>, <c>civil3d_access_token</c> and
        /// <c>civil3d_refresh_token</c>.
        /// </summary>
        /// <param name="accessToken">
        /// The current access token.  When this is <c>null</c> or empty the
        /// implementation clears the cookies instead, so the WebView drops back
        /// into an unauthenticated state until the next successful poll.
        /// </param>
        /// <param name="refreshToken">
        /// The current refresh token.  May be <c>null</c> or empty when the
        /// access token alone should be exposed.
        /// </param>
        /// <param name="cancellationToken">
        /// Cooperative cancellation, typically tied to the WebView window's
        /// lifetime so writes stop when the sidecar closes.
        /// </param>
        /// <returns><c>true</c> when the cookies were written or cleared; <c>false</c> on error or cancellation.</returns>
        Task<bool> TryWriteAuthCookiesAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default);
    }
}
