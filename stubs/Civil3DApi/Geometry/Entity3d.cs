// Stand-in for Autodesk.AutoCAD.Geometry.Entity3d (the host's API), written for this project.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity3d : IDisposable
    {
        public abstract Entity3d TransformBy(Matrix3d matrix);
        public virtual Entity3d Clone() => (Entity3d)MemberwiseClone();
        public void Dispose() { }
    }
}
