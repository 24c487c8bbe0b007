/*
 * Wraps a FileBrowserViewModel in a window and reports through Cancelled whether the user backed
 * out. Close cancels at once, Cancel cancels only after CancelConfirmationView returns a confirmed
 * answer, and Save closes with Cancelled left false.
 */
using System.Windows;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for FileBrowserView.xaml
    /// </summary>
    public sealed partial class FileBrowserView : Window
    {
        public FileBrowserViewModel ViewModel;
        public bool Cancelled { get; private set; } = false;
        public FileBrowserView(bool deserialize = true)
        {
            InitializeComponent();
            // The deserialize flag is passed straight to the view model constructor.
            ViewModel = new FileBrowserViewModel(deserialize);
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            Cancelled = true;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CancelConfirmationView cancelConfirmation = new CancelConfirmationView
            {
                Owner = this
            };

            cancelConfirmation.ShowDialog();

            // If the user declines the confirmation, this window stays open and Cancelled is not
            // changed.
            if (cancelConfirmation.UserConfirmed)
            {
                this.Close();
                Cancelled = true;
            }
        }
        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
