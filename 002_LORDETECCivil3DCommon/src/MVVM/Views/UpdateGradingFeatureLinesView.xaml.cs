/*
 * Window that gives its view-model a reference to itself and forwards tree selection changes to
 * that view-model as a command.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using System.Windows;
using System.Windows.Controls;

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
            // Any selection that is not a JsonNode, including a cleared selection where NewValue
            // is null, is ignored.
            if (e.NewValue is JsonNode item)
            {
                ViewModel?.ItemFocusedCommand.Execute(item);
            }
        }
    }
}
