/*
 * Window that hosts a web page through a WebView2ViewModel wrapping a caller's view-model and page
 * path. The constructor wires state, load, activation and close handlers, sizes the window from
 * the modal's dimensions, and binds a command that opens the dev tools. Title-bar buttons work
 * through command bindings that call SystemCommands. Maximising adds an 8-unit border and swaps
 * the restore and maximise buttons. On close, the view-model's HandleWindowClosed does the
 * cleanup, and any failure there is logged instead of thrown.
 */
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for WebView2View.xaml
    /// </summary>
    public partial class WebView2View : Window
    {
        public WebView2View(ViewModelBase viewModel, string path)
        {
            InitializeComponent();
            StateChanged += MainWindowStateChangeRaised;
            Loaded += Window_Loaded;
            Activated += Window_Activated;
            // Title is read once from shared static state on GradingStateManager.
            Title = global::Commands.Production.GradingStateManager.FormTitle;
            // The view-model gets this window, the wrapped view-model and the path. DataContext is
            // set right after so that bindings resolve against it.
            ViewModel = new WebView2ViewModel(this, viewModel, path);
            DataContext = ViewModel;
            Closed += OnWindowClosed;
            // Binds this window's handler to the shared static OpenDevToolsCommand.
            CommandBindings.Add(new CommandBinding(OpenDevToolsCommand, OpenDevToolsCommand_Executed));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Focus();

            // Apply responsive sizing based on modal dimensions
            if (ViewModel.Modal != null)
            {
                // Sizing runs only when the view-model exposes a modal with dimensions.
                SetResponsiveFormSize(ViewModel.Modal.Dimensions.Width, ViewModel.Modal.Dimensions.Height);
            }
        }

        /// <summary>
        /// Public field assigned once in the constructor. OnWindowClosed still checks it for null
        /// before use.
        /// </summary>
        public WebView2ViewModel ViewModel;

        /// <summary>
        /// Errors from the async load are caught and shown here, because an async void handler
        /// would otherwise send them to the dispatcher unhandled.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.OnLoadedAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load WebView2: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler instead of
                // treating it as an executable path.
                var psi = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marked handled even on failure, so the hyperlink does not go on to navigate by
            // itself.
            e.Handled = true;
        }

        /// <summary>
        /// If the base OnClosing throws, the error is shown and the base call is tried once more. A
        /// second failure is only logged, so it does not escape this method.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                base.OnClosing(e);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during window closing: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                try
                {
                    base.OnClosing(e);
                }
                catch (Exception retryEx)
                {
                    WebView2InitLogger.Instance.LogMessage("Error during WebView2View closing", retryEx);
                }
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Unsubscribes so that the closed window no longer holds this handler.
            Closed -= OnWindowClosed;
            if (ViewModel == null)
            {
                return;
            }
            try
            {
                // Cleanup errors are logged and not rethrown, because the window has already
                // closed.
                ViewModel.HandleWindowClosed(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("Error during WebView2View closed cleanup", ex);
            }
        }

        /// <summary>
        /// Static, so every WebView2View shares one command object while each instance binds its
        /// own handler.
        /// </summary>
        public static readonly RoutedCommand OpenDevToolsCommand = new();

        /// <summary>
        /// Scales the modal's design size against a 1600x900 base, using a screen clamped to at
        /// most 1920x1080. For example, a 2560x1440 screen clamps to 1920x1080, which gives ratios
        /// of 1.2 and 1.2. A 1000x600 form at 150% DPI then becomes 1000*1.2/1.5 = 800 by
        /// 600*1.2/1.5 = 480.
        /// </summary>
        private void SetResponsiveFormSize(int formWidth, int formHeight)
        {
            var currentScreen = System.Windows.Forms.Screen.FromHandle(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // The division below converts physical pixels to device-independent units.
            var dpi = VisualTreeHelper.GetDpi(this);

            // limit the screen size to 1920 x 1080
            double screenWidth = Math.Min(currentScreen.Bounds.Width, 1920);
            double screenHeight = Math.Min(currentScreen.Bounds.Height, 1080);
            double widthRatio = screenWidth / 1600; // base width is 1600
            double heightRatio = screenHeight / 900; // base height is 900
            // The smaller ratio wins, so the form keeps its aspect and fits both dimensions. For
            // example, a 1366x768 screen gives about 0.854 and 0.853, so 0.853 is used.
            double scaleFactor = Math.Min(widthRatio, heightRatio);
            double newWidth = formWidth * scaleFactor / dpi.DpiScaleX;
            double newHeight = formHeight * scaleFactor / dpi.DpiScaleY;

            Width = newWidth;
            Height = newHeight;
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // always allow executing the command from the title bar
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            // Only one of the restore and maximise buttons is visible at a time, and it always
            // matches the current state.
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Started without awaiting, with the "manual" mode, so the window's load continues
            // while the update check runs.
            CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");

            // Force window to be shown first
            this.Activate();
            this.Topmost = true;
            this.Focus();

            // Reset Topmost after window is visible
            this.Dispatcher.BeginInvoke(new Action(() => this.Topmost = false),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Ensure window is visible when activated
            this.Topmost = true;
            // Turning Topmost on and then off brings the window to the front without leaving it
            // always on top.
            this.Topmost = false;
        }

        private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Does nothing until the WebView2 control and its core exist.
            if (ViewModel?.WebViewControl?.CoreWebView2 != null)
            {
                ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
            }
        }
    }
}
