using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Utils.Wrapper
{
    /// <summary>
    /// Preservation helpers that keep a <see cref="NodeChainWrapper"/>'s connection
    /// topology intact when geometry rebuild is deferred (idempotent alignment re-run).
    /// </summary>
    internal static class NodeChainMerge
    {
        /// <summary>
        /// Reuses a connection's existing terminal node when one already sits at
        /// <paramref name="position"/> (same plan coordinates within
        /// <see cref="DocumentManager.GlobalEqualPointTolerance"/>), refreshing its Z
        /// only under <see cref="ElevationResolutionPolicy"/>. Creates a new node only
        /// when no existing terminal matches.
        /// </summary>
        internal static NodeWrapper ReuseOrCreateAt(
            IReadOnlyList<NodeWrapper> existing,
            Point3dWrapper position,
            double featureLineZ)
        {
            // Plan coordinates are compared per axis (a square window, not a circle), so a
            // candidate up to tolerance away in both X and Y still counts as the same terminal.
            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            NodeWrapper match = null;
            if (existing != null)
            {
                // The first candidate within tolerance wins; if two stored terminals both sit near
                // the position, list order decides which one is reused.
                foreach (NodeWrapper candidate in existing)
                {
                    Point3dWrapper point = candidate?.OriginalPosition;
                    if (point == null)
                    {
                        continue;
                    }
                    if (Math.Abs(point.X - position.X) <= tolerance &&
                        Math.Abs(point.Y - position.Y) <= tolerance)
                    {
                        match = candidate;
                        break;
                    }
                }
            }

            // The elevation check is made before the match test so that a newly created node also
            // carries the feature-line Z, whether that value is resolved or not.
            bool hasResolvedElevation = ElevationResolutionPolicy.HasResolvedElevation(featureLineZ);
            if (match == null)
            {
                return new NodeWrapper(position, flatten: false) { Elevation = featureLineZ };
            }

            // An unresolved Z leaves the reused node's elevation untouched, so an earlier good
            // elevation is not overwritten by a pending value.
            if (hasResolvedElevation)
            {
                // Known-good topology wins over a null recalculation moment; a genuine
                // resolved elevation updates the reused terminal instead of forking.
                match.Elevation = featureLineZ;
                if (match.OriginalPosition != null)
                {
                    // The stored position's Z is kept in step with Elevation so later plan matches
                    // and rebuilt geometry see the same height.
                    match.OriginalPosition.Z = featureLineZ;
                }
            }

            return match;
        }

        /// <summary>
        /// Appends previously stored nodes that <paramref name="rebuilt"/> does not
        /// represent anymore (for example a skipped in-place connection whose terminal
        /// merged into a neighbouring connection): interior ones are spliced onto the
        /// rebuilt chain in projection order, so every structure onto them keeps a
        /// valid, distinct chain position instead of losing its chain membership.
        /// </summary>
        internal static List<NodeWrapper> PreserveUnrepresentedNodes(
            IReadOnlyList<NodeWrapper> existing,
            List<NodeWrapper> rebuilt)
        {
            // With no stored nodes there is nothing to keep, and with fewer than two rebuilt nodes
            // there is no segment to splice onto, so the rebuilt list is returned as is.
            if (existing == null || existing.Count == 0 || rebuilt == null || rebuilt.Count < 2)
            {
                return rebuilt;
            }

            double tolerance = DocumentManager.GlobalEqualPointTolerance;
            List<NodeWrapper> missing = new List<NodeWrapper>();
            foreach (NodeWrapper node in existing)
            {
                // Nodes without a position can be neither matched nor projected, so they are
                // dropped here rather than carried along.
                if (node?.OriginalPosition == null)
                {
                    continue;
                }
                if (!IsRepresented(node, rebuilt, tolerance))
                {
                    missing.Add(node);
                }
            }

            if (missing.Count == 0)
            {
                return rebuilt;
            }

            // A node that projects onto no rebuilt segment, such as one beyond either end, is left
            // out of the merged result.
            List<NodeWrapper> merged = new List<NodeWrapper>(rebuilt.Count + missing.Count);
            // One missing node can lie within tolerance of two adjacent segments near a shared
            // vertex; tracking spliced nodes keeps it in the chain only once, on the first segment
            // reached.
            HashSet<NodeWrapper> spliced = new HashSet<NodeWrapper>();
            for (int i = 0; i < rebuilt.Count; i++)
            {
                merged.Add(rebuilt[i]);
                // The last rebuilt node starts no segment, so the loop stops after adding it.
                if (i == rebuilt.Count - 1)
                {
                    break;
                }

                List<KeyValuePair<double, NodeWrapper>> onSegment =
                    new List<KeyValuePair<double, NodeWrapper>>();
                foreach (NodeWrapper node in missing)
                {
                    if (spliced.Contains(node))
                    {
                        continue;
                    }
                    if (TryProjectOntoSegment(rebuilt[i], rebuilt[i + 1], node, tolerance, out double t))
                    {
                        onSegment.Add(new KeyValuePair<double, NodeWrapper>(t, node));
                    }
                }

                if (onSegment.Count == 0)
                {
                    continue;
                }

                // Sorting by the projection parameter puts spliced nodes in travel order from
                // rebuilt[i] toward rebuilt[i + 1], so the chain never doubles back.
                onSegment.Sort((a, b) => a.Key.CompareTo(b.Key));
                foreach (KeyValuePair<double, NodeWrapper> entry in onSegment)
                {
                    merged.Add(entry.Value);
                    spliced.Add(entry.Value);
                }
            }

            return merged;
        }

        private static bool IsRepresented(NodeWrapper node, List<NodeWrapper> rebuilt, double tolerance)
        {
            Point3dWrapper point = node.OriginalPosition;
            foreach (NodeWrapper candidate in rebuilt)
            {
                Point3dWrapper other = candidate?.OriginalPosition;
                if (other != null &&
                    Math.Abs(other.X - point.X) <= tolerance &&
                    Math.Abs(other.Y - point.Y) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryProjectOntoSegment(
            NodeWrapper from,
            NodeWrapper to,
            NodeWrapper node,
            double tolerance,
            out double t)
        {
            t = 0d;
            Point3dWrapper a = from?.OriginalPosition;
            Point3dWrapper b = to?.OriginalPosition;
            Point3dWrapper p = node?.OriginalPosition;
            if (a == null || b == null || p == null)
            {
                return false;
            }

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            if (lengthSquared <= 0d)
            {
                return false;
            }

            // t is the fraction along the segment of the point's perpendicular foot. For example,
            // a = (0,0), b = (10,0) and p = (4,0.001) give t = 0.4.
            t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared;
            // The ends are excluded because a node at t of 0 or 1 coincides with a rebuilt node
            // already in the chain.
            if (t <= 0d || t >= 1d)
            {
                return false;
            }

            double px = a.X + t * dx;
            double py = a.Y + t * dy;
            double ex = p.X - px;
            double ey = p.Y - py;
            // The offset from the segment is a true Euclidean distance, unlike the per-axis window
            // used for matching.
            return Math.Sqrt(ex * ex + ey * ey) <= tolerance;
        }
    }
}
