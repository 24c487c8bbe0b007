// Stand-in for Autodesk.Windows.ComponentManager, written for this project: it holds the one ribbon.
using System;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        private static RibbonControl _ribbon;

        public static RibbonControl Ribbon => _ribbon;

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        // The host creates the ribbon when it starts, as the real one does once its window is up.
        public static RibbonControl CreateRibbon()
        {
            _ribbon = new RibbonControl();
            ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
            return _ribbon;
        }
    }
}
