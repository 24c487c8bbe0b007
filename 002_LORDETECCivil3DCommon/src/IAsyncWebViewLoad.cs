/*
 * Declares an awaitable wait for a WebView to finish loading.
 */
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common
{
    public interface IAsyncWebViewLoad
    {
        Task WaitForWebViewLoadAsync();
    }
}
