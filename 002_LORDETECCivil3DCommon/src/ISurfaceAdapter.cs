/*
 * Declares how zone data reaches a surface: points, with a separate call for COGO points only,
 * breaklines, outer and hole boundaries given as point sequences, and breaklines taken from
 * feature line handles.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;

namespace LORDETEC.Civil3D.Common
{
    public interface ISurfaceAdapter
    {
        void AddPoints(IEnumerable<ZonePoint> points);
        void AddCogoPointsOnly(IEnumerable<ZonePoint> points);
        void AddBreaklines(IEnumerable<IEnumerable<ZonePoint>> boundaries);
        void AddBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries);
        void AddHoleBoundaries(IEnumerable<IEnumerable<ZonePoint>> boundaries);

        // Feature lines (already created using your FeatureLineFactory)
        void AddBreaklinesFromFeatureLines(IEnumerable<FeatureLineHandle> featureLines);
    }
}
