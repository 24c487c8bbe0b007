using System;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Helper class for validating intersections at hang nodes
    /// </summary>
    public class HangIntersectionHelper
    {
        /// <summary>
        /// Validates if an edge has valid intersections at a specific naked node
        /// </summary>
        /// <param name="edgeWrapper">The edge to validate</param>
        /// <param name="nakedNode">The naked node to check</param>
        /// <param name="comparor">Point comparator for proximity checks</param>
        /// <returns>True if there are valid intersections, false otherwise</returns>
        public bool HasValidIntersectionAtNode(EdgeWrapperBase edgeWrapper, NodeWrapper nakedNode, CustomPoint3dComparer comparor)
        {
            // The comparer is not used here. The result depends only on the node and the edge.
            return global::Dtos.LotLineHangChecker.CheckElementsIntersectionsAtNode(nakedNode, edgeWrapper);
        }
        
        /// <summary>
        /// Validates if an edge has valid intersections at both of its end points
        /// </summary>
        /// <param name="edgeWrapper">The edge to validate</param>
        /// <param name="comparor">Point comparator</param>
        /// <returns>True if both ends have valid intersections, false otherwise</returns>
        public bool HasValidIntersectionAtBothEnds(EdgeWrapperBase edgeWrapper, CustomPoint3dComparer comparor)
        {
            if (edgeWrapper == null || comparor == null)
                return false;
                
            // Both ends need a position, or the edge fails outright instead of being checked at
            // one end only.
            NodeWrapper startNode = edgeWrapper.StartNode;
            NodeWrapper endNode = edgeWrapper.EndNode;
            
            if (startNode == null || startNode.OriginalPosition == null || 
                endNode == null || endNode.OriginalPosition == null)
                return false;
                
            // Check validity at start node
            bool hasValidAtStart = HasValidIntersectionAtNode(edgeWrapper, startNode, comparor);
            
            // Check validity at end node
            bool hasValidAtEnd = HasValidIntersectionAtNode(edgeWrapper, endNode, comparor);
            
            // Return true only if both ends have valid intersections
            return hasValidAtStart && hasValidAtEnd;
        }

        /// <summary>
        /// Gets the distance of RW intersection at a specific node, 0 if coincident, otherwise returns null
        /// </summary>
        public double? GetRwIntersectionDistanceAtNode(EdgeWrapperBase edgeWrapper, NodeWrapper nakedNode, CustomPoint3dComparer comparor)
        {
            // Null means no usable intersection. Zero means the intersection lies on the node in
            // plan.
            if (edgeWrapper == null || nakedNode?.OriginalPosition == null)
                return null;

            // Ensure we're working with the parent edge to access extension info
            EdgeWrapperBase parentEdge = edgeWrapper.Parent ?? edgeWrapper;

            // Early exit if no extension info exists
            if (parentEdge.RightOfWaysExtensionInfo == null && 
                parentEdge.SidewalkExtensionInfo == null && 
                parentEdge.CurbExtensionInfo == null &&
                parentEdge.EdgeOfPavementExtensionInfo == null &&
                parentEdge.PropertyLineExtensionInfo == null &&
                parentEdge.PondTopOfBankExtensionInfo == null &&
                parentEdge.LimitOfGradeExtensionInfo == null &&
                parentEdge.LimitOfExclusionExtensionInfo == null &&
                parentEdge.BasinExtensionInfo == null)
                return null;

            // Determine which end of the edge this node represents
            bool isStartNode = parentEdge.StartNode != null && parentEdge.StartNode.OriginalPosition != null 
                              && comparor.Equals(parentEdge.StartNode.OriginalPosition, nakedNode.OriginalPosition);
            // The comparer decides end matching, while coincidence below uses its own plan-only
            // tolerance. The two tests can disagree.
            bool isEndNode = parentEdge.EndNode != null && parentEdge.EndNode.OriginalPosition != null 
                            && comparor.Equals(parentEdge.EndNode.OriginalPosition, nakedNode.OriginalPosition);

            // Twice the global point tolerance, so an intersection counts as coincident or near
            // within that band. For example, a tolerance of 0.001 gives a band of 0.002 on each
            // plan axis.
            double positionTolerance = DocumentManager.GlobalEqualPointTolerance * 2;

            // Helper function to get distance from specific extension info index
            double? GetDistanceFromIndex(System.Collections.Generic.List<ExtensionInfo> extensionInfoList, int? specificIndex = null)
            {
                if (extensionInfoList == null) return null;

                ExtensionInfo extInfo;
                
                if (specificIndex.HasValue)
                {
                    // Get specific extension info by index
                    if (extensionInfoList.Count <= specificIndex.Value) return null;
                    extInfo = extensionInfoList[specificIndex.Value];
                    
                    // Check validity and distance for specific index
                    if (extInfo == null || !extInfo.IsValid || extInfo.ClosestIntersection == null)
                        return null;
                    // Check if this is a coincident intersection (plan distance zero) 
                    if (IsPlanCoincidentWithNode(extInfo, nakedNode, positionTolerance))
                    {
                        // A coincident hit wins before any distance test, even if ClosestDistance
                        // exceeds the tolerance, because the plan position already matches the
                        // node.
                        return 0.0; // Return 0 for coincident intersections
                    }
                    // For non-coincident intersections of any type other than EndPoint, check distance tolerance
                    if (extInfo.PointType != PointType.EndPoint && 
                        extInfo.ClosestDistance > positionTolerance)
                        return null;

                    // Regular valid distance
                    if (extInfo.ClosestDistance <= positionTolerance)
                    {
                        // Here the distance is within tolerance, whatever the point type. An
                        // EndPoint farther than tolerance falls through to return null.
                        return extInfo.ClosestDistance;
                    }
                }
                else
                {
                    // Find first valid extension info with small distance OR coincident intersection (preserves backward compatibility)
                    var validExtInfo = extensionInfoList.FirstOrDefault(extInfo => 
                        extInfo != null && 
                        extInfo.IsValid && 
                        extInfo.ClosestIntersection != null && 
                        (IsPlanCoincidentWithNode(extInfo, nakedNode, positionTolerance) || 
                         ((extInfo.PointType == PointType.EndPoint || extInfo.ClosestDistance <= positionTolerance) && 
                          extInfo.ClosestDistance <= positionTolerance)));
                    
                    // Without a qualifying entry this list gives null, and the caller moves on to
                    // the next extension type.
                    if (validExtInfo == null) return null;
                    
                    // Check if this is a coincident intersection
                    return IsPlanCoincidentWithNode(validExtInfo, nakedNode, positionTolerance) ? 0.0 : validExtInfo.ClosestDistance;
                }
                
                // Reached only for an EndPoint entry whose ClosestDistance exceeds the tolerance
                // and which is not coincident.
                return null;
            }

            // Get distance based on node position
            if (!isStartNode && !isEndNode)
            {
                // Node doesn't match either end exactly, use generic approach
                var distance = GetDistanceFromIndex(parentEdge.RightOfWaysExtensionInfo);
                // When the node matches neither end, each list is scanned in full and the first
                // type with a hit wins. Right-of-way comes first, basin last.
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.SidewalkExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.CurbExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.EdgeOfPavementExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.PropertyLineExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.PondTopOfBankExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.LimitOfGradeExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.LimitOfExclusionExtensionInfo);
                if (distance.HasValue) return distance;
                distance = GetDistanceFromIndex(parentEdge.BasinExtensionInfo);
                return distance;
            }
            else
            {
                // Node matches a specific end, use the extension info at that end's index
                int specificIndex = isStartNode ? 0 : 1;
                
                // Try specific index for each extension type in order
                var rwDistance = GetDistanceFromIndex(parentEdge.RightOfWaysExtensionInfo, specificIndex);
                // Same priority order as the generic branch. Reordering these checks changes which
                // line type's distance is reported.
                if (rwDistance.HasValue) return rwDistance;
                var sidewalkDistance = GetDistanceFromIndex(parentEdge.SidewalkExtensionInfo, specificIndex);
                if (sidewalkDistance.HasValue) return sidewalkDistance;
                var curbDistance = GetDistanceFromIndex(parentEdge.CurbExtensionInfo, specificIndex);
                if (curbDistance.HasValue) return curbDistance;
                var edgeOfPavementDistance = GetDistanceFromIndex(parentEdge.EdgeOfPavementExtensionInfo, specificIndex);
                if (edgeOfPavementDistance.HasValue) return edgeOfPavementDistance;
                var propertyLineDistance = GetDistanceFromIndex(parentEdge.PropertyLineExtensionInfo, specificIndex);
                if (propertyLineDistance.HasValue) return propertyLineDistance;
                var pondTopOfBankDistance = GetDistanceFromIndex(parentEdge.PondTopOfBankExtensionInfo, specificIndex);
                if (pondTopOfBankDistance.HasValue) return pondTopOfBankDistance;
                var limitOfGradeDistance = GetDistanceFromIndex(parentEdge.LimitOfGradeExtensionInfo, specificIndex);
                if (limitOfGradeDistance.HasValue) return limitOfGradeDistance;
                var limitOfExclusionDistance = GetDistanceFromIndex(parentEdge.LimitOfExclusionExtensionInfo, specificIndex);
                if (limitOfExclusionDistance.HasValue) return limitOfExclusionDistance;
                var basinDistance = GetDistanceFromIndex(parentEdge.BasinExtensionInfo, specificIndex);
                return basinDistance;
            }
        }

        /// <summary>
        /// Checks if an extension info intersection is coincident with a node (for start/end nodes)
        /// </summary>
        private static bool IsPlanCoincidentWithNode(ExtensionInfo extensionInfo, NodeWrapper nakedNode, double tolerance)
        {
            // Missing positions count as not coincident rather than throwing.
            if (extensionInfo?.ClosestIntersection?.OriginalPosition == null || nakedNode?.OriginalPosition == null)
                return false;

            var intersectionPoint = extensionInfo.ClosestIntersection.OriginalPosition;
            var nodePoint = nakedNode.OriginalPosition;

            // Check planar coincidence (X, Y only, ignore Z)
            return Math.Abs(intersectionPoint.X - nodePoint.X) <= tolerance &&
                   Math.Abs(intersectionPoint.Y - nodePoint.Y) <= tolerance;
        }
    }
}
