// Stand-in for Autodesk.AutoCAD.Geometry.Entity2d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity2d : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }
}
