using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml.Builders
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public static class ProfileBuilder
    {
    }
}
