// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.ResultBuffer), written for this project.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }

        public void Add(TypedValue value) => _values.Add(value);
        public void Add(object value) => _values.Add((TypedValue)value);
        public TypedValue[] AsArray() => _values.ToArray();

        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values);
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override bool Equals(object obj)
        {
            if (!(obj is ResultBuffer other) || other._values.Count != _values.Count) return false;
            for (int i = 0; i < _values.Count; i++) if (!_values[i].Equals(other._values[i])) return false;
            return true;
        }

        public override int GetHashCode() => _values.Count;
        public override string ToString() => "(" + string.Join(",", _values) + ")";
    }
}
