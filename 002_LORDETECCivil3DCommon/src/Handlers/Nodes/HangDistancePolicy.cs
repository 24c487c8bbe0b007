namespace LORDETEC.Civil3D.Common.Handlers.Nodes
{
    /// <summary>
    /// Decides whether a directional hang's closest-hit distance qualifies for a human-readable issue.
    /// </summary>
    internal static class HangDistancePolicy
    {
        /// <summary>
        /// A hang is reportable only when tol &lt; distance &lt;= maxExtension, and it is either at
        /// least minIssueLength or below the very-small threshold. The band between these two is
        /// ignored.
        /// </summary>
        public static bool IsReportable(double distance, double maxExtension, double projectionEqualPointTolerance,
            double minIssueLengthToFlag, double verySmallNodeIssueLengthToFlag)
        {
            if (distance <= projectionEqualPointTolerance || distance > maxExtension)
                return false;

            return distance >= minIssueLengthToFlag || distance < verySmallNodeIssueLengthToFlag;
        }
    }
}
