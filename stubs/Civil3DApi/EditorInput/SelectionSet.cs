// Stand-in for Autodesk.AutoCAD.EditorInput.SelectionSet, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public class SelectionSet : IEnumerable<SelectedObject>, IDisposable
    {
        private readonly List<SelectedObject> _objects;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _objects = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count => _objects.Count;
        public SelectedObject this[int index] => _objects[index];

        public ObjectId[] GetObjectIds() => _objects.Select(o => o.ObjectId).ToArray();

        public IEnumerator<SelectedObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
