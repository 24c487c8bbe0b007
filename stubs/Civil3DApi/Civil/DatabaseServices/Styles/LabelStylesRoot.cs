// Stand-in for Autodesk.Civil.DatabaseServices.Styles.LabelStylesRoot (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public sealed class LabelStylesRoot
    {
        private readonly Database _database;

        internal LabelStylesRoot(Database database) { _database = database; }

        public SurfaceLabelStylesRoot SurfaceLabelStyles => new SurfaceLabelStylesRoot(_database);
    }
}
