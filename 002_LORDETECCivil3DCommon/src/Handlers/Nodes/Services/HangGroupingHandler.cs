using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;
using Dtos;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
        /// Handles grouping of hang operations by naked node position and location.
        /// </summary>
        public class HangGroupingHandler
    {
        /// <summary>
        /// Groups hang operations by naked node position using proximity-based matching.
        /// </summary>
        /// <param name="allEdges">All edges to process</param>
        /// <returns>Dictionary of hang operations grouped by naked node position</returns>
        public Dictionary<string, List<(EdgeWrapperBase edge, OperationResult op)>> GroupHangsByNakedNode(List<EdgeWrapperBase> allEdges, CustomPoint3dComparer comparor)
        {
            // Keys are text, so nodes within tolerance are merged by scanning existing keys, not
            // by hashing.
            var hangsByNakedNode = new Dictionary<string, List<(EdgeWrapperBase edge, OperationResult op)>>();

            // Process all operations from all edges
            foreach (var (edge, operations) in allEdges
                .Where(edge => edge.Attributes.NodesResult.Value is List<OperationResult>)
                .Select(edge => (edge, operations: (List<OperationResult>)edge.Attributes.NodesResult.Value)))
            {
                // Only values of exactly PointDistanceError are grouped; other operations never
                // reach filtering.
                foreach (var operation in operations.Where(op => op.Value != null && op.Value.GetType() == typeof(PointDistanceError)))
                {
                    var error = (PointDistanceError)operation.Value!;

                    // Extract naked node position from error data
                    if (error.NakedNode != null && error.NakedNode.OriginalPosition != null)
                    {
                        // Use naked node position as the key
                        string nodeKey = GetNakedNodeKey(error.NakedNode.OriginalPosition, hangsByNakedNode, comparor);

                        // Initialize group if it doesn't exist
                        if (!hangsByNakedNode.ContainsKey(nodeKey))
                        {
                            // A new group starts only when no existing key lies within tolerance
                            // of this position.
                            hangsByNakedNode[nodeKey] = new List<(EdgeWrapperBase edge, OperationResult op)>();
                        }

                        // Add this operation to the appropriate naked node group
                        hangsByNakedNode[nodeKey].Add((edge, operation));
                    }
                    else
                    {
                        // Fallback: if naked node data is missing, group by hang point location
                        string locationKey = GetLocationKeyFromPoint(error.Point, hangsByNakedNode, comparor);

                        if (!hangsByNakedNode.ContainsKey(locationKey))
                        {
                            // Location groups use a separate LOC_ prefix, so they never merge with
                            // NODE_ groups at the same point.
                            hangsByNakedNode[locationKey] = new List<(EdgeWrapperBase edge, OperationResult op)>();
                        }

                        hangsByNakedNode[locationKey].Add((edge, operation));
                    }
                }
            }

            return hangsByNakedNode;
        }

        /// <summary>
        /// Gets the key for a naked node position.
        /// Since naked node is a unique property attribute, we use a consistent key format.
        /// </summary>
        private string GetNakedNodeKey(Point3dWrapper nodePosition, Dictionary<string, List<(EdgeWrapperBase edge, OperationResult op)>> hangsByNakedNode, CustomPoint3dComparer comparor)
        {
            // Use a special key prefix to identify naked node groups
            // This ensures they're treated separately from regular location groups
            string nodeKey = nodePosition != null
                ? FormattableString.Invariant($"NODE_{nodePosition.X:F6},{nodePosition.Y:F6},{nodePosition.Z:F6}")
                : System.Guid.NewGuid().ToString();

            // Check if a key with similar position exists (using proximity check for robustness)
            string? finalNodeMatch = null;
            // Each lookup scans all keys, making grouping quadratic in the number of distinct
            // nodes.
            foreach (string existingKey in hangsByNakedNode.Keys.Where(k => k.StartsWith("NODE_")))
            {
                // Extract position from key
                string[] parts = existingKey.Substring(5).Split(',');
                // Matching is against the rounded stored position, so the first-seen point anchors
                // the group and a chain of nearby points does not drift it.
                if (parts.Length == 3 && nodePosition != null)
                {
                    var existingPos = new Point3dWrapper(
                        double.Parse(parts[0], CultureInfo.InvariantCulture),
                        double.Parse(parts[1], CultureInfo.InvariantCulture),
                        double.Parse(parts[2], CultureInfo.InvariantCulture)
                    );

                    // Check if positions are within tolerance
                    if (comparor.Equals(existingPos, nodePosition))
                    {
                        // The first key within tolerance wins, even if a closer key appears later.
                        finalNodeMatch = existingKey;
                        break;
                    }
                }
            }

            // A null position gets a fresh GUID key, so it forms its own group and never matches
            // any other.
            return finalNodeMatch ?? nodeKey;
        }

        /// <summary>
        /// Gets the key for a location based on hang point (fallback when naked node data is missing).
        /// </summary>
        private string GetLocationKeyFromPoint(Point3dWrapper point, Dictionary<string, List<(EdgeWrapperBase edge, OperationResult op)>> hangsByNakedNode, CustomPoint3dComparer comparor)
        {
            // Use a different prefix for location-based groups
            string locationKey = point != null
                ? FormattableString.Invariant($"LOC_{point.X:F6},{point.Y:F6},{point.Z:F6}")
                : System.Guid.NewGuid().ToString();

            // Check if a location key already exists (using proximity check)
            string? finalLocationMatch = null;
            // Only LOC_ keys are scanned, so a point matching a NODE_ key still forms its own
            // location group.
            foreach (string existingKey in hangsByNakedNode.Keys.Where(k => k.StartsWith("LOC_")))
            {
                // Extract position from key
                string[] parts = existingKey.Substring(4).Split(',');
                // Substring(4) skips the four-character LOC_ prefix before splitting the
                // coordinates.
                if (parts.Length == 3 && point != null)
                {
                    var existingPos = new Point3dWrapper(
                        double.Parse(parts[0], CultureInfo.InvariantCulture),
                        double.Parse(parts[1], CultureInfo.InvariantCulture),
                        double.Parse(parts[2], CultureInfo.InvariantCulture)
                    );

                    // Check if positions are within tolerance
                    if (comparor.Equals(existingPos, point))
                    {
                        // The first key within tolerance wins.
                        finalLocationMatch = existingKey;
                        break;
                    }
                }
            }

            // A null point gets a fresh GUID key, so each such finding stands alone.
            return finalLocationMatch ?? locationKey;
        }
    }
}
