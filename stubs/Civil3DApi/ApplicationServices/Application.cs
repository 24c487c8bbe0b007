// Stand-in for Autodesk.AutoCAD.ApplicationServices.Application, written for this project: it forwards to Core.Application.
using System;
using Autodesk.AutoCAD.Windows;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => CoreApplication.DocumentManager;

        public static Window MainWindow => CoreApplication.MainWindow;

        public static event EventHandler Idle
        {
            add => CoreApplication.Idle += value;
            remove => CoreApplication.Idle -= value;
        }

        public static event SystemVariableChangedEventHandler SystemVariableChanged
        {
            add => CoreApplication.SystemVariableChanged += value;
            remove => CoreApplication.SystemVariableChanged -= value;
        }

        public static object GetSystemVariable(string name) => CoreApplication.GetSystemVariable(name);

        public static void SetSystemVariable(string name, object value) => CoreApplication.SetSystemVariable(name, value);

        /// <summary>
        /// The core stub shows no dialog: alerts go to HostInput.WriteLine, UpdateScreen does
        /// nothing, and Quit only sets a flag.
        /// </summary>
        public static void ShowAlertDialog(string message) => CoreApplication.ShowAlertDialog(message);

        public static void UpdateScreen() => CoreApplication.UpdateScreen();

        public static void Quit() => CoreApplication.Quit();
    }
}
