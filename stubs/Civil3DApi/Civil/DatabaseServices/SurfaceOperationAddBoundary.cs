// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperationAddBoundary (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // Boundary rings of one type: an outer or data-clip boundary keeps the triangles inside it, a hide
    // boundary takes out those inside, a show boundary puts them back.
    public sealed class SurfaceOperationAddBoundary : SurfaceOperation
    {
        internal SurfaceOperationAddBoundary(SurfaceBoundaryType boundaryType, List<List<Point3d>> rings)
        {
            BoundaryType = boundaryType;
            Rings = rings;
        }

        public SurfaceBoundaryType BoundaryType { get; }
        internal List<List<Point3d>> Rings { get; }

        internal override string Kind => "addBoundaries";

        internal bool Contains(double x, double y) => Rings.Any(r => Inside(r, x, y));

        private static bool Inside(List<Point3d> ring, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].Y > y) != (ring[j].Y > y)
                    && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
            return inside;
        }

        internal override void Write(JObject o)
        {
            o["type"] = BoundaryType.ToString();
            o["rings"] = new JArray(Rings.Select(r => (object)WritePoints(r)).ToArray());
        }

        internal static SurfaceOperationAddBoundary ReadFrom(JObject o) =>
            new SurfaceOperationAddBoundary(
                (SurfaceBoundaryType)Enum.Parse(typeof(SurfaceBoundaryType), (string)o["type"] ?? "Outer", true),
                ((JArray)o["rings"] ?? new JArray()).Select(ReadPoints).ToList());
    }
}
