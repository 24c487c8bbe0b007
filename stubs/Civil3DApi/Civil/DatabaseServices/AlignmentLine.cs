// Stand-in for Autodesk.Civil.DatabaseServices.AlignmentLine (the host's API), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class AlignmentLine : AlignmentEntity
    {
        internal AlignmentLine(Point3d start, Point3d end)
        {
            if (Flat(start).DistanceTo(Flat(end)) < 1e-9) throw new ArgumentException("An alignment line needs two distinct points.");
            Piece = CurvePiece.Line(Flat(start), Flat(end), 0, 1);
        }

        internal override IEnumerable<Point3d> DefiningPoints() => new[] { Piece.A, Piece.B };
    }
}
