// Stand-in for Autodesk.AutoCAD.Geometry.IntegerCollection (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public class IntegerCollection : Collection<int>, IDisposable
    {
        public IntegerCollection() { }

        public IntegerCollection(int[] values) : base(new List<int>(values)) { }

        public void Dispose() { }
    }
}
