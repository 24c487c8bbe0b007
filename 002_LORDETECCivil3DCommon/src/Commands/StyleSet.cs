/*
 * Carries the five resolved style handles and whether resolution succeeded. Instances come only
 * from the Complete and Incomplete factories, which keep IsComplete and Failure consistent: a
 * complete set has no Failure, and an incomplete set always has one.
 */
namespace LORDETEC.Civil3D.Common.Commands
{
    public sealed class StyleSet
    {
        public StyleHandle Surface { get; }
        public StyleHandle SpotLabel { get; }
        public StyleHandle Marker { get; }
        public StyleHandle DrainageMarker { get; }
        public StyleHandle SlopeLabel { get; }
        public bool IsComplete { get; }
        public StyleResolveFailure? Failure { get; }

        private StyleSet(StyleHandle surface, StyleHandle spotLabel, StyleHandle marker, StyleHandle drainageMarker,
            StyleHandle slopeLabel, bool isComplete, StyleResolveFailure? failure)
        {
            Surface = surface;
            SpotLabel = spotLabel;
            Marker = marker;
            DrainageMarker = drainageMarker;
            SlopeLabel = slopeLabel;
            IsComplete = isComplete;
            Failure = failure;
        }

        internal static StyleSet Complete(StyleHandle surface, StyleHandle spotLabel, StyleHandle marker, StyleHandle drainageMarker, StyleHandle slopeLabel)
            => new(surface, spotLabel, marker, drainageMarker, slopeLabel, true, null);

        /// <summary>
        /// Every handle is kept even on failure, so callers can see which styles did resolve.
        /// </summary>
        internal static StyleSet Incomplete(StyleHandle surface, StyleHandle spotLabel, StyleHandle marker, StyleHandle drainageMarker,
            StyleHandle slopeLabel, StyleResolveFailure failure)
            => new(surface, spotLabel, marker, drainageMarker, slopeLabel, false, failure);
    }
}
