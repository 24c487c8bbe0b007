/*
 * Window for inspecting a CAD object, using an InspectObjectByIdViewModel built from the given
 * CadDocumentSession. Each button handler ends by calling ResetTransientDrawableObject, so the
 * view-model's temporary drawing is reset whether the user closes, cancels or saves.
 */
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for InspectObjectByIdView.xaml
    /// </summary>
    public sealed partial class InspectObjectByIdView : Window
    {
        public InspectObjectByIdViewModel ViewModel;
        /// <summary>
        /// Set only by the close button and by a confirmed cancel, so Save leaves it false.
        /// </summary>
        public bool Canceled { get; private set; }

        public InspectObjectByIdView(CadDocumentSession objectSession)
        {
            InitializeComponent();
            ViewModel = new InspectObjectByIdViewModel(objectSession);

            DataContext = ViewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
            // Runs after Close, while this handler still holds the view-model.
            ViewModel.ResetTransientDrawableObject();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmationWindow = new CancelConfirmationView()
            {
                Owner = this
            };

            confirmationWindow.ShowDialog();

            if (confirmationWindow.UserConfirmed)
            {
                Close();
                Canceled = true;
            }

            // Runs even when the user declines the confirmation, so the transient object is reset
            // while this window stays open.
            ViewModel.ResetTransientDrawableObject();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Close();

            ViewModel.ResetTransientDrawableObject();
        }
    }
}
