/*
 * Declares one step that turns a BlockLots into feature line handles.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common
{
    public interface IZonePreparationStrategy
    {
        List<FeatureLineHandle> Execute(BlockLots blockLots);
    }
}
