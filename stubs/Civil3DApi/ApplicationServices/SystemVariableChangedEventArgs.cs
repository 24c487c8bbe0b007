// Stand-in for Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs, written for this project.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed)
        {
            Name = name;
            Changed = changed;
        }

        public string Name { get; }
        public bool Changed { get; }
    }
}
