// Stand-in for the host's API (Autodesk.AutoCAD.Runtime.RXObject), written for this project.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class RXObject : DisposableWrapper, ICloneable
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);

        public virtual object Clone() => MemberwiseClone();
    }
}
