// Stand-in for Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs, written for this project.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// Carries only Name; AutoCAD's event args also have Changed.
    /// </summary>
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
