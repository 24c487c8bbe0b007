// Stand-in for Autodesk.Windows.RibbonItemEventArgs, written for this project.
using System;

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item)
        {
            Item = item;
        }

        public RibbonItem Item { get; }
    }
}
