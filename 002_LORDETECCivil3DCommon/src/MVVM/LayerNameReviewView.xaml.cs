using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Utils;
using System.Collections.Generic;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM
{
    /// <summary>
    /// Interaction logic for LayerNameReviewView.xaml
    /// </summary>
    public partial class LayerNameReviewView : Window
    {
        /// <summary>
        /// Gets a value indicating whether the dialog was cancelled by the user.
        /// </summary>
        public bool Cancelled { get; private set; } = false;
        
        /// <summary>
        /// Gets the view model that contains the layer data and logic.
        /// </summary>
        public LayerNameReviewViewModel ViewModel { get; private set; }
        /// <summary>
        /// Wraps the given layer list in a new view model and binds it as the data context, so
        /// bindings in the XAML resolve against that view model.
        /// </summary>
        public LayerNameReviewView(List<LayerModel> layerModels)
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel(layerModels);
            DataContext = ViewModel;
        }

        /// <summary>
        /// Hands the drawing layers, surfaces, corridor feature line layers, existing block
        /// reference layers and sites to the view model in this order.
        /// </summary>
        public LayerNameReviewView(List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites)
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
            DataContext = ViewModel;
        }

        /// <summary>
        /// Starts with an empty view model; the dialog has no layer data until the view model is
        /// filled.
        /// </summary>
        public LayerNameReviewView()
        {
            InitializeComponent();
            ViewModel = new LayerNameReviewViewModel();
            DataContext = ViewModel;
        }
        /// <summary>
        /// Handles the click event of the close button, closing the window and setting the cancelled flag to true.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelled is set after Close returns but still inside the click handler, so a caller
            // waiting on ShowDialog already sees it as true.
            this.Close();
            Cancelled = true;
        }

        /// <summary>
        /// Handles the mouse down event on the window to allow dragging of the window.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The mouse button event data.</param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag; DragMove must be called while the left button is
            // down.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Handles the click event of the cancel button, showing a confirmation view before closing.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation window is owned by this dialog, so it stays on top of it and blocks
            // it while open.
            var view = new CancelConfirmationView { Owner = this };
            view.ShowDialog();
            // If the user declines, the review dialog stays open and Cancelled keeps its value.
            if (view.UserConfirmed)
            {
                this.Close();
                Cancelled = true;
            }
        }

        /// <summary>
        /// Handles the click event of the save button, closing the window.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves Cancelled false, which callers take as acceptance of the edits in ViewModel.
            this.Close();
        }
    }
}
