/*
 * Hosts a WebView2 page as a user control for a palette tab. The constructor ties a
 * WebView2ViewModel to this control, an outer view model and a path, and binds a routed command
 * that opens the browser developer tools. On load it starts the update-button setup and awaits the
 * view model's loading. Hyperlinks open in the system browser, and a "CLOSE" message from the page
 * closes a palette tab.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Models;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    public partial class Web2ViewControl : UserControl
    {
        public static readonly RoutedCommand OpenDevToolsCommand = new RoutedCommand();
        public string TabName { get; set; }
        public WebView2ViewModel ViewModel;

        public Web2ViewControl(ViewModelBase viewModel, string path)
        {
            InitializeComponent();
            ViewModel = new WebView2ViewModel(this, viewModel, path);
            DataContext = ViewModel;
            CommandBindings.Add(new CommandBinding(OpenDevToolsCommand, OpenDevToolsCommand_Executed));
        }

        /// <summary>
        /// As an async void event handler, this method is the only place where exceptions from the
        /// awaited load can be caught, so it shows them in a message box.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");
                await ViewModel.OnLoadedAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load WebView2: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the OS open the URL with its registered handler; e.Handled
                // is set either way, so WPF does no navigation of its own.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // CoreWebView2 is null until WebView2 has initialised, so the command does nothing
            // before then.
            if (ViewModel?.WebViewControl?.CoreWebView2 != null)
            {
                ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
            }
        }

        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the exact text "CLOSE" acts; every other message is ignored here.
            if (WebView2MessageHelper.GetMessageText(e) == "CLOSE")
            {
                // Closing runs through the Dispatcher on the UI thread. The view model's TabName
                // chooses the tab, and without one the overload with no argument is used.
                await Dispatcher.InvokeAsync(async () =>
                {
                    var tabName = ViewModel?.TabName;
                    if (!string.IsNullOrEmpty(tabName))
                    {
                        await PaletteSetServices.CloseActiveTab(tabName);
                    }
                    else
                    {
                        await PaletteSetServices.CloseActiveTab();
                    }
                });
            }
        }
    }
}
