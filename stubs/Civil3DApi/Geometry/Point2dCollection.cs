// Stand-in for Autodesk.AutoCAD.Geometry.Point2dCollection (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point2dCollection : Collection<Point2d>, IDisposable
    {
        public Point2dCollection() { }

        public Point2dCollection(Point2d[] values) : base(new List<Point2d>(values)) { }

        public void Dispose() { }
    }
}
