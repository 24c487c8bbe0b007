// Stand-in for Autodesk.Civil.DatabaseServices.BaselineRegionCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class BaselineRegionCollection : IEnumerable<BaselineRegion>
    {
        internal readonly List<BaselineRegion> Items = new List<BaselineRegion>();

        internal BaselineRegionCollection() { }

        public int Count => Items.Count;
        public BaselineRegion this[int index] => Items[index];

        public IEnumerator<BaselineRegion> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
