// Stand-in for Autodesk.Civil.DatabaseServices.FeatureLinePointCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class FeatureLinePointCollection : IEnumerable<FeatureLinePoint>
    {
        internal readonly List<FeatureLinePoint> Items = new List<FeatureLinePoint>();

        internal FeatureLinePointCollection() { }

        public int Count => Items.Count;
        public FeatureLinePoint this[int index] => Items[index];

        public IEnumerator<FeatureLinePoint> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
