// Stand-in for Autodesk.AutoCAD.Windows.PaletteSetStateEventArgs, written for this project.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState)
        {
            NewState = newState;
        }

        public StateEventIndex NewState { get; }
    }
}
