// Stand-in for Autodesk.Civil.DatabaseServices.Styles.SurfaceLabelStylesRoot (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>
    /// Only two kinds here; the host's root also has contour label styles.
    /// </summary>
    public sealed class SurfaceLabelStylesRoot
    {
        private readonly Database _database;

        internal SurfaceLabelStylesRoot(Database database) { _database = database; }

        public LabelStyleCollection SpotElevationLabelStyles => new LabelStyleCollection(_database, "surface.spotElevation");
        public LabelStyleCollection SlopeLabelStyles => new LabelStyleCollection(_database, "surface.slope");
    }
}
