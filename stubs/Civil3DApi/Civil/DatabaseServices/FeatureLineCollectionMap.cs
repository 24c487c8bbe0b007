// Stand-in for Autodesk.Civil.DatabaseServices.FeatureLineCollectionMap (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class FeatureLineCollectionMap : IEnumerable<FeatureLineCollection>
    {
        internal readonly List<FeatureLineCollection> Items = new List<FeatureLineCollection>();

        internal FeatureLineCollectionMap() { }

        public int Count => Items.Count;

        public IEnumerator<FeatureLineCollection> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
