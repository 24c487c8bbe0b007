/*
 * Shows the global settings window with a new GlobalSettingsViewModel as its data context, and
 * handles dragging the window and its buttons.
 */
using System.Windows;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.Views;

/// <summary>
/// Interaction logic for GlobalSettingsView.xaml
/// </summary>
public sealed partial class GlobalSettingsView : Window
{
    public GlobalSettingsView()
    {
        InitializeComponent();
        DataContext = new GlobalSettingsViewModel();
    }

    #region Event logic
    public void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    public void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left mouse button is down, so presses of other buttons are
        // ignored.
        if (e.ChangedButton == MouseButton.Left)
            this.DragMove();
    }
    #endregion

    #region Button logic
    public void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Cancel clicked");
    }

    public void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Save clicked");
    }

    /// <summary>
    /// MessageBox.Show blocks until the message is dismissed, so the window closes only after that.
    /// Save, by contrast, leaves the window open.
    /// </summary>
    public void SaveAndCloseButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Save and Close clicked");
        this.Close();
    }
    #endregion
}
