/*
 * Split step whose SplitInfo list can be read but not replaced.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public interface ICollectSplitDataHandler : ISplitHandler
    {
        List<SplitInfo> SplitInfos { get; }
    }
}
