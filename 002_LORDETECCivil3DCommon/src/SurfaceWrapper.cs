/*
 * Wraps a Civil 3D TIN surface so it can be handled as a geometry wrapper.
 */
namespace LORDETEC.Civil3D.Common
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.Civil.DatabaseServices;
    using LORDETEC.Civil3D.Common.Wrappers;

    public class SurfaceWrapper : GeometryWrapperBase
    {
        public Autodesk.Civil.DatabaseServices.TinSurface Surface { get; set; }

        /// <summary>
        /// The surface must be non-null because its ObjectId and Layer are read first.
        /// </summary>
        public SurfaceWrapper(Autodesk.Civil.DatabaseServices.TinSurface surface)
            : base(surface.ObjectId, surface.Layer)
        {
            this.Surface = surface;
        }
    }
}
