using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the metadata inspector in the Civil 3D plugin.
    /// Manages the process results displayed in the grid.
    /// </summary>
    public class MetadataInspectorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Implements INotifyPropertyChanged itself rather than deriving from ViewModelBase.
        /// </summary>
        private ObservableCollection<AttributeModel> _attributes;

        /// <summary>
        /// Gets or sets the collection of process results displayed in the grid.
        /// </summary>
        public ObservableCollection<AttributeModel> Attributes
        {
            get => _attributes;
            set => SetProperty(ref _attributes, value);
        }

        /// <summary>
        /// Gets the list of OperationResult from the user selections in the ComboBoxes.
        /// </summary>
        public List<OperationResult> GetProcessResults()
        {
            // Throws if Attributes is null, or if any ProcessType string is not the name of a
            // ProcessType member. Enum.Parse here is case-sensitive, and a number in text form is
            // also accepted.
            return Attributes.Select(attr =>
                new OperationResult((ProcessType)System.Enum.Parse(typeof(ProcessType), attr.ProcessType))
                {
                    // Each row becomes one result in grid order, carrying the validity the user
                    // picked.
                    ActionResultType = attr.SelectedValidity
                }).ToList();
        }

        /// <summary>
        /// Constructor for MetadataInspectorViewModel.
        /// </summary>
        /// <param name="attributes">The collection of attributes to be inspected, initializing the grid.</param>
        public MetadataInspectorViewModel(ObservableCollection<AttributeModel> attributes)
        {
            Attributes = attributes;
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equals compares by value where the type defines it, so an equal value causes no
            // change event.
            if (Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
