// Stand-in for Autodesk.AutoCAD.ApplicationServices.Core.Application, written for this project: the host's one application.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Civil3DApi.Hosting;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly DocumentCollection _documentManager = new DocumentCollection();
        private static readonly Window _mainWindow = new Window();

        // The system variables the plug-in reads, with the host's defaults; CMDACTIVE, CMDNAMES and DBMOD follow the active document.
        private static readonly Dictionary<string, object> _systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0,
            ["ROLLOVERTIPS"] = (short)1,
            ["SELECTIONPREVIEW"] = (short)3,
            ["XLOADCTL"] = (short)2,
        };

        public static DocumentCollection DocumentManager => _documentManager;

        public static Window MainWindow => _mainWindow;

        public static event EventHandler Idle;

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            var document = _documentManager.MdiActiveDocument;
            if (string.Equals(name, "CMDACTIVE", StringComparison.OrdinalIgnoreCase))
                return (short)(string.IsNullOrEmpty(document?.CommandInProgress) ? 0 : 1);
            if (string.Equals(name, "CMDNAMES", StringComparison.OrdinalIgnoreCase))
                return document?.CommandInProgress ?? string.Empty;
            if (string.Equals(name, "DBMOD", StringComparison.OrdinalIgnoreCase))
                return (short)(document != null && document.IsModified ? 1 : 0);
            if (_systemVariables.TryGetValue(name, out var value))
                return value;
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (!_systemVariables.TryGetValue(name, out var current))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
            _systemVariables[name] = Convert.ChangeType(value, current.GetType());
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static void ShowAlertDialog(string message)
        {
            HostInput.WriteLine("[alert] " + message);
        }

        public static void UpdateScreen()
        {
        }

        // The host ends its session once the running command returns: drawings closed, plug-in unloaded.
        public static void Quit()
        {
            QuitRequested = true;
        }

        internal static bool QuitRequested { get; private set; }

        // The host's idle point between commands: work put off to the application context runs, then Idle is raised.
        internal static void RaiseIdle()
        {
            _documentManager.RunApplicationContextWork();
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }
}
