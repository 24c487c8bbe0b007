/*
 * Declares surface elevation lookups for a point; each returns an Ok flag and error text as a
 * tuple and the elevation as an out value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Wrappers;
namespace LORDETEC.Civil3D.Common
{
    public interface INodeServices
    {
        (bool Ok, string Error) TryGetElevationAtSurface(
            ObjectId surfaceId,
            Point3dWrapper testPoint,
            out double elevation);

        (bool Ok, string Error) UpdateNakedNodeElevation(
            ObjectId surfaceId,
            Point3dWrapper testPoint,
            out double elevation);
    }
}
