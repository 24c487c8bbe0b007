/*
 * Feature-line step that takes the Civil 3D Site to work in through a settable property.
 */
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface ICreateFeatureLinesHandler : IFeatureLineHandler
    {
        Site Site { get; set; }
    }
}
