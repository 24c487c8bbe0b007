// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceDefinitionBoundaries (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class SurfaceDefinitionBoundaries
    {
        private readonly TinSurface _surface;

        internal SurfaceDefinitionBoundaries(TinSurface surface) { _surface = surface; }

        /// <summary>
        /// Both overloads ignore useNonDestructiveBreakline; in the host, it decides whether
        /// triangles are cut along the boundary instead of being kept or dropped whole.
        /// </summary>
        public SurfaceOperationAddBoundary AddBoundaries(ObjectIdCollection boundaryEntities, double midOrdinateDistance,
            SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
        {
            var rings = new List<List<Point3d>>();
            foreach (ObjectId id in boundaryEntities)
            {
                var curve = id.Resolve() as Curve ?? throw new ArgumentException("Boundary " + id.Handle + " is not a curve.");
                rings.Add(SurfaceDefinitionBreaklines.Sample(curve.Pieces(), 0, midOrdinateDistance));
            }
            return Add(boundaryType, rings);
        }

        public SurfaceOperationAddBoundary AddBoundaries(Point3dCollection points, double midOrdinateDistance,
            SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
        {
            var ring = points.Cast<Point3d>().ToList();
            if (ring.Count < 3) throw new ArgumentException("A boundary needs at least three points.", nameof(points));
            return Add(boundaryType, new List<List<Point3d>> { ring });
        }

        private SurfaceOperationAddBoundary Add(SurfaceBoundaryType boundaryType, List<List<Point3d>> rings)
        {
            var op = new SurfaceOperationAddBoundary(boundaryType, rings);
            _surface.AddOperation(op);
            return op;
        }
    }
}
