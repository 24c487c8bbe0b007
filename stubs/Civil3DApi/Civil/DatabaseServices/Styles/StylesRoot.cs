// Stand-in for Autodesk.Civil.DatabaseServices.Styles.StylesRoot (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>
    /// Only four style collections here; the host's root also has alignment, profile and other
    /// style kinds.
    /// </summary>
    public sealed class StylesRoot
    {
        private readonly Database _database;

        internal StylesRoot(Database database) { _database = database; }

        public SurfaceStyleCollection SurfaceStyles => new SurfaceStyleCollection(_database);
        public FeatureLineStyleCollection FeatureLineStyles => new FeatureLineStyleCollection(_database);
        public LabelStylesRoot LabelStyles => new LabelStylesRoot(_database);
        public MarkerStyleCollection MarkerStyles => new MarkerStyleCollection(_database);
    }
}
