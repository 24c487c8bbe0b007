using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IInternalToolsAccessService
    {
        /// <summary>
        /// True only when the API explicitly confirms the Dynamo internal gate is open.
        /// </summary>
        Task<bool> IsInternalToolsUserAsync(CancellationToken cancellationToken = default);
    }
}
