/*
 * Hosts an InspectObjectByIdViewModel built from a CadDocumentSession and reports through Canceled
 * whether the user cancelled. Every button path ends by calling ResetTransientDrawableObject on
 * the view model. That way the transient drawable it holds is reset however the window is left.
 */
using LORDETEC.Civil3D.Common.Core.Civil3D.Managers.Filters;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Corridors.FeatureLines;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.Grading.Commands;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects.GroundSurfaces;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Constants;
using System.Windows;
using View = Autodesk.Civil.DatabaseServices.View;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for InspectObjectByIdView.xaml
    /// </summary>
    public sealed partial class InspectObjectByIdView : Window
    {
        public InspectObjectByIdViewModel ViewModel;
        public bool Canceled { get; private set; } = false; 
        public InspectObjectByIdView(CadDocumentSession objectSession)
        {
            this.InitializeComponent();
            
            this.ViewModel = new InspectObjectByIdViewModel(objectSession);
            DataContext = this.ViewModel;
        }
        

        /// <summary>
        /// Close cancels without asking for confirmation.
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            Canceled = true;
            this.ViewModel.ResetTransientDrawableObject();
        }
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CancelConfirmationView cancelConfirmation = new CancelConfirmationView
            {
                Owner = this
            };

            cancelConfirmation.ShowDialog();

            if (cancelConfirmation.UserConfirmed)
            {
                this.Close();
                Canceled = true;
            }

            // This runs whether or not the user confirmed. Declining a cancel therefore still
            // resets the transient drawable, even though the window stays open.
            this.ViewModel.ResetTransientDrawableObject();
        }
        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Save closes the window with Canceled left false.
            this.Close();
            this.ViewModel.ResetTransientDrawableObject();
        }
    }
}
