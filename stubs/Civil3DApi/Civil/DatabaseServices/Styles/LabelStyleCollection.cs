// Stand-in for Autodesk.Civil.DatabaseServices.Styles.LabelStyleCollection (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    // The label styles of one kind (for example the surface spot elevation label styles).
    public sealed class LabelStyleCollection : StyleCollectionBase
    {
        private readonly string _kind;

        internal LabelStyleCollection(Database database, string kind) : base(database) { _kind = kind; }

        internal override StyleBase NewStyle() => new LabelStyle { Kind = _kind };
        internal override bool IsOfKind(StyleBase style) => style is LabelStyle label && label.Kind == _kind;
    }
}
