/*
 * Binds a tree view to an UpdateGradingFeatureLinesViewModel, which is given this window, and
 * passes each newly selected JsonNode to the view model's ItemFocusedCommand.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System.Windows;

namespace LORDETEC.Civil3D.Common.MVVM.Views
{
    /// <summary>
    /// Interaction logic for UpdateGradingFeatureLinesView.xaml
    /// </summary>
    public partial class UpdateGradingFeatureLinesView : Window
    {
        public UpdateGradingFeatureLinesViewModel ViewModel { get; set; }
        public UpdateGradingFeatureLinesView()
        {
            InitializeComponent();

            ViewModel = new UpdateGradingFeatureLinesViewModel(this);
            DataContext = ViewModel;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections that are not a JsonNode are ignored, including the null value raised when
            // the selection is cleared.
            if (e.NewValue is JsonNode selectedNode)
            {
                ViewModel?.ItemFocusedCommand.Execute(selectedNode);
            }
        }
    }
}
