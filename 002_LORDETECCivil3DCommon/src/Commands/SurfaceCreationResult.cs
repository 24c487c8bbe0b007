/*
 * Reports how a surface creation run ended, as a Status plus details. Private construction through
 * the factories ties each status to its data. Only Ok can carry a main surface handle, only
 * FailedStyleResolution carries a style failure, and only Ok and OkZoneOnly pass hole failure
 * messages.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class SurfaceCreationResult
    {
        public Status Outcome { get; }
        public SurfaceHandle MainSurface { get; }
        public StyleResolveFailure? StyleFailure { get; }
        public IReadOnlyList<string> HoleFailures { get; }

        private SurfaceCreationResult(Status outcome, SurfaceHandle main, StyleResolveFailure? styleFailure,
            IReadOnlyList<string> holeFailures = null)
        {
            Outcome = outcome;
            MainSurface = main;
            StyleFailure = styleFailure;
            // Never null; for the skipped and failed statuses it is an empty list.
            HoleFailures = holeFailures ?? new List<string>();
        }

        /// <summary>
        /// True for both success statuses, including the one with no main surface.
        /// </summary>
        public bool IsSuccess => Outcome == Status.Ok || Outcome == Status.OkZoneOnly;

        internal static SurfaceCreationResult Ok(SurfaceHandle main, IReadOnlyList<string> holeFailures)
            => new(Status.Ok, main, null, holeFailures);

        internal static SurfaceCreationResult OkZoneOnly(IReadOnlyList<string> holeFailures)
            => new(Status.OkZoneOnly, SurfaceHandle.Null, null, holeFailures);

        internal static SurfaceCreationResult SkippedNoFeatureLines()
            => new(Status.SkippedNoFeatureLines, SurfaceHandle.Null, null);

        internal static SurfaceCreationResult FailedStyleResolution(StyleResolveFailure failure)
            => new(Status.FailedStyleResolution, SurfaceHandle.Null, failure);

        internal static SurfaceCreationResult FailedMainSurfaceCreation()
            => new(Status.FailedMainSurfaceCreation, SurfaceHandle.Null, null);

        public enum Status
        {
            Ok,
            OkZoneOnly,
            SkippedNoFeatureLines,
            FailedStyleResolution,
            FailedMainSurfaceCreation
        }
    }
}
