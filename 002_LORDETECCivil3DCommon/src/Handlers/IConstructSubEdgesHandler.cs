/*
 * Takes a settable SplitInfo list, the type ICollectSplitDataHandler exposes, and exposes SubEdges
 * geometry.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface IConstructSubEdgesHandler : ISplitHandler
    {
        List<SplitInfo> SplitInfos { get; set; }
        List<GeometryWrapperBase> SubEdges { get; }
    }
}
