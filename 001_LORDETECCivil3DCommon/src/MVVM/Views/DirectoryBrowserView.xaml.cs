/*
 * Backs a folder-picking window that binds a new DirectoryBrowserViewModel. It reports through
 * Canceled whether the user closed the window or confirmed cancellation; Save leaves it false.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using System.Windows;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for DirectoryBrowserView.xaml
    /// </summary>
    public sealed partial class DirectoryBrowserView : Window
    {
        public bool Canceled { get; private set; }
        public DirectoryBrowserViewModel ViewModel;

        public DirectoryBrowserView()
        {
            InitializeComponent();
            ViewModel = new DirectoryBrowserViewModel();
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Canceled is set after Close returns, so Closing and Closed handlers still see false.
            Canceled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The window closes as canceled only after the owned confirmation dialog reports
            // UserConfirmed; otherwise it stays open.
            var confirmationView = new CancelConfirmationView
            {
                Owner = this
            };
            confirmationView.ShowDialog();

            if (confirmationView.UserConfirmed)
            {
                Close();
                Canceled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
