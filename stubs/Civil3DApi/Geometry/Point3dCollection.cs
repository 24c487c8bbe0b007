// Stand-in for Autodesk.AutoCAD.Geometry.Point3dCollection (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point3dCollection : Collection<Point3d>, IDisposable
    {
        public Point3dCollection() { }

        public Point3dCollection(Point3d[] values) : base(new List<Point3d>(values)) { }

        public void Dispose() { }
    }
}
