/*
 * Hosts a WebView2 page inside a user control. Its view model is built from this control, an
 * optional inner view model and a path. The load handler starts the update-button check and awaits
 * the view model's load, and shows any failure in a message box. Hyperlinks open through the
 * shell. A routed command opens the browser dev tools, and a plain-text "CLOSE" message from the
 * page closes a palette tab.
 */
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Types;
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Navigation;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    public partial class Web2ViewControl : UserControl
    {
        /// <summary>
        /// Static, so one command instance is shared by all controls; each instance binds it to its
        /// own handler in the constructor, so it acts on that control's web view.
        /// </summary>
        public static readonly RoutedCommand OpenDevToolsCommand = new RoutedCommand();

        public string? TabName { get; set; }
        public WebView2ViewModel? ViewModel;

        public Web2ViewControl(ViewModelBase? viewModel, string path)
        {
            InitializeComponent();

            ViewModel = new WebView2ViewModel(this, viewModel, path);
            DataContext = ViewModel;

            // Register the dev tools command binding
            CommandBindings.Add(new CommandBinding(OpenDevToolsCommand, OpenDevToolsCommand_Executed));
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check for updates when tab is loaded
                CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");
                await ViewModel.OnLoadedAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to load WebView2: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URI to the system's default handler, usually the
                // browser, instead of trying to run it as an executable.
                var psi = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,   
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marked handled whether or not the launch worked, so the hosting frame never
            // navigates to the link itself.
            e.Handled = true;
        }

        private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The core web view exists only after WebView2 initialization finishes, so an early
            // call does nothing instead of throwing.
            if (ViewModel?.WebViewControl?.CoreWebView2 != null)
            {
                ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
            }
        }

        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Check if the message is plain text first
            string message = WebView2MessageHelper.GetMessageText(e);
            
            // Any other message, including JSON payloads, is ignored here.
            if (message == "CLOSE")
            {
                // The tab closing is marshalled onto the control's dispatcher thread. It closes
                // the tab named by the view model, or the active tab when that name is null or
                // empty.
                await Dispatcher.InvokeAsync(async () =>
                {
                    // Close the specific tab associated with this view model
                    var tabName = ViewModel?.TabName;
                    if (!string.IsNullOrEmpty(tabName))
                    {
                        await PaletteSetServices.CloseActiveTab(tabName);
                    }
                    else
                    {
                        // Fallback to closing the active tab if no specific tab name is set
                        await PaletteSetServices.CloseActiveTab();
                    }
                });
            }
        }
    }
}
