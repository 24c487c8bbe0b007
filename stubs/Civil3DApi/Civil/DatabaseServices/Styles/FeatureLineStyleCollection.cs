// Stand-in for Autodesk.Civil.DatabaseServices.Styles.FeatureLineStyleCollection (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public sealed class FeatureLineStyleCollection : StyleCollectionBase
    {
        internal FeatureLineStyleCollection(Database database) : base(database) { }

        internal override StyleBase NewStyle() => new FeatureLineStyle();
        internal override bool IsOfKind(StyleBase style) => style is FeatureLineStyle;
    }
}
