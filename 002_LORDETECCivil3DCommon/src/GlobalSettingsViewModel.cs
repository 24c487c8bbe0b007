/*
 * Holds the global design settings behind a WebView2 settings page: slope and setback values as
 * SettingModel properties plus a list of named presets, each a collection of settings. Every
 * setter raises a property change by name so bound views update. When the view loads, the base
 * handler runs first, then settings JSON named after the view model's PathName is read from
 * SaveDirectory and exposed to page script as the host object "settings". AddPresetCommand appends
 * empty presets to the list.
 */
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// A preset is a named group of settings; changing Name or replacing Settings raises a
    /// notification under that property name.
    /// </summary>
    public class PresetModel : ViewModelBase
    {
        public ObservableCollection<SettingModel> Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                OnPropertyChanged("Settings");
            }
        }

        public PresetModel(ObservableCollection<SettingModel> settings)
        {
            // Assignment goes through the setter, so construction also raises a Settings change.
            Settings = settings;
        }

        string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        ObservableCollection<SettingModel> _settings;
    }


    internal class GlobalSettingsViewModel : ViewModelBase
    {

        /// <summary>
        /// Each setting property replaces the whole SettingModel and raises its notification on
        /// every assignment, with no comparison against the old value.
        /// </summary>
        SettingModel _minimumSlope;
        public SettingModel MinimumSlope
        {
            get { return _minimumSlope; }
            set
            {
                _minimumSlope = value;
                OnPropertyChanged("MinimumSlope");
            }
        }

        SettingModel _maxSlope;
        public SettingModel MaxSlope
        {
            get { return _maxSlope; }

            set
            {
                _maxSlope = value;
                OnPropertyChanged("MaxSlope");
            }
        }

        SettingModel _maxDrivewaySlope;
        public SettingModel MaxDrivewaySlope
        {
            get { return _maxDrivewaySlope; }
            set
            {
                _maxDrivewaySlope = value;
                OnPropertyChanged("MaxDrivewaySlope");
            }
        }

        SettingModel _frontSetback;
        public SettingModel FrontSetback
        {
            get { return _frontSetback; }
            set
            {
                _frontSetback = value;
                OnPropertyChanged("FrontSetback");
            }
        }

        SettingModel _sideSetback;
        public SettingModel SideSetback
        {
            get { return _sideSetback; }
            set
            {
                _sideSetback = value;
                OnPropertyChanged("SideSetback");
            }

        }

        SettingModel _rearSetback;
        public SettingModel RearSetback
        {
            get { return _rearSetback; }
            set
            {
                _rearSetback = value;
                OnPropertyChanged("RearSetback");
            }
        }

        SettingModel _rearSetbackMaxSlope;
        public SettingModel RearSetbackMaxSlope
        {
            get { return _rearSetbackMaxSlope; }
            set
            {
                _rearSetbackMaxSlope = value;
                OnPropertyChanged("RearSetbackMaxSlope");
            }
        }

        SettingModel _sideSetbackMaxSlope;
        public SettingModel SideSetbackMaxSlope
        {
            get { return _sideSetbackMaxSlope; }
            set
            {
                _sideSetbackMaxSlope = value;
                OnPropertyChanged("SideSetbackMaxSlope");
            }
        }

        ObservableCollection<PresetModel> _presets;

        public ObservableCollection<PresetModel> Presets
        {
            get { return _presets; }
            set
            {
                _presets = value;
                OnPropertyChanged("Presets");
            }
        }

        ICommand _addPresetCommand;
        /// <summary>
        /// The command's can-execute delegate reads this flag on each query; it starts true and
        /// nothing in this class changes it.
        /// </summary>
        bool _canExecute = true;

        public ICommand AddPresetCommand
        {
            get { return _addPresetCommand; }
            set
            {
                _addPresetCommand = value;
                OnPropertyChanged("AddPresetCommand");
            }
        }

       

        public GlobalSettingsViewModel()
        {

            InitializeCommands();
        }

        private void InitializeCommands()
        {
            AddPresetCommand = new RelayCommand(AddPreset, (param) => _canExecute);
        }

        private void AddPreset(object obj)
        {
            // Presets must have been assigned beforehand, because the constructor leaves it null.
            Presets.Add(new PresetModel(new ObservableCollection<SettingModel>()));
        }

        private void InitializeValues(WebView2 webView)
        {
            // Without a save directory, nothing is loaded or exposed to the page.
            if (String.IsNullOrEmpty(SaveDirectory))
                return;
            // The view's DataContext must be a WebView2ViewModel, or this cast throws. Its
            // PathName names the file, so "Slopes" reads "Slopes.json".
            var pathName = ((WebView2ViewModel)webView.DataContext).PathName;
            Settings = JsonServices<string>.ReadJsonFromUserFolder(pathName + ".json", SaveDirectory);

            // The host object is added only when the loaded text is non-empty; page script then
            // reaches it as chrome.webview.hostObjects.settings.
            if (!String.IsNullOrEmpty(Settings))
                webView.CoreWebView2.AddHostObjectToScript("settings", Settings);
         

           
        }

      

        public override void OnLoaded(WebView2 webView)
        {
            // Base loading runs before the settings are read and exposed.
            base.OnLoaded(webView);

            InitializeValues(webView);
        }
    }
}
