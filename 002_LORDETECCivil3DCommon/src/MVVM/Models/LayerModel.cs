using LORDETEC.Civil3D.Common.Contracts;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents a layer model that implements <see cref="ILayerModel"/> and extends <see cref="ViewModelBase"/>.
    /// </summary>
    public class LayerModel : ViewModelBase, ILayerModel
    {
        private string _name;
        private string _value;
        private bool _mandatory;

        /// <summary>
        /// Gets or sets the name of the layer.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // Ordinal string comparison: a change of case alone counts as a change and raises
                // PropertyChanged.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Gets or sets the value of the layer.
        /// </summary>
        public string Value
        {
            get => _value;
            set 
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the layer is mandatory.
        /// </summary>
        public bool Mandatory
        {
            get => _mandatory;
            set 
            { 
                // Stored without a PropertyChanged event, so bindings do not update when this
                // changes.
                _mandatory = value;

            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayerModel"/> class with the specified name.
        /// </summary>
        /// <param name="name">The name of the layer.</param>
        public LayerModel(string name)
        {
            // Value stays null here; TryGetLayerPatternsByElementType skips layers whose Value is
            // null or empty.
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayerModel"/> class with the specified name and value.
        /// </summary>
        /// <param name="name">The name of the layer.</param>
        /// <param name="value">The value of the layer.</param>
        public LayerModel(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
