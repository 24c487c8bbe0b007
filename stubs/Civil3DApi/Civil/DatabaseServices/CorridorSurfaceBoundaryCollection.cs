// Stand-in for Autodesk.Civil.DatabaseServices.CorridorSurfaceBoundaryCollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CorridorSurfaceBoundaryCollection : IEnumerable<CorridorSurfaceBoundary>
    {
        private readonly Corridor _corridor;
        internal readonly List<CorridorSurfaceBoundary> Items = new List<CorridorSurfaceBoundary>();

        internal CorridorSurfaceBoundaryCollection(Corridor corridor) { _corridor = corridor; }

        public int Count => Items.Count;

        // An outer boundary along the corridor's extents (kept by name; the extents are the corridor's to compute).
        public CorridorSurfaceBoundary AddCorridorExtentsBoundary(string boundaryName)
        {
            if (Items.Any(b => string.Equals(b.Name, boundaryName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("The surface already has a boundary named '" + boundaryName + "'.", nameof(boundaryName));
            _corridor.Changing();
            var boundary = new CorridorSurfaceBoundary(boundaryName);
            Items.Add(boundary);
            return boundary;
        }

        public IEnumerator<CorridorSurfaceBoundary> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
