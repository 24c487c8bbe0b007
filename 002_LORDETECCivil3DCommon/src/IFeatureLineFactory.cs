/*
 * Declares how boundaries of zone points become feature line handles.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;

namespace LORDETEC.Civil3D.Common
{
    public interface IFeatureLineFactory
    {
        IEnumerable<FeatureLineHandle> CreateFromBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries);
    }
}
