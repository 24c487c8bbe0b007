/*
 * A window bound to a DirectoryBrowserViewModel created in its constructor. The close button shuts
 * it straight away and sets Canceled. The cancel button asks a CancelConfirmationView first and
 * sets Canceled only on confirmation. Save closes the window and leaves Canceled false, so callers
 * tell a saved choice from an abandoned one.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System.Runtime.CompilerServices;
using System.Windows;
using Dialogs = System.Windows.Forms;
using System.Windows.Controls;


namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for DirectoryBrowserView.xaml
    /// </summary>
    public sealed partial class DirectoryBrowserView : Window
    {
        public DirectoryBrowserViewModel ViewModel;
        public bool Canceled { get; private set; }
        public DirectoryBrowserView()
        {
            InitializeComponent();
                
            ViewModel = new DirectoryBrowserViewModel();
            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the confirmation above this window. ShowDialog blocks until that
            // window closes, so UserConfirmed is read only after the user has answered.
            var view = new CancelConfirmationView { Owner = this };
            view.ShowDialog();
            if (view.UserConfirmed)
            {
                this.Close();
                Canceled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
