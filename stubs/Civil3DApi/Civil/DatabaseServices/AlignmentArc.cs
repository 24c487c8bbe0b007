// Stand-in for Autodesk.Civil.DatabaseServices.AlignmentArc (the host's API), written for this project.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // A circular arc from its start through a middle point to its end.
    public sealed class AlignmentArc : AlignmentEntity
    {
        internal AlignmentArc(Point3d start, Point3d middle, Point3d end)
        {
            Point3d a = Flat(start), m = Flat(middle), b = Flat(end);
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            if (Math.Abs(d) < 1e-12) throw new ArgumentException("The three points of an alignment arc are on one line.");
            double a2 = a.X * a.X + a.Y * a.Y, m2 = m.X * m.X + m.Y * m.Y, b2 = b.X * b.X + b.Y * b.Y;
            var center = new Point3d((a2 * (m.Y - b.Y) + m2 * (b.Y - a.Y) + b2 * (a.Y - m.Y)) / d,
                                     (a2 * (b.X - m.X) + m2 * (a.X - b.X) + b2 * (m.X - a.X)) / d, 0);
            // The turn from start to end: counter-clockwise when the middle point is right of the chord.
            bool ccw = (m.X - a.X) * (b.Y - a.Y) - (m.Y - a.Y) * (b.X - a.X) > 0;
            double start0 = Math.Atan2(a.Y - center.Y, a.X - center.X), end0 = Math.Atan2(b.Y - center.Y, b.X - center.X);
            double sweep = ccw ? end0 - start0 : start0 - end0;
            while (sweep <= 0) sweep += 2 * Math.PI;
            var normal = ccw ? new Vector3d(0, 0, 1) : new Vector3d(0, 0, -1);
            Piece = CurvePiece.Arc(center, center.DistanceTo(a), normal, a - center, 0, sweep, 0, 1);
            Piece.A = a;
            Piece.B = b;
            Middle = m;
        }

        private Point3d Middle { get; }

        internal override IEnumerable<Point3d> DefiningPoints() => new[] { Piece.A, Middle, Piece.B };
    }
}
