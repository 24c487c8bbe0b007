/*
 * Contract for a type that starts an operation asynchronously, returning an awaitable Task.
 */
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Contracts;

public interface IAsyncTask
{
        Task OnStartOperationAsync();
}
