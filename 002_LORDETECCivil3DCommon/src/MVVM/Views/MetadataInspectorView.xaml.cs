/*
 * Draggable window over a caller-supplied MetadataInspectorViewModel that reports whether the user
 * saved. Canceled starts true, so any exit other than Save counts as a cancel. Save collects the
 * view-model's results into ProcessResults before closing.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for MetadataInspectorView.xaml
    /// </summary>
    public sealed partial class MetadataInspectorView : Window
    {
        public bool Canceled { get; private set; } = true;
        /// <summary>
        /// Stays null unless Save was clicked.
        /// </summary>
        public List<OperationResult> ProcessResults { get; private set; }

        public MetadataInspectorView(MetadataInspectorViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Canceled = true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast assumes DataContext is still the view-model given to the constructor.
            var viewModel = (MetadataInspectorViewModel)DataContext;
            ProcessResults = viewModel.GetProcessResults();
            // Results are gathered and Canceled cleared before Close, so a modal caller sees both
            // once it resumes.
            Canceled = false;
            Close();
        }
    }
}
