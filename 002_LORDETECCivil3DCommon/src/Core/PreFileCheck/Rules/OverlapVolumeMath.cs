/*
 * Holds the threshold tests used by the overlap checks: one for a single overlap and one for the
 * file as a whole.
 */
namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    public static class OverlapVolumeMath
    {
        public static bool IsReportableOverlap(
            double overlapLength,
            bool isGeometricalError,
            double minIssueLengthToFlag,
            double maxIssueLengthToFlag)
        {
            // Overlaps below the minimum are not reported, nor are geometrical errors above the maximum.
            if (overlapLength < minIssueLengthToFlag) return false;
            // Non-geometrical overlaps above the maximum are still reported, and lengths equal to
            // either bound pass.
            if (isGeometricalError && overlapLength > maxIssueLengthToFlag) return false;
            return true;
        }

        public static bool ExceedsAcceptableVolume(
            int significantOverlapCount,
            double totalSignificantOverlapLength,
            double totalCollectedCurveLength,
            int countThreshold,
            double lengthRatioThreshold)
        {
            if (significantOverlapCount <= 0) return false;
            // The count test is applied before the ratio; a non-positive curve total then returns
            // false instead of dividing by zero.
            if (significantOverlapCount >= countThreshold) return true;
            if (totalCollectedCurveLength <= 0) return false;
            return (totalSignificantOverlapLength / totalCollectedCurveLength) >= lengthRatioThreshold;
        }
    }
}
