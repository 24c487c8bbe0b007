// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceDefinitionBreaklines (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    // Standard breaklines: each line's points go into the surface, with a point added every
    // supplementing distance along it and arcs cut into chords no farther than midOrdinate from the arc.
    public sealed class SurfaceDefinitionBreaklines
    {
        private readonly TinSurface _surface;

        internal SurfaceDefinitionBreaklines(TinSurface surface) { _surface = surface; }

        public SurfaceOperationAddBreakline AddStandardBreaklines(ObjectIdCollection entities, double midOrdinateDistance,
            double maximumDistance, double weedingDistance, double weedingAngle)
        {
            var lines = new List<List<Point3d>>();
            foreach (ObjectId id in entities)
            {
                var curve = id.Resolve() as Curve ?? throw new ArgumentException("Breakline " + id.Handle + " is not a curve.");
                lines.Add(Sample(curve.Pieces(), maximumDistance, midOrdinateDistance));
            }
            return Add(lines);
        }

        public SurfaceOperationAddBreakline AddStandardBreaklines(Point3dCollection points, double midOrdinateDistance,
            double maximumDistance, double weedingDistance, double weedingAngle)
        {
            var line = new List<Point3d>();
            var list = points.Cast<Point3d>().ToList();
            for (int i = 0; i + 1 < list.Count; i++)
                line.AddRange(Supplement(list[i], list[i + 1], maximumDistance));
            if (list.Count > 0) line.Add(list[list.Count - 1]);
            return Add(new List<List<Point3d>> { line });
        }

        private SurfaceOperationAddBreakline Add(List<List<Point3d>> lines)
        {
            var op = new SurfaceOperationAddBreakline(string.Empty, lines);
            _surface.AddOperation(op);
            return op;
        }

        internal static List<Point3d> Sample(List<CurvePiece> pieces, double supplementing, double midOrdinate)
        {
            var points = new List<Point3d>();
            foreach (var piece in pieces)
            {
                if (!piece.IsArc) { points.AddRange(Supplement(piece.A, piece.B, supplementing)); continue; }
                // Chords whose sagitta is at most midOrdinate (at least one chord per 10 degrees if none is given).
                double step = midOrdinate > 0 && midOrdinate < piece.Radius
                    ? 2 * Math.Acos(1 - midOrdinate / piece.Radius) : Math.PI / 18;
                int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(piece.Sweep) / step));
                for (int i = 0; i < n; i++) points.AddRange(Supplement(piece.PointAt((double)i / n), piece.PointAt((double)(i + 1) / n), supplementing));
            }
            if (pieces.Count > 0) points.Add(pieces[pieces.Count - 1].B);
            return points;
        }

        // The start of a-b and the points every `distance` along it (not b itself).
        private static IEnumerable<Point3d> Supplement(Point3d a, Point3d b, double distance)
        {
            yield return a;
            double length = a.DistanceTo(b);
            if (distance <= 0 || length <= distance) yield break;
            int n = (int)Math.Ceiling(length / distance);
            for (int i = 1; i < n; i++) yield return a + (b - a) * ((double)i / n);
        }
    }
}
