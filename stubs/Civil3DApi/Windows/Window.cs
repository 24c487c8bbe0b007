// Stand-in for Autodesk.AutoCAD.Windows.Window, written for this project: the host has no window, so its handle is zero.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}
