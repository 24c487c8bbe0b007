// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ResultBufferEnumerator), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly IList<TypedValue> _values;
        private int _index = -1;

        internal ResultBufferEnumerator(IList<TypedValue> values) { _values = values; }

        public TypedValue Current => _values[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _values.Count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }
}
