/*
 * Bindable setting with a name, a value and a default value, whose setters raise PropertyChanged
 * through ViewModelBase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LORDETEC.Civil3D.Common
{
    public class SettingModel : ViewModelBase
    {
        private string _name { get; set; }
        private string _value { get; set; }
        private string _defaultValue { get; set; }
        /// <summary>
        /// Sets the backing properties directly, so no change notification is raised for the
        /// initial values.
        /// </summary>
        public SettingModel(string name, string value, string defaultValue)
        {
            _name = name;
            _value = value;
            _defaultValue = defaultValue;
        }
        public string Name
        {
            get { return _name; }
            // Each setter raises the notification on every assignment, even when the value is
            // unchanged.
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }
        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }
        public string DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; OnPropertyChanged(nameof(DefaultValue)); }
        }
    }
}
