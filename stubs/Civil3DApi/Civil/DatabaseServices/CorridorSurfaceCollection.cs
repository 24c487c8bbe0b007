// Stand-in for Autodesk.Civil.DatabaseServices.CorridorSurfaceCollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CorridorSurfaceCollection : IEnumerable<CorridorSurface>
    {
        private readonly Corridor _corridor;
        internal readonly List<CorridorSurface> Items = new List<CorridorSurface>();

        internal CorridorSurfaceCollection(Corridor corridor) { _corridor = corridor; }

        public int Count => Items.Count;
        public CorridorSurface this[int index] => Items[index];

        public CorridorSurface Add(string surfaceName)
        {
            if (Items.Any(s => string.Equals(s.Name, surfaceName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("The corridor already has a surface named '" + surfaceName + "'.", nameof(surfaceName));
            _corridor.Changing();
            var surface = new CorridorSurface(_corridor, surfaceName);
            Items.Add(surface);
            return surface;
        }

        public IEnumerator<CorridorSurface> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
