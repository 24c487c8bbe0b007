// Stand-in for Autodesk.AutoCAD.Ribbon.RibbonServices, written for this project.
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon
{
    public static class RibbonServices
    {
        private static RibbonPaletteSet _paletteSet;

        // The ribbon's palette set exists once the host has created the ribbon.
        public static RibbonPaletteSet RibbonPaletteSet
        {
            get
            {
                if (ComponentManager.Ribbon == null)
                {
                    return null;
                }
                if (_paletteSet == null || _paletteSet.RibbonControl != ComponentManager.Ribbon)
                {
                    _paletteSet = new RibbonPaletteSet(ComponentManager.Ribbon);
                }
                return _paletteSet;
            }
        }
    }
}
