/*
 * Chooses which end of a line governs its hang. SelectEnd picks the end or the start from their
 * validity and distances. ResolveAtEndpoint then returns the entry whose plan position matches
 * that endpoint within a tolerance, or a given default when none does.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes
{
    /// <summary>
    /// Picks which extension info entry governs the end of a line based on the
    /// endpoint that actually hangs (not endpoint[0] by default).
    /// </summary>
    public static class HangEndpointSelection
    {
        public struct PlanPosition
        {
            public PlanPosition(double x, double y) { X = x; Y = y; }
            public double X { get; }
            public double Y { get; }
        }

        /// <summary>
        /// The end wins when it is valid and either the start is invalid or the end is no farther;
        /// a tie of 3.0 against 3.0 goes to the end.
        /// </summary>
        public static bool SelectEnd(bool endIsValid, bool startIsValid, double endDistance, double startDistance)
        {
            return endIsValid && (!startIsValid || endDistance <= startDistance);
        }

        public static T ResolveAtEndpoint<T>(
            IEnumerable<T> candidates,
            T fallback,
            double endpointX,
            double endpointY,
            Func<T, PlanPosition?> positionSelector,
            double tolerance) where T : class
        {
            // The fallback is checked before the candidates and is also returned when nothing
            // matches. The result is therefore null only when the fallback is null.
            if (Matches(fallback, endpointX, endpointY, positionSelector, tolerance))
                return fallback;

            if (candidates != null)
            {
                foreach (T candidate in candidates)
                {
                    if (Matches(candidate, endpointX, endpointY, positionSelector, tolerance))
                        return candidate;
                }
            }

            return fallback;
        }

        private static bool Matches<T>(T candidate, double endpointX, double endpointY,
            Func<T, PlanPosition?> positionSelector, double tolerance) where T : class
        {
            // The tolerance applies per axis, forming a square box. With a tolerance of 0.01,
            // offsets of 0.008 in both X and Y match even though the plan distance is about
            // 0.0113.
            if (candidate == null || positionSelector == null) return false;
            var position = positionSelector(candidate);
            return position.HasValue
                && Math.Abs(position.Value.X - endpointX) <= tolerance
                && Math.Abs(position.Value.Y - endpointY) <= tolerance;
        }
    }
}
