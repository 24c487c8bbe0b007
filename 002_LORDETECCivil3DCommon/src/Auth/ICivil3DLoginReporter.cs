/*
 * Declares an async report of an access token that returns a success flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface ICivil3DLoginReporter
    {
        Task<bool> ReportAsync(string accessToken, CancellationToken cancellationToken = default);
    }
}
