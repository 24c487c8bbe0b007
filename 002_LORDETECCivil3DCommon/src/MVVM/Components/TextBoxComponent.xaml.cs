/*
 * A WPF user control whose Label string is a dependency property with an empty-string default, so
 * Label can be set or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    /// <summary>
    /// Interaction logic for TextBoxComponent.xaml
    /// </summary>
    public sealed partial class TextBoxComponent : UserControl
    {
        /// <summary>
        /// Reads and writes LabelProperty, the same value Label uses, so setting either one changes
        /// both.
        /// </summary>
        public string MyProperty
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(TextBoxComponent),
            new PropertyMetadata(string.Empty)
        );

        public TextBoxComponent()
        {
            InitializeComponent();
        }
    }
}
