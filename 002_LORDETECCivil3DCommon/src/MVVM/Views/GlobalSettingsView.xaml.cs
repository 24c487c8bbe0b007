/*
 * Draggable settings window bound to a fresh GlobalSettingsViewModel. Cancel and Save only show a
 * message box and leave the window open; Save and Close shows its message and then closes; the
 * close button closes at once.
 */
using System.Windows;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for GlobalSettingsView.xaml
    /// </summary>
    public sealed partial class GlobalSettingsView : Window
    {
        public GlobalSettingsView()
        {
            InitializeComponent();
            this.DataContext = new GlobalSettingsViewModel();

        }

        public void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts DragMove, which needs that button to be held down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        public void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Cancel clicked");
        }

        public void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Save clicked");
        }

        public void SaveAndCloseButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Save and Close clicked");
            Close();
        }
    }
}
