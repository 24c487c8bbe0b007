// Stand-in for Autodesk.Civil.DatabaseServices.Styles.MarkerStyleCollection (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public sealed class MarkerStyleCollection : StyleCollectionBase
    {
        internal MarkerStyleCollection(Database database) : base(database) { }

        internal override StyleBase NewStyle() => new MarkerStyle();
        internal override bool IsOfKind(StyleBase style) => style is MarkerStyle;
    }
}
