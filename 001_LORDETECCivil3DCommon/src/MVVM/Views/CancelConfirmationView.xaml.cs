/*
 * Asks the user to confirm a cancel and stores the answer in UserConfirmed, which the owner reads
 * after ShowDialog returns. Each button sets the flag and then closes the window.
 */
namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for CancelConfirmationView.xaml
    /// </summary>
    public partial class CancelConfirmationView
    {
        /// <summary>
        /// Stays false if the window is closed without pressing either button.
        /// </summary>
        public bool UserConfirmed { get; private set; } = false;
        public CancelConfirmationView()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UserConfirmed = true;
            this.Close();
        }

        private void NoButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UserConfirmed = false;
            this.Close();
        }
    }
}
