// Stand-in for Autodesk.AutoCAD.Geometry.DoubleCollection (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public class DoubleCollection : Collection<double>, IDisposable
    {
        public DoubleCollection() { }

        public DoubleCollection(double[] values) : base(new List<double>(values)) { }

        public void Dispose() { }
    }
}
