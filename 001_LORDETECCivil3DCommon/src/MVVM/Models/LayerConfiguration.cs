/*
 * Defines plain data holders for settings and a bindable attribute row. LayerConfiguration gathers
 * layer name lists keyed by category, project identity, submit mode, issue-length thresholds and
 * surface choices, each with a default. AttributeModel raises PropertyChanged through a shared
 * SetProperty helper whenever one of its four editable values really changes, and offers a fixed
 * list of validity choices for a picker. DirectoryModel only pairs a default folder with the
 * chosen one.
 */
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    public class LayerConfiguration
    {
        /// <summary>
        /// Maps a category key to the layer names for it; the dictionary starts empty rather than
        /// null.
        /// </summary>
        public Dictionary<string, List<string>> Layers { get; set; } = new Dictionary<string, List<string>>();

        [Obsolete("AutoTrimOverhangingLotlines is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public bool AutoTrimOverhangingLotlines { get; set; } = false;

        [Obsolete("TrimTolerance is deprecated and will be removed in a future version. This functionality has been disabled.")]
        public double TrimTolerance { get; set; } = 1.2;

        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "create" when nothing else sets it.
        /// </summary>
        public string SubmitMode { get; set; } = "create";
        public string ContentHash { get; set; } = string.Empty;

        public double MaxIssueLengthToFlag { get; set; } = 1.5;
        /// <summary>
        /// Reads the DocumentManager value once, when the instance is created, so later changes
        /// there do not reach existing instances.
        /// </summary>
        public double MinIssueLengthToFlag { get; set; } = DocumentManager.MinIssueLengthToFlag;
        public double MaxOverlapTolerance { get; set; } = 1.0;

        public string SelectedSurfaceHandleId { get; set; } = string.Empty;

        public List<string> SurfaceNames { get; set; } = new();
        
        /// <summary>
        /// Keys compare case-insensitively, so "PL-1" and "pl-1" find the same handle.
        /// </summary>
        public Dictionary<string, string> PropertyLineSurfaceHandleId { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    }


    public class AttributeModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name;
        private string _appName;
        private string _processType;
        private Common.Types.ActionResultType _selectedValidity;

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

        public Common.Types.ActionResultType SelectedValidity
        {
            get => _selectedValidity;
            set => SetProperty(ref _selectedValidity, value);
        }

        /// <summary>
        /// Get-only; the constructor fills it once with Invalid, Valid and None in that order.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Common.Types.ActionResultType> ValidityOptions { get; }

        public AttributeModel()
        {
            ValidityOptions = new System.Collections.ObjectModel.ObservableCollection<Common.Types.ActionResultType>
            {
                Common.Types.ActionResultType.Invalid,
                Common.Types.ActionResultType.Valid,
                Common.Types.ActionResultType.None
            };
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses object.Equals, so an equal value, including two nulls, returns false and raises no
        /// event. Otherwise it stores the value and notifies under the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (object.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
    internal class DirectoryModel
    {
        public string DefaultDirectory { get; set; }
        public string SelectedDirectory { get; set; }
    }
}
