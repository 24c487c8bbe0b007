// Stand-in for Autodesk.AutoCAD.Geometry.Entity3d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity3d : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }
}
