// Stand-in for Autodesk.Civil.DatabaseServices.AlignmentEntity (the host's API), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // One piece of an alignment's plan path (flat: elevations are the profile's).
    public abstract class AlignmentEntity
    {
        internal CurvePiece Piece { get; set; }

        public int EntityId { get; internal set; }

        internal abstract IEnumerable<Point3d> DefiningPoints();

        internal static Point3d Flat(Point3d p) => new Point3d(p.X, p.Y, 0);
    }
}
