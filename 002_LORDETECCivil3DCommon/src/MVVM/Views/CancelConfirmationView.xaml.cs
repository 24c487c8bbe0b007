/*
 * Modal yes/no window whose answer the caller reads from UserConfirmed once ShowDialog returns;
 * each button sets the flag and then closes.
 */
using System.Windows;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for CancelConfirmationView.xaml
    /// </summary>
    public partial class CancelConfirmationView : Window
    {
        /// <summary>
        /// Stays false when the window closes without either button being clicked.
        /// </summary>
        public bool UserConfirmed { get; private set; }

        public CancelConfirmationView()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = true;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            UserConfirmed = false;
            this.Close();
        }
    }
}
