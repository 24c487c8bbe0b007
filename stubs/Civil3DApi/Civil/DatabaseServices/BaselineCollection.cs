// Stand-in for Autodesk.Civil.DatabaseServices.BaselineCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class BaselineCollection : IEnumerable<Baseline>
    {
        internal readonly List<Baseline> Items = new List<Baseline>();

        internal BaselineCollection() { }

        public int Count => Items.Count;
        public Baseline this[int index] => Items[index];

        public IEnumerator<Baseline> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
