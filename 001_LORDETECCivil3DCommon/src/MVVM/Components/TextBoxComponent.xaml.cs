using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.MVVM.Components
{
    /// <summary>
    /// Interaction logic for TextBoxComponent.xaml
    /// </summary>
    public sealed partial class TextBoxComponent : UserControl
    {
        #region PROPERTY.MyProperty

        /// <summary>
        /// The registered name is "Label", which the XAML binds to; MyProperty and Label both wrap
        /// it. Bindings go through the dependency property name, not the wrapper.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(TextBoxComponent), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Reads and writes the same value as LabelProperty; the default is an empty string, not
        /// null.
        /// </summary>
        public string MyProperty
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        /// <summary>
        /// Reads and writes the value registered under LabelProperty.
        /// </summary>
        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
        #endregion
        public TextBoxComponent()
        {
            InitializeComponent();
        }
    }
}
