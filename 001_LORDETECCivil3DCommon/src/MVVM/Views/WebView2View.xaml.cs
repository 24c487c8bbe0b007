using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Autodesk.Civil.DatabaseServices;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;
using CommandBinding = System.Windows.Input.CommandBinding;

namespace LORDETEC.Civil3D.Common.MVVM.Views;

public partial class WebView2View
{
    public WebView2ViewModel ViewModel;
    /// <summary>
    /// Reference resolution for the size scaling; Modal dimensions are scaled against a 1600x900
    /// layout.
    /// </summary>
    const double BASE_WIDTH = 1600d;
    const double BASE_HEIGHT = 900d;

    public WebView2View(ViewModelBase viewModel, string path)
    {
        InitializeComponent();

        StateChanged += MainWindowStateChangeRaised;
        Loaded += Window_Loaded;
        Activated += Window_Activated;
        // The title comes from shared grading state, so every instance shows the same caption.
        Title = global::Commands.Production.GradingStateManager.FormTitle;
        ViewModel = new WebView2ViewModel(this, viewModel, path);
        DataContext = ViewModel;

        // Use the handler that also unsubscribes
        Closed += OnWindowClosed;

        // Ensure DevTools interception is effective regardless of current focus
        CommandBindings.Add(new CommandBinding(OpenDevToolsCommand, OpenDevToolsCommand_Executed));

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Focus();
        // Without Modal dimensions the window keeps the size set in XAML.
        if (ViewModel.Modal != null)
            SetResponsiveFormSize(ViewModel.Modal.Dimensions.Width, ViewModel.Modal.Dimensions.Height);
    }
    /// <summary>
    /// Exceptions are caught here because an async void handler would otherwise raise them on the
    /// dispatcher and could end the host process.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.OnLoadedAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to load WebView2: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
    void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is needed to open a URL with the default browser under .NET
            // Framework.
            ProcessStartInfo psi = new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Marked handled even on failure, so the hyperlink does not also try to navigate inside
        // the window.
        e.Handled = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        try
        {
            base.OnClosing(e);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error during window closing: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // The base closing logic is run again after a failure, so a close can still be
            // cancelled when the first call throws.
            try
            {
                base.OnClosing(e);
            }
            catch (Exception)
            {
                // A second failure is not raised again, so the host keeps running.
            }
        }
    }

    /// <summary>
    /// Forwards the window's closed event to the view model for cleanup.
    /// </summary>
    private void OnWindowClosed(object sender, EventArgs e)
    {
        // Unsubscribe to avoid double-invocation
        Closed -= OnWindowClosed;

        // Cleanup is skipped when no view model exists, for example if construction failed before
        // it was assigned.
        if (ViewModel == null) return;
        try
        {
            ViewModel.HandleWindowClosed(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage("Error during WebView2View closed cleanup", ex);
        }
    }

    /// <summary>
    /// Scales the requested size by the smaller of the width and height ratios, after capping the
    /// screen size at 1920x1080. Example: on a 2560x1440 screen the cap gives 1920/1600=1.2 and
    /// 1080/900=1.2, so a 1000x600 form becomes 1200x720.
    /// </summary>
    private void SetResponsiveFormSize(int formWidth, int formHeight)
    {
        // Called from the constructor before the window is shown, the handle may still be zero,
        // and Screen.FromHandle then gives the primary screen.
        Screen currentScreen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
        System.Drawing.Size currentScreenSizeUnscaled = currentScreen.Bounds.Size;
        // The monitor DPI scale, so the division below turns physical pixels into
        // device-independent units.
        DpiScale currentDpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        double currentScreenWidth = currentScreenSizeUnscaled.Width > 1920 ? 1920 : currentScreenSizeUnscaled.Width;
        double currentScreenHeight = currentScreenSizeUnscaled.Height > 1080 ? 1080 : currentScreenSizeUnscaled.Height;
        double xScalar = currentScreenWidth / BASE_WIDTH;
        double yScalar = currentScreenHeight / BASE_HEIGHT;
        // Taking the smaller ratio keeps the form's aspect ratio and keeps it within the capped
        // screen on both axes.
        double scalar = Math.Min(xScalar, yScalar);
        double scaledWidth = (formWidth * scalar) / currentDpiScale.DpiScaleX;
        double scaledHeight = (formHeight * scalar) / currentDpiScale.DpiScaleY;
        Width = scaledWidth;
        Height = scaledHeight;
    }

    /// <summary>
    /// Static so one routed command instance is shared by every window; the constructor binds it
    /// per window.
    /// </summary>
    public static readonly RoutedCommand OpenDevToolsCommand = new RoutedCommand();

    void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }
    void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }
    void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.MaximizeWindow(this);
    }
    void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.RestoreWindow(this);
    }
    void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }
    void MainWindowStateChangeRaised(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            // when maximized, toggle the max and restore buttons 
            // and switch the border thickness to 8
            MainWindowBorder.BorderThickness = new Thickness(8);
            RestoreButton.Visibility = Visibility.Visible;
            MaximizeButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            // when not maximized, again toggle the max and restore buttons
            // and switch the border thickness back to 0
            MainWindowBorder.BorderThickness = new Thickness(0);
            RestoreButton.Visibility = Visibility.Collapsed;
            MaximizeButton.Visibility = Visibility.Visible;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Initialize update button visibility
        CheckUpdatesCommand.InitializeUpdateButtonAsync("manual");
        
        // Window is loaded, ensure it's in the foreground
        // Activate the window to bring it to front
        this.Activate();
        this.Topmost = true;
        
        // Give keyboard focus to the window
        this.Focus();
        
        // Set topmost to false after a brief delay to allow it to stay in front initially
        // but not permanently block other windows
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // ContextIdle runs after rendering and input have settled, so the window first appears
            // in front and then stops blocking other windows.
            this.Topmost = false;
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void Window_Activated(object sender, EventArgs e)
    {
        // Briefly set topmost to force window to foreground when activated
        this.Topmost = true;
        // Toggling Topmost on and off raises the window in the z-order without leaving it
        // permanently on top.
        this.Topmost = false;
    }

    private void OpenDevToolsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // CoreWebView2 stays null until WebView2 initialization finishes, so the command does
        // nothing before then.
        if (ViewModel?.WebViewControl?.CoreWebView2 != null)
        {
            ViewModel.WebViewControl.CoreWebView2.OpenDevToolsWindow();
        }
    }
}
