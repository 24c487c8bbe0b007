// Stand-in for Autodesk.Civil.DatabaseServices.FeatureLineCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    // A corridor's feature lines of one code.
    public sealed class FeatureLineCollection : IEnumerable<CorridorFeatureLine>
    {
        internal readonly List<CorridorFeatureLine> Items = new List<CorridorFeatureLine>();

        internal FeatureLineCollection() { }

        public int Count => Items.Count;
        public CorridorFeatureLine this[int index] => Items[index];

        public IEnumerator<CorridorFeatureLine> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
