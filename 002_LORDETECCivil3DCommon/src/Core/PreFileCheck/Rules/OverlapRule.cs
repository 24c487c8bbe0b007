/*
 * Turns each resolved overlap in the context into one hard defect, anchored at its marker and
 * keyed by the overlap's own key. It then adds a single file-level volume defect when
 * OverlapVolumeMath judges the overlap count or length share too high. The share compares summed
 * overlap length against the summed length of the collected edges, with unreadable edge lengths
 * counted as zero.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    /// <summary>
    /// Reports every resolved overlap regardless of length, plus one aggregate defect when the
    /// overall overlap volume is too high.
    /// </summary>
    public sealed class OverlapRule : IPreFileCheckRule
    {
        /// <summary>
        /// Twenty-five or more overlaps raise the volume defect whatever their length.
        /// </summary>
        private const int AggregateOverlapCountThreshold = 25;
        /// <summary>
        /// Below that count, overlap length must reach 15% of collected curve length; e.g. 200
        /// units of overlap over 1,000 gives 0.2 and triggers it, while 100 gives 0.1 and does not.
        /// </summary>
        private const double AggregateOverlapLengthRatioThreshold = 0.15;
        private const string VolumeRuleId = "overlap-volume";
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        public string RuleId => "overlap";
        public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

        public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            var overlaps = context?.Overlaps;
            if (overlaps == null || overlaps.Count == 0) return defects;
            foreach (ResolvedOverlap overlap in overlaps)
            {
                // Layer and handle A own the defect and B is recorded as partner, so each overlap
                // is reported once, on its A side.
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = overlap.HandleA,
                    X = overlap.Marker.X,
                    Y = overlap.Marker.Y,
                    Message = PreFileCheckDefectMessages.Overlap(
                        overlap.Length,
                        overlap.LayerA,
                        overlap.HandleA,
                        overlap.LayerB,
                        overlap.HandleB),
                    ErrorType = GradingErrorType.OverlapGeneric,
                    LayerName = overlap.LayerA,
                    Key = overlap.Key,
                    PartnerHandle = overlap.HandleB
                });
            }

            // The denominator is the length of the collected elements only.
            double totalCollectedCurveLength = PreFileCheckCollectedEdges.All(context.Elements)
                .OfType<EdgeWrapperBase>()
                .Sum(edge => SafeLength(edge));

            double totalOverlapLength = overlaps.Sum(overlap => overlap.Length);

            _logger.LogWarning($"PreFileCheck.Diag | OverlapRule stretches={overlaps.Count} totalLength={totalOverlapLength} totalCurveLength={totalCollectedCurveLength}");

            // One aggregate volume defect; every stretch is still listed individually above.
            if (OverlapVolumeMath.ExceedsAcceptableVolume(
                overlaps.Count,
                totalOverlapLength,
                totalCollectedCurveLength,
                AggregateOverlapCountThreshold,
                AggregateOverlapLengthRatioThreshold))
            {
                // The volume defect sits at the mean of all marker positions, which may fall away
                // from any single overlap; e.g. markers at (0,0) and (10,4) give (5,2).
                double centroidX = overlaps.Average(overlap => overlap.Marker.X);
                double centroidY = overlaps.Average(overlap => overlap.Marker.Y);
                // Its key combines the volume rule id, a file scope and the centroid, and it
                // carries no handle or layer.
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = VolumeRuleId,
                    Severity = PreFileCheckSeverity.Hard,
                    Handle = null,
                    X = centroidX,
                    Y = centroidY,
                    Message = PreFileCheckDefectMessages.OverlapVolumeExceeded(
                        overlaps.Count,
                        totalOverlapLength),
                    ErrorType = GradingErrorType.OverlapVolumeExceeded,
                    LayerName = null,
                    Key = PreFileCheckDefectKeys.Generic(
                        VolumeRuleId, "file", nameof(GradingErrorType.OverlapVolumeExceeded), centroidX, centroidY)
                });
            }

            return defects;
        }

        private static double SafeLength(EdgeWrapperBase edge)
        {
            // An edge whose length throws adds zero, so the ratio's denominator shrinks rather
            // than the rule failing.
            try { return edge.GetLength(); }
            catch (Exception) { return 0.0; }
        }
    }
}
