/*
 * Window over a FileBrowserViewModel that tells the caller through Cancelled whether the user
 * backed out. The close button and a confirmed Cancel both set Cancelled, while Save only closes
 * and leaves it false.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for FileBrowserView.xaml
    /// </summary>
    public sealed partial class FileBrowserView : Window
    {
        public FileBrowserViewModel ViewModel;
        public bool Cancelled { get; private set; }

        /// <summary>
        /// The deserialize flag goes unchanged into the view-model constructor.
        /// </summary>
        public FileBrowserView(bool deserialize = true)
        {
            InitializeComponent();
            this.ViewModel = new FileBrowserViewModel(deserialize);

            this.DataContext = this.ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Assigned after Close, but still inside this handler, so the flag is already set by
            // the time a modal caller resumes.
            Cancelled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmationWindow = new CancelConfirmationView()
            {
                Owner = this
            };

            confirmationWindow.ShowDialog();

            // If the user declines or shuts the confirmation window, this window stays open and
            // Cancelled keeps its value.
            if (confirmationWindow.UserConfirmed)
            {
                Close();
                Cancelled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
