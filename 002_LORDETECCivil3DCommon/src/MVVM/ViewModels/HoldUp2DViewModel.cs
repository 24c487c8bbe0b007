using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Pre-file-check hold-up view model that registers its <see cref="PreFileCheckDecision"/>
    /// with the web view when loaded.
    /// </summary>
    public class HoldUp2DViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
    {
        public PreFileCheckGateDecision PreFileCheckDecision { get; }

        /// <summary>
        /// The decision may be null; it is passed to the registrar as it is.
        /// </summary>
        public HoldUp2DViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
        {
            PreFileCheckDecision = preFileCheckDecision;
        }

        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            // Registration runs after base.OnLoaded, so the base setup of the web view is already
            // done.
            PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
        }

        public override void Dispose()
        {
            // Adds nothing to the base cleanup.
            base.Dispose();
        }
    }
}
