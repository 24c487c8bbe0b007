/*
 * Finds, from a node, a neighbour reached through one of its adjacent edges that is naked and lies
 * within a maximum distance of the node. Distances are measured in 3D between the two nodes'
 * original positions. The edge-returning variant first restricts the search to edges matching a
 * given curve handle and falls back to any qualifying edge, so a match on the named curve wins
 * over the others.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;

namespace Utils.NodeUtils
{
    internal class Naked
    {
        /// <summary>
        /// Finds the first adjacent node that is naked (has only one neighbor) for a given node.
        /// </summary>
        /// <param name="node">The node to check.</param>
        /// <param name="maxExtension">The maximum extension length.</param>
        internal static NodeWrapper FindNakedAdjacentNodes(string edgeHandleId, NodeWrapper node, double maxExtension)
        {
            // HasHasOppositeNode filters first so GetOppositeNode is only called on edges that
            // have an opposite node. Edges stay in AdjacentEdges order, so the first qualifying
            // one decides the result; when none qualifies, FirstOrDefault yields null.
            return node.AdjacentEdges
                .Where(ad => ad.HasHasOppositeNode(node))
                .ToList().FindAll(ad => 
                    ad.GetOppositeNode(node).IsNaked
                    &&
                    new Point3d(ad.GetOppositeNode(node).OriginalPosition.Origin.X, ad.GetOppositeNode(node).OriginalPosition.Origin.Y, ad.GetOppositeNode(node).OriginalPosition.Origin.Z).DistanceTo(new Point3d(node.OriginalPosition.Origin.X, node.OriginalPosition.Origin.Y, node.OriginalPosition.Origin.Z)) <= maxExtension
                    ).Select(ad => ad.GetOppositeNode(node))
                    .FirstOrDefault();
        }

        /// <summary>
        /// Returns the neighbour together with the edge that reached it, so callers can act on that
        /// edge; both items are null when neither the preferred nor the fallback pass finds a
        /// match.
        /// </summary>
        internal static (NodeWrapper other, EdgeWrapperBase edge) FindNakedAdjacentNodesWithEdge(string edgeHandleId, NodeWrapper node, double maxExtension)
        {
            // Prefer the corresponding edge that defines the current NodeMatch.
            var preferred = node.AdjacentEdges
                .Where(ad => ad.HasHasOppositeNode(node) && IsSameCurve(ad, edgeHandleId))
                .ToList().FindAll(ad =>
                    ad.GetOppositeNode(node).IsNaked
                    &&
                    new Point3d(ad.GetOppositeNode(node).OriginalPosition.Origin.X, ad.GetOppositeNode(node).OriginalPosition.Origin.Y, ad.GetOppositeNode(node).OriginalPosition.Origin.Z).DistanceTo(new Point3d(node.OriginalPosition.Origin.X, node.OriginalPosition.Origin.Y, node.OriginalPosition.Origin.Z)) <= maxExtension
                ).FirstOrDefault();

            if (preferred != null)
                return (preferred.GetOppositeNode(node), preferred);

            // Fallback: any edge whose other end is naked within tolerance.
            var fallback = node.AdjacentEdges
                .Where(ad => ad.HasHasOppositeNode(node))
                .ToList().FindAll(ad =>
                    ad.GetOppositeNode(node).IsNaked
                    &&
                    new Point3d(ad.GetOppositeNode(node).OriginalPosition.Origin.X, ad.GetOppositeNode(node).OriginalPosition.Origin.Y, ad.GetOppositeNode(node).OriginalPosition.Origin.Z).DistanceTo(new Point3d(node.OriginalPosition.Origin.X, node.OriginalPosition.Origin.Y, node.OriginalPosition.Origin.Z)) <= maxExtension
                ).FirstOrDefault();

            if (fallback == null)
                return (null, null);

            return (fallback.GetOppositeNode(node), fallback);
        }

        /// <summary>
        /// Compares case-insensitively, first against the wrapper's HandleId string and then
        /// against the hex text of the ObjectId handle, which is read only when the ObjectId is
        /// valid and not null. An empty or null handle never matches, so an empty edgeHandleId
        /// always leaves the preferred pass empty and falls through to the fallback pass.
        /// </summary>
        private static bool IsSameCurve(EdgeWrapperBase edge, string curveHandleHex)
        {
            if (edge == null || string.IsNullOrEmpty(curveHandleHex)) return false;
            // Prefer the wrapper's parsed handle when available.
            if (string.Equals(edge.HandleId, curveHandleHex, StringComparison.OrdinalIgnoreCase))
                return true;
            // Fallback to ObjectId.Handle to Hex representation.
            if (edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
                return string.Equals(edge.ObjectId.Handle.ToString(), curveHandleHex, StringComparison.OrdinalIgnoreCase);
            return false;
        }
    }
}
