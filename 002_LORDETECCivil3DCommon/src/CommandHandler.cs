using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Runs a ribbon button's command: the ribbon passes the button, whose CommandParameter (the
    /// command name with its trailing space) is typed at the active document's command line.
    /// </summary>
    internal class CommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (parameter is RibbonButton button && button.CommandParameter is string command)
            {
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, true);
            }
        }
    }
}
