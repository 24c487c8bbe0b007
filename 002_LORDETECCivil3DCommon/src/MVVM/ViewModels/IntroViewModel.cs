namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    using Microsoft.Web.WebView2.Wpf;

    /// <summary>
    /// <see cref="ViewModelBase"/> class for the intro page of the Civil3D Plugin application.
    /// </summary>
    public class IntroViewModel : ViewModelBase
    {
        /// <summary>
        /// Initialize a <see cref="IntroViewModel"/> instance with default values.
        /// </summary>
        public IntroViewModel()
        {

        }

        /// <inheritdoc />
        public override void OnLoaded(WebView2 webView)
        {
            // The intro page needs nothing beyond the base load handling.
            base.OnLoaded(webView);
        }
    }
}
