/*
 * Holds one attribute row for binding: name, application name, process type and a chosen validity,
 * plus a fixed list of validity choices for a picker. Each setter goes through SetProperty, which
 * writes the field and raises PropertyChanged only when the value actually changes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    /// <summary>
    /// Represents an attribute model that holds information about an entity's attribute,
    /// including name, application name, process type, and validity, and supports property change notifications.
    /// </summary>
    public class AttributeModel : INotifyPropertyChanged
    {
        private string _name;
        private string _appName;
        private string _processType;
        private ActionResultType _selectedValidity;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string AppName
        {
            get => _appName;
            set => SetProperty(ref _appName, value);
        }

        public string ProcessType
        {
            get => _processType;
            set => SetProperty(ref _processType, value);
        }

        public ActionResultType SelectedValidity
        {
            get => _selectedValidity;
            set => SetProperty(ref _selectedValidity, value);
        }

        /// <summary>
        /// Get-only and filled once per instance in the constructor, so the choices always appear
        /// in the order Invalid, Valid, None.
        /// </summary>
        public ObservableCollection<ActionResultType> ValidityOptions { get; }

        public AttributeModel()
        {
            ValidityOptions = new ObservableCollection<ActionResultType>
            {
                ActionResultType.Invalid,
                ActionResultType.Valid,
                ActionResultType.None
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The static Equals treats two nulls as equal and compares by value, so assigning the
            // same string or enum again returns false and raises no notification; the
            // CallerMemberName default fills in the calling property's name, such as "Name".
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
