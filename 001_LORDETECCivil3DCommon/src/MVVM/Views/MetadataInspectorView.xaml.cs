/*
 * Shows a metadata inspector bound to a supplied MetadataInspectorViewModel and returns its
 * outcome through two properties. Close and Cancel set Canceled and leave ProcessResults null.
 * Save collects the results from the view model before closing.
 */
using System.Collections.Generic;
using System.Windows;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for MetadataInspectorView.xaml
    /// </summary>
    public sealed partial class MetadataInspectorView : Window
    {
        public bool Canceled { get; private set; } = false;
        /// <summary>
        /// A null value means Save was never pressed.
        /// </summary>
        public List<OperationResult> ProcessResults { get; private set; } = null;
        public MetadataInspectorView(MetadataInspectorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            Canceled = true;
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();
        }
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            Canceled = true;
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The cast works because the constructor set DataContext to a
            // MetadataInspectorViewModel. Replacing the DataContext with another type would make
            // this line throw InvalidCastException.
            MetadataInspectorViewModel viewModel = (MetadataInspectorViewModel)this.DataContext;

            // The results are read before Close, so they are ready when the caller's ShowDialog
            // returns.
            this.ProcessResults = viewModel.GetProcessResults();
            this.Close();
        }
    }
}
