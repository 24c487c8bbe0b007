// Stand-in for Autodesk.Civil.DatabaseServices.SurfaceOperationCollection (the host's API), written for this project.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class SurfaceOperationCollection : IEnumerable<SurfaceOperation>
    {
        private readonly TinSurface _surface;

        internal SurfaceOperationCollection(TinSurface surface) { _surface = surface; }

        public int Count => _surface.OperationList.Count;
        public SurfaceOperation this[int index] => _surface.OperationList[index];

        public void SwapAt(int index1, int index2)
        {
            _surface.Changing();
            var list = _surface.OperationList;
            var a = list[index1];
            list[index1] = list[index2];
            list[index2] = a;
        }

        public IEnumerator<SurfaceOperation> GetEnumerator() => _surface.OperationList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
