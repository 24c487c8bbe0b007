/*
 * Base for view models behind WebView2 views. It raises property changes and provides default
 * web-message, load and save handlers that derived classes override. OnLoaded must run before
 * OnSave, because it fills in the WebviewPath and SaveDirectory that saving uses.
 */
using Autodesk.AutoCAD.Internal;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public string Settings;
        public string WebviewPath;
        public string SaveDirectory;
        /// <summary>
        /// Starts true and raises PropertyChanged for Reset on every set.
        /// </summary>
        public bool Reset
        {
            get => _reset;
            set { _reset = value; OnPropertyChanged(); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool _reset = true;
        public virtual void Dispose() { }

        /// <summary>
        /// The default returns an empty dictionary and resetMetadata false.
        /// </summary>
        public virtual void GetSelectedLayers(out Dictionary<string, List<LayerModel>> selectedLayers, out bool resetMetadata)
        {
            selectedLayers = new Dictionary<string, List<LayerModel>>();
            resetMetadata = false;
        }

        public virtual void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) { }
        public virtual void ProcessWebMessageFromHost(string message) { }
        /// <summary>
        /// Needs an initialized CoreWebView2 and a DataContext that is a WebView2ViewModel, or the
        /// cast throws. The save folder is the WebView2 user data folder, then the bundle folder,
        /// the user data folder name and this view's path name.
        /// </summary>
        public virtual void OnLoaded(WebView2 webView)
        {
            var userDataPath = webView.CoreWebView2.Environment.UserDataFolder;
            WebviewPath = ((WebView2ViewModel)webView.DataContext).PathName;            
            SaveDirectory = Path.Combine(userDataPath, DocumentManager.BundleFolder, DocumentManager.UserDataFolderName, WebviewPath);
        }

        public virtual void OnSave(object obj, ViewModelBase? viewModel = null, WebView2? webview = null)
        {
            // Writes only when a webview and a view model are given and obj is a JSON string;
            // Settings is set on the passed view model, while the file name and folder come from
            // this instance.
            if (webview != null && viewModel != null && obj is string json)
            {
                viewModel.Settings = json;
                JsonServices<string>.WriteJsonToUserFolder($"{WebviewPath}.json", json, SaveDirectory);
            }
        }

    }
}
