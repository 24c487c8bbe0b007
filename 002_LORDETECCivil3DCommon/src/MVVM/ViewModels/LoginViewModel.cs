/*
 * When the view loads, starts the auth bridge's ribbon initialization without waiting for it, and
 * logs argument or state errors thrown while starting it.
 */
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Threading;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        private readonly IPluginAuthBridgeService _authBridgeService;

        public LoginViewModel()
            : this(PluginAuthBridgeService.Current)
        {
        }

        /// <summary>
        /// A null service is rejected here, so OnLoaded can use the field without checking it.
        /// </summary>
        internal LoginViewModel(IPluginAuthBridgeService authBridgeService)
        {
            _authBridgeService = authBridgeService ?? throw new ArgumentNullException(nameof(authBridgeService));
        }

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            try
            {
                // The returned task is discarded, so the catch below sees only exceptions thrown
                // before the task is returned; faults inside the task are not observed here.
                _ = _authBridgeService.InitializeRibbonAsync(default(CancellationToken));
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentNullException)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to initialize login view auth state", ex);
            }
        }
    }
}
