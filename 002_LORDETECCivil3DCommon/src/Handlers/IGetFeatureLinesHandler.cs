/*
 * Feature-line step exposing a get-only FeatureLineIds list of AutoCAD ObjectId values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IGetFeatureLinesHandler : IFeatureLineHandler
    {
        List<ObjectId> FeatureLineIds { get; }
    }
}
