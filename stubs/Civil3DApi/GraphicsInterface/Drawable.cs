// Stand-in for the host's API (Autodesk.AutoCAD.GraphicsInterface.Drawable), written for this project.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : RXObject
    {
        public virtual ObjectId Id => ObjectId.Null;
        public virtual Extents3d? Bounds => null;
    }
}
