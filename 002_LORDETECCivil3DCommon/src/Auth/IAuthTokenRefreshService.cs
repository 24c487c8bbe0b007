/*
 * Declares an async, cancellable exchange of a refresh token for an AuthRefreshResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IAuthTokenRefreshService
    {
        Task<AuthRefreshResult> TryRefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
    }
}
