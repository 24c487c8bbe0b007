using Utils.CurveUtils;
using LORDETEC.Civil3D.Common.Types;
namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Strategies
{
    using global::Utils.CurveUtils;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.Types;
    using PointDistanceError = global::Dtos.PointDistanceError;

    /// <summary>
    /// Strategy for checking hangs for A2 Lot Lines (not boundary lines).
    /// Only reports hangs (overshoots past the line end / dangling endpoints) and does not check crossovers.
    /// </summary>
    public class LotLineHangCheckerStrategy : IHangCheckerStrategy
    {
        public PointDistanceError? CheckHangs(EdgeWrapperBase currentEdge, EdgeWrapperBase otherEdge, double minExtension, double maxExtension, HangingDetectorProjectionCache projectionCache = null)
        {
            // Only check for hangs (i.e., overshoots past the line end), exclude crossovers
            var overshootError = HangingDetector.GetInvalidIntersectionNodesOptimized(currentEdge, otherEdge, minExtension, maxExtension, isBetweenRW: false, projectionCache: projectionCache);

            if (overshootError is not null)
            {
                // Only report hangs that are within the maximum extension and not too small
                if (overshootError.Value.ErrorType != NodeErrorType.None)
                {
                    double distance = overshootError.Value.Distance;
                    bool reportable = HangDistancePolicy.IsReportable(
                        distance, maxExtension,
                        DocumentManager.CurveProjectionEqualPointTolerance,
                        DocumentManager.MinIssueLengthToFlag,
                        verySmallNodeIssueLengthToFlag: DocumentManager.VerySmallNodeIssueLengthToFlag);
                    // Records the decision before returning, so both the reportable and the
                    // suppressed results appear in the trace.
                    WatchedHangTracer.Record(currentEdge, otherEdge, overshootError.Value.ErrorType.ToString(), distance, reportable, maxExtension);

                    if (reportable)
                    {
                        return overshootError;
                    }

                    // A detected hang outside the distance policy is suppressed and not passed on
                    // to the caller.
                    return null;
                }
            }

            // Trace the paths where no hang was found as well.
            WatchedHangTracer.Record(currentEdge, otherEdge,
                overshootError is null ? "detector_returned_null" : "ErrorType.None",
                double.NaN, false, maxExtension);

            return null;
        }
    }

    // Decision tracer: appends one line per hang evaluation for a watch-listed node handle.
    internal static class WatchedHangTracer
    {
        /// <summary>
        /// Only these handles are traced. Matching ignores case.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Watched =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "B29",
                "B2A",
                "B2B",
                "B79",
            };

        private static readonly string OutPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LORDETEC", "Civil3D", "Logs", "hang-decisions.log");

        public static void Record(EdgeWrapperBase currentEdge, EdgeWrapperBase otherEdge, string outcome,
            double distance, bool reportable, double maxExtension)
        {
            try
            {
                string handle = currentEdge?.HandleId;
                // Returns before any file I/O, so edges that are not watched cost only a set
                // lookup.
                if (string.IsNullOrEmpty(handle) || !Watched.Contains(handle))
                    return;

                // AppendAllText does not create missing directories. If the Logs folder is absent,
                // the write throws and is swallowed below.
                System.IO.File.AppendAllText(OutPath,
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] {handle}:{currentEdge.JsonLayerName} " +
                    $"vs {otherEdge?.HandleId}:{otherEdge?.JsonLayerName} " +
                    $"outcome={outcome} dist={distance:R} reportable={reportable} maxExt={maxExtension:R}" +
                    System.Environment.NewLine);
            }
            catch
            {
                // Diagnostic only, never let it throw into the hang checker.
            }
        }
    }
}
