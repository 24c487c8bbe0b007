/*
 * Backs the WPF window where layer names are reviewed. Each constructor builds the view model from
 * whichever layer lists the caller passes and binds it as DataContext. The caller shows the window
 * and afterwards reads Cancelled: the close button and a confirmed cancel set it, while Save
 * closes the window and leaves it false. Pressing the left button on the window moves it.
 */
using LORDETEC.Civil3D.Common.MVVM;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.Views;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM
{
    public partial class LayerNameReviewView : Window
    {
        public bool Cancelled { get; private set; }
        public LayerNameReviewViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructor for the LayerNameReviewView window.
        /// </summary>
        /// <param name="layerModels"></param>
        public LayerNameReviewView(List<LayerModel> layerModels)
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel(layerModels);
            DataContext = ViewModel;
        }

        /// <summary>
        /// Constructor for the LayerNameReviewView window with multiple layer types.
        /// </summary>
        /// <param name="layers"></param>
        /// <param name="surfaces"></param>
        /// <param name="corridorFeatureLineLayers"></param>
        /// <param name="existingBlockReferencesLayers"></param>
        /// <param name="sites"></param>
        public LayerNameReviewView(List<LayerModel> layers, 
            List<LayerModel> surfaces, 
            List<LayerModel> corridorFeatureLineLayers, 
            List<LayerModel> existingBlockReferencesLayers, 
            List<SiteModel> sites)
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
            DataContext = ViewModel;
        }

        /// <summary>
        /// Builds the view model with no input lists.
        /// </summary>
        public LayerNameReviewView()
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel();
            DataContext = ViewModel;
        }

        /// <summary>
        /// Cancelled is set only after Close returns, so Closing and Closed handlers still see
        /// false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Cancelled = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts DragMove, which needs that button to be held down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A modal confirmation dialog owned by this window is shown. The review closes as
            // cancelled only when the user confirms; otherwise it stays open.
            var confirmationView = new CancelConfirmationView
            {
                Owner = this
            };
            confirmationView.ShowDialog();

            if (confirmationView.UserConfirmed)
            {
                Close();
                Cancelled = true;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Save closes without touching Cancelled, so the caller reads false and can use the
            // view model's edits.
            Close();
        }
    }
}
