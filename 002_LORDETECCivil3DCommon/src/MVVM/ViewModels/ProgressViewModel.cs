/*
 * After the base load step, hands the page's script the WebSocket listener URL as a host object
 * named webSocketUrl.
 */
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class ProgressViewModel : ViewModelBase
    {
        public ProgressViewModel()
        {
        }

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            // The null-conditional calls skip registration when no view or core is present.
            webView?.CoreWebView2?.AddHostObjectToScript("webSocketUrl", global::Core.WebSocketServerManager.ListenerUrl);
        }
    }
}
