using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Builds the physical curve pieces of a boundary whose spans are partly excluded.
    ///
    /// Each retained span after the first becomes its own PolyEdgeWrapper, rebuilt from the original
    /// run's sub-edges and the baked drawn points.
    /// </summary>
    internal static class BoundaryCurvePieces
    {
        /// <summary>
        /// The maximal runs of non-excluded entries in the exclusion flags (0-based, inclusive).
        /// </summary>
        public static List<KeyValuePair<int, int>> GradedRuns(IReadOnlyList<bool> excluded)
        {
            List<KeyValuePair<int, int>> runs = new List<KeyValuePair<int, int>>();

            if (excluded == null)
            {
                return runs;
            }

            // -1 means no run is open; any index from 0 up is the start of the open run.
            int runStart = -1;

            for (int index = 0; index < excluded.Count; index++)
            {
                if (excluded[index])
                {
                    if (runStart >= 0)
                    {
                        // The run ends on the span before this excluded one, so [F, T, T, F]
                        // yields (0,0) and (3,3).
                        runs.Add(new KeyValuePair<int, int>(runStart, index - 1));
                        runStart = -1;
                    }
                }
                else if (runStart < 0)
                {
                    runStart = index;
                }
            }

            // A run still open at the end closes on the last flag; all-false flags give one run
            // (0, Count-1), and empty flags give no runs.
            if (runStart >= 0)
            {
                runs.Add(new KeyValuePair<int, int>(runStart, excluded.Count - 1));
            }

            return runs;
        }

        /// <summary>
        /// Builds one trimmed wrapper per retained run after the first, ordered along the curve, or null
        /// when no whole-run decomposition can be proven.
        /// </summary>
        public static List<GeometryWrapperBase> TryBuild(
            EdgeWrapperBase edge,
            List<KeyValuePair<int, int>> runs)
        {
            IPolySubEdgeContainer container = edge as IPolySubEdgeContainer;
            List<NodeWrapper> nodes = edge.Nodes;

            // Span i must map to sub-edge i and nodes i..i+1, so the counts must pair exactly;
            // closed or dense feature-line edges break that mapping and are not split.
            if (edge is PolyEdgeWrapperClosed || container?.SubEdgeWrappers == null ||
                container.HasDenseFeatureLineNodes || nodes == null ||
                container.SubEdgeWrappers.Count != nodes.Count - 1)
            {
                return null;
            }

            List<GeometryWrapperBase> pieces = new List<GeometryWrapperBase>();

            // The first run is covered by the kept wrapper, so only the rest need new wrappers.
            for (int runIndex = 1; runIndex < runs.Count; runIndex++)
            {
                int firstSpan = runs[runIndex].Key;
                int lastSpan = runs[runIndex].Value;

                // A run needs the node that closes its last span.
                if (lastSpan + 1 >= nodes.Count)
                {
                    return null;
                }

                List<EdgeWrapperBase> subEdges = new List<EdgeWrapperBase>();

                for (int i = firstSpan; i <= lastSpan; i++)
                {
                    // Null sub-edges are skipped, so a piece can hold fewer sub-edges than its run
                    // has spans.
                    if (container.SubEdgeWrappers[i] != null)
                    {
                        subEdges.Add(container.SubEdgeWrappers[i]);
                    }
                }

                if (subEdges.Count == 0)
                {
                    return null;
                }

                // The drawn points run from the run's first node to the node closing its last
                // span, one more than the span count.
                List<Point3dWrapper> drawn = new List<Point3dWrapper>();

                for (int i = firstSpan; i <= lastSpan + 1; i++)
                {
                    Point3dWrapper position = nodes[i]?.OriginalPosition;

                    // One missing position fails the whole build, not just this piece, so the
                    // caller never gets a partial set of pieces.
                    if (position == null)
                    {
                        return null;
                    }

                    drawn.Add(position);
                }

                // Each piece keeps the source edge's object id, layers and code name.
                PolyEdgeWrapper piece = new PolyEdgeWrapper(
                    nodes[firstSpan], nodes[lastSpan + 1],
                    edge.ObjectId, edge.LayerName, edge.JsonLayerName, edge.CodeName);

                piece.CopyBlockSourceIdentity(edge);
                piece.AddSubSegments(subEdges);
                piece.ApplyTrimmedGeometry(drawn);

                // Set after the trimmed geometry so the ends always match the first and last drawn
                // points.
                piece.StartPoint = drawn[0];
                piece.EndPoint = drawn[drawn.Count - 1];

                pieces.Add(piece);
            }

            return pieces;
        }

        /// <summary>
        /// A shape-sequence diagnostic: node and sub-edge counts of the kept edge and its pieces, in order.
        /// </summary>
        public static string Describe(EdgeWrapperBase kept, List<GeometryWrapperBase> pieces)
        {
            // For example "(kept 4n/3s, piece 3n/2s)" for a kept edge of 4 nodes and 3 sub-edges
            // plus one piece.
            List<string> shapes = new List<string> { "kept " + Shape(kept) };

            foreach (EdgeWrapperBase piece in pieces.OfType<EdgeWrapperBase>())
            {
                shapes.Add("piece " + Shape(piece));
            }

            return "(" + string.Join(", ", shapes) + ")";
        }

        private static string Shape(EdgeWrapperBase edge)
        {
            IPolySubEdgeContainer container = edge as IPolySubEdgeContainer;

            // A missing node list or a non-container edge counts as 0.
            return (edge.Nodes?.Count ?? 0) + "n/" + (container?.SubEdgeWrappers?.Count ?? 0) + "s";
        }
    }
}
