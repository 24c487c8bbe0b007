// Stand-in for Autodesk.Civil.DatabaseServices.Styles.SurfaceStyleCollection (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public sealed class SurfaceStyleCollection : StyleCollectionBase
    {
        internal SurfaceStyleCollection(Database database) : base(database) { }

        internal override StyleBase NewStyle() => new SurfaceStyle();
        internal override bool IsOfKind(StyleBase style) => style is SurfaceStyle;
    }
}
