// Stand-in for Autodesk.Windows.RibbonItemEventArgs, written for this project.
using System;

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs
    {
    }
}
