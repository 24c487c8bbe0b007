/*
 * Holds a bindable collection of attribute rows and turns them into OperationResult entries, one
 * per row and in the same order. It implements change notification itself rather than inheriting
 * from ViewModelBase.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class MetadataInspectorViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<AttributeModel> _attributes;

        public ObservableCollection<AttributeModel> Attributes
        {
            get => _attributes;
            set => SetProperty(ref _attributes, value);
        }

        public List<OperationResult> GetProcessResults()
        {
            // Enum.Parse is case-sensitive and throws on a name that is not in ProcessType or on
            // null. A null Attributes makes Select throw.
            return Attributes.Select(attr => new OperationResult((Types.ProcessType)Enum.Parse(typeof(Types.ProcessType), attr.ProcessType))
            {
                ActionResultType = attr.SelectedValidity
            }).ToList();
        }
        public MetadataInspectorViewModel(ObservableCollection<AttributeModel> attributes)
        {
            Attributes = attributes;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigning the same value, such as the same collection instance, raises no
            // notification and returns false.
            if (Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
