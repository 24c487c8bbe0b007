// Stand-in for Autodesk.AutoCAD.Runtime.CommandFlags, written for this project.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Session = 2097152,
        NoHistory = 8388608,
        NoUndoMarker = 16777216
    }
}
