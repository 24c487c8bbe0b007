using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using PointDistanceError = Dtos.PointDistanceError;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Main handler class that applies priority rules for hang preservation decisions.
    /// Uses helper classes to keep the code DRY and maintainable.
    /// </summary>
    public class HangPriorityRulesHandler
    {
        // Maintain state during rule processing (not static)
        private readonly HangAnalysisHelper _helper;
        private readonly HangIntersectionHelper _intersectionHelper;

        public HangPriorityRulesHandler()
        {
            _helper = new HangAnalysisHelper();
            _intersectionHelper = new HangIntersectionHelper();
        }

        /// <summary>
        /// Applies priority rules to determine which hangs should be preserved or invalidated.
        /// </summary>
        public void ApplyPriorityRules(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
        {
            // Points are compared through this comparer with the global point tolerance, so two
            // hangs count as meeting at one node when their points fall within that tolerance
            // rather than only when they are exactly equal.
            var comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            // Remember whether any LL hangs existed before filtering
            var hadLLUnderhangsOrLLOverhangs = categorizedHangs.llOverhangs.Any() || categorizedHangs.llUnderhangs.Any();
            
            // STEP 2: Content Filter (Rule 2a) - remove hangs whose intersection at the naked node is closer than the hang distance
            categorizedHangs = ApplyRule2a(categorizedHangs, comparor);

            // STEP 3: Pairing/Direction Filter (Rule 1b) - remove LL underhangs matching an overhang in direction and side (start/end check using hang center)
            // Only apply Rule 1b if there are overhangs (LL or RW) to compare with
            if (categorizedHangs.llUnderhangs.Any())
            {
                // Check if there are any overhangs (LL overhangs or RW overhangs)
                if (categorizedHangs.llOverhangs.Any() || categorizedHangs.rwOverhangs.Any())
                {
                    categorizedHangs = ApplyRule1b(categorizedHangs, comparor);
                }
            }

            // STEP 4: Smallest Hang Filter (Rule 0a) - remove the longer of LL overhangs and RW underhangs sharing a naked node
            if (categorizedHangs.llOverhangs.Any() && categorizedHangs.rwUnderhangs.Any())
            {
                // Rule 0a hands back its result only when at least one pair was decided; when it
                // reports no decision the original categories stay in use unchanged.
                var (shouldContinue, updatedHangs) = ApplyRule0a(categorizedHangs, comparor);
                if (shouldContinue)
                {
                    categorizedHangs = updatedHangs;
                }
            }

            // STEP 5: Stop Case (Rule 1) - match LL overhangs and LL underhangs at shared nodes
            if (categorizedHangs.llOverhangs.Any() && categorizedHangs.llUnderhangs.Any())
            {
                // Rule 1 adds every category to validHangs itself, so returning here keeps the
                // final output from adding the same hangs a second time.
                ApplyRule1(categorizedHangs, validHangs, comparor);
                return;
            }

            // STEP 6: Rule 2 - remove RW underhangs with valid intersections at their naked nodes
            if (categorizedHangs.rwUnderhangs.Any())
            {
                categorizedHangs = ApplyRule2(categorizedHangs, comparor);
            }

            // STEP 7: Hang Center Containment Check (Rule 3) - only when LL hangs existed initially
            if (hadLLUnderhangsOrLLOverhangs && categorizedHangs.rwUnderhangs.Any())
            {
                // Rule 3 also adds all four categories itself, so the later fallback, Rule 0 and
                // final output must not run after it.
                ApplyRule3(categorizedHangs, validHangs, comparor);
                return;
            }

            // STEP 8: Fallback - if only RW hangs exist (no LL hangs initially), add them
            if ((categorizedHangs.rwOverhangs.Any() || categorizedHangs.rwUnderhangs.Any()) && !hadLLUnderhangsOrLLOverhangs)
            {
                _helper.AddHangsToValid(categorizedHangs.rwOverhangs, validHangs);
                _helper.AddHangsToValid(categorizedHangs.rwUnderhangs, validHangs);
                return;
            }

            // STEP 9: Hang Center Exact Match Filter (Rule 0) - when RW overhang centers match LL hang centers
            if (categorizedHangs.rwOverhangs.Any() && (categorizedHangs.llOverhangs.Any() || categorizedHangs.llUnderhangs.Any()))
            {
                var ooRwOverhangCenterPoints = _helper.GetCenterPointsFromHangs(categorizedHangs.rwOverhangs);

                var ooHangs = categorizedHangs.llOverhangs
                    .Concat(categorizedHangs.llUnderhangs)
                    .ToList();

                var llCenterPoints = _helper.GetCenterPointsFromHangs(ooHangs);

                // Rule 0 runs only when at least one RW overhang center lies within tolerance of
                // an LL hang center; otherwise every remaining hang falls through to the final
                // output.
                if (ooRwOverhangCenterPoints.Any(rwCenter => llCenterPoints.Any(llCenter => comparor.Equals(rwCenter, llCenter))))
                {
                    ApplyRule0(categorizedHangs, validHangs, comparor);
                    return;
                }
            }

            // Final Output - add remaining hangs to valid
            _helper.AddHangsToValid(categorizedHangs.llOverhangs, validHangs);
            _helper.AddHangsToValid(categorizedHangs.llUnderhangs, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwOverhangs, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwUnderhangs, validHangs);
        }

        /// <summary>
        /// Rule 0: Hang Center Exact Match Filter
        /// </summary>
        private void ApplyRule0(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            var rwOverhangCenterPoints = _helper.GetCenterPointsFromHangs(categorizedHangs.rwOverhangs);

            // Apply filtering logic - remove hangs that match center points
            var llOverhangs = categorizedHangs.llOverhangs
                .Where(llOverhang =>
                {
                    if (llOverhang.OperationResult.Value is PointDistanceError llPointDistanceError)
                    {
                        // The center is the error point when it is set and the naked node position
                        // otherwise, so a hang with neither is never matched by center.
                        var llCenter = llPointDistanceError.Point ?? llPointDistanceError.NakedNode?.OriginalPosition;
                        // An LL overhang whose center coincides with any RW overhang center is
                        // dropped, which leaves the RW overhang to report that location.
                        if (llCenter != null && rwOverhangCenterPoints.Any(rwCenter => comparor.Equals(rwCenter, llCenter)))
                        {
                            return false;
                        }

                        // Remove hang if there is a valid intersection at its naked node
                        if (llPointDistanceError.NakedNode != null &&
                            llPointDistanceError.NakedNode.OriginalPosition != null &&
                            _intersectionHelper.HasValidIntersectionAtNode(
                                llOverhang.Edge,
                                llPointDistanceError.NakedNode,
                                comparor))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            var rwOverhangs = categorizedHangs.rwOverhangs
                .Where(rwOverhang =>
                {
                    // RW overhangs are checked only for an intersection at their own naked node
                    // and are never compared by center, so a center match cannot remove an RW
                    // overhang.
                    if (rwOverhang.OperationResult.Value is PointDistanceError rwPointDistanceError)
                    {
                        if (rwPointDistanceError.NakedNode != null &&
                            rwPointDistanceError.NakedNode.OriginalPosition != null &&
                            _intersectionHelper.HasValidIntersectionAtNode(
                                rwOverhang.Edge,
                                rwPointDistanceError.NakedNode,
                                comparor))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            var llUnderhangs = categorizedHangs.llUnderhangs
                .Where(llUnderhang =>
                {
                    if (llUnderhang.OperationResult.Value is PointDistanceError llPointDistanceError)
                    {
                        var llCenter = llPointDistanceError.Point ?? llPointDistanceError.NakedNode?.OriginalPosition;
                        // LL underhangs are removed by center match only; unlike LL overhangs,
                        // they get no intersection check here.
                        if (llCenter != null && rwOverhangCenterPoints.Any(rwCenter => comparor.Equals(rwCenter, llCenter)))
                        {
                            return false;
                        }
                    }
                    return true;
                })
                .ToList();

            // Add hangs to valid dictionary
            _helper.AddHangsToValid(rwOverhangs, validHangs);
            _helper.AddHangsToValid(llOverhangs, validHangs);
            _helper.AddHangsToValid(llUnderhangs, validHangs);
            // RW underhangs pass through Rule 0 unfiltered.
            _helper.AddHangsToValid(categorizedHangs.rwUnderhangs, validHangs);
        }

        /// <summary>
        /// Rule 0a: Smallest Hang Filter with Naked Node Distance consideration
        /// </summary>
        private (bool Continue, (
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs
        ) Categorized) ApplyRule0a(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // This stays false until at least one pair at a shared node is actually decided; two
            // hangs of equal length at the same node decide nothing.
            bool stillHasHangsOppositeDirection = false;
            var ooHangsToRemove = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();
            var rwHangsToRemove = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();

            foreach (var llOverhang in categorizedHangs.llOverhangs.Where(x =>
                x.OperationResult.Value is PointDistanceError &&
                ((PointDistanceError)x.OperationResult.Value).NakedNode != null &&
                ((PointDistanceError)x.OperationResult.Value).NakedNode.OriginalPosition != null))
            {
                var llPointDistanceError = (PointDistanceError)llOverhang.OperationResult.Value;
                var overhangNodePoint = llPointDistanceError.NakedNode.OriginalPosition;
                var llHangDistance = llPointDistanceError.Distance;

                // The ToList copy is taken before the loop runs, and removals are only collected
                // into the sets, so the lists are never changed while they are being iterated.
                foreach (var rwUnderhang in categorizedHangs.rwUnderhangs
                    .Where(x => x.OperationResult.Value is PointDistanceError rwHang &&
                               rwHang.NakedNode != null &&
                               rwHang.NakedNode.OriginalPosition != null &&
                               comparor.Equals(rwHang.NakedNode.OriginalPosition, overhangNodePoint))
                    .ToList())
                {
                    var rwPointDistanceError = (PointDistanceError)rwUnderhang.OperationResult.Value;
                    var rwHangDistance = rwPointDistanceError.Distance;

                    // Check if there's an intersection at the naked node point with both rw and ll edges
                    if (_intersectionHelper.HasValidIntersectionAtNode(
                        llOverhang.Edge, 
                        llPointDistanceError.NakedNode, 
                        comparor))
                    {
                        ooHangsToRemove.Add(llOverhang);
                        stillHasHangsOppositeDirection = true;
                        continue;
                    }

                    // Regular distance comparison
                    if (rwHangDistance > llHangDistance)
                    {
                        rwHangsToRemove.Add(rwUnderhang);
                        stillHasHangsOppositeDirection = true;
                    }
                    else if (llHangDistance > rwHangDistance)
                    {
                        ooHangsToRemove.Add(llOverhang);
                        stillHasHangsOppositeDirection = true;
                    }
                }
            }

            if (!stillHasHangsOppositeDirection)
            {
                // The false result tells the caller to keep its current categories.
                return (false, categorizedHangs);
            }

            // Filter out hangs
            var llOverhangsFiltered = categorizedHangs.llOverhangs
                .Except(ooHangsToRemove)
                .ToList();

            var rwUnderhangsFiltered = categorizedHangs.rwUnderhangs
                .Except(rwHangsToRemove)
                .ToList();

            // Only LL overhangs and RW underhangs can shrink here; LL underhangs and RW overhangs
            // are passed through as given.
            return (true, (
                llOverhangs: llOverhangsFiltered,
                llUnderhangs: categorizedHangs.llUnderhangs,
                rwOverhangs: categorizedHangs.rwOverhangs,
                rwUnderhangs: rwUnderhangsFiltered
            ));
        }

        /// <summary>
        /// Rule 1: Stop Case - matching nodes
        /// </summary>
        private void ApplyRule1(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            // Both copies are made so removals can be collected and applied after the loops
            // without touching the caller's lists.
            var llOverhangsFiltered = new List<(EdgeWrapperBase Edge, OperationResult OperationResult)>(categorizedHangs.llOverhangs);
            var llUnderhangsFiltered = new List<(EdgeWrapperBase Edge, OperationResult OperationResult)>(categorizedHangs.llUnderhangs);
            var llOverhangsToRemove = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();
            var llUnderhangsToRemove = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();

            foreach (var llUnderhang in llUnderhangsFiltered
                .Where(x => x.OperationResult.Value is PointDistanceError underhangPointDistanceError &&
                           underhangPointDistanceError.NakedNode != null &&
                           underhangPointDistanceError.NakedNode.OriginalPosition != null))
            {
                var underhangPointDistanceError = (PointDistanceError)llUnderhang.OperationResult.Value;
                var underhangNodePoint = underhangPointDistanceError.NakedNode.OriginalPosition;

                foreach (var llOverhang in llOverhangsFiltered
                    .Where(x => x.OperationResult.Value is PointDistanceError llPointDistanceError &&
                               llPointDistanceError.NakedNode != null &&
                               llPointDistanceError.NakedNode.OriginalPosition != null &&
                               comparor.Equals(llPointDistanceError.NakedNode.OriginalPosition, underhangNodePoint))
                    .ToList())
                {
                    var llPointDistanceError = (PointDistanceError)llOverhang.OperationResult.Value;

                    // Check if there's an intersection at the naked node point with both rw and ll edges
                    if (_intersectionHelper.HasValidIntersectionAtNode(
                        llOverhang.Edge, 
                        llPointDistanceError.NakedNode, 
                        comparor))
                    {
                        llOverhangsToRemove.Add(llOverhang);
                        continue;
                    }

                    // Regular distance comparison
                    var overhangDistance = llPointDistanceError.Distance;
                    var underhangDistance = underhangPointDistanceError.Distance;

                    // The longer of the paired hangs is removed. With an underhang of 0.9 and an
                    // overhang of 0.3, the underhang goes; with equal lengths, both stay.
                    if (underhangDistance > overhangDistance)
                    {
                        llUnderhangsToRemove.Add(llUnderhang);
                        // Once the underhang is marked, later overhangs at the same node can still
                        // mark themselves, because distances are compared pair by pair.
                        continue;
                    }

                    if (overhangDistance > underhangDistance)
                    {
                        llOverhangsToRemove.Add(llOverhang);
                    }
                }
            }

            // Filter out hangs
            llOverhangsFiltered = llOverhangsFiltered.Except(llOverhangsToRemove).ToList();
            llUnderhangsFiltered = llUnderhangsFiltered.Except(llUnderhangsToRemove).ToList();

            // Add to valid hangs
            _helper.AddHangsToValid(llOverhangsFiltered, validHangs);
            _helper.AddHangsToValid(llUnderhangsFiltered, validHangs);
            // RW hangs have had no Rule 1 filtering applied, but they are still reported because
            // this call ends processing.
            _helper.AddHangsToValid(categorizedHangs.rwOverhangs, validHangs);
            _helper.AddHangsToValid(categorizedHangs.rwUnderhangs, validHangs);
        }

        /// <summary>
        /// Rule 2a: Content Filter
        /// </summary>
        private (
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs
        ) ApplyRule2a(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            var llHangSetPointDistanceError = categorizedHangs.llUnderhangs.Where(llUnderhang =>
            {
                if (llUnderhang.OperationResult.Value is PointDistanceError llHang &&
                    llHang.NakedNode != null &&
                    llHang.NakedNode.OriginalPosition != null)
                {
                    // Get the intersection distance at the naked node
                    var rwIntersectionDistance = _intersectionHelper.GetRwIntersectionDistanceAtNode(
                        llUnderhang.Edge,
                        llHang.NakedNode,
                        comparor);
                    
                    // Remove the hang if the intersection is closer than the hang distance
                    if (rwIntersectionDistance.HasValue && rwIntersectionDistance.Value < llHang.Distance)
                    {
                        return false;
                    }
                }
                return true;
            }).ToList();

            // RW underhangs are tested with the same RW intersection distance as LL underhangs,
            // and overhangs are never filtered by this rule.
            var rwHangSetPointDistanceError = categorizedHangs.rwUnderhangs.Where(rwUnderhang =>
            {
                if (rwUnderhang.OperationResult.Value is PointDistanceError rwHang &&
                    rwHang.NakedNode != null &&
                    rwHang.NakedNode.OriginalPosition != null)
                {
                    // Get the intersection distance at the naked node
                    var intersectionDistance = _intersectionHelper.GetRwIntersectionDistanceAtNode(
                        rwUnderhang.Edge,
                        rwHang.NakedNode,
                        comparor);
                    
                    // Remove the hang if the intersection is closer than the hang distance
                    if (intersectionDistance.HasValue && intersectionDistance.Value < rwHang.Distance)
                    {
                        return false;
                    }
                }
                return true;
            }).ToList();

            // Check if filtering removed any items (if no items were filtered out, everything stayed the same)
            if (llHangSetPointDistanceError.Count != categorizedHangs.llUnderhangs.Count ||
                rwHangSetPointDistanceError.Count != categorizedHangs.rwUnderhangs.Count)
            {
                return (
                    llOverhangs: categorizedHangs.llOverhangs,
                    llUnderhangs: llHangSetPointDistanceError,
                    rwOverhangs: categorizedHangs.rwOverhangs,
                    rwUnderhangs: rwHangSetPointDistanceError
                );
            }

            return categorizedHangs;
        }

        /// <summary>
        /// Helper to determine if a hang center point is closer to the start or end of the edge
        /// </summary>
        private static bool IsHangCenterNearStart(EdgeWrapperBase edge, Point3dWrapper center)
        {
            if (edge.StartPoint == null || edge.EndPoint == null || center == null)
                return true; // Default to true if we can't determine
            
            var centerAcad = center.GetAutocadPoint3d();
            var distanceToStart = centerAcad.DistanceTo(edge.StartPoint.GetAutocadPoint3d());
            var distanceToEnd = centerAcad.DistanceTo(edge.EndPoint.GetAutocadPoint3d());
            
            // Return true if closer to start, false if closer to end
            return distanceToStart <= distanceToEnd;
        }
        
        /// <summary>
        /// Rule 1b: Filter LL underhangs that match an overhang by direction
        /// Removes underhangs when an overhang at its center point has the same tangent direction
        /// and its hang center is on the same side (near start or near end) of its edge
        /// </summary>
        private (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs)
            ApplyRule1b(
                (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
                 List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
                 List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
                 List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
                CustomPoint3dComparer comparor)
        {
            // Get all overhangs (both ll and rw) for comparison
            var allOverhangs = categorizedHangs.llOverhangs.Concat(categorizedHangs.rwOverhangs).ToList();

            // Filter underhangs: remove those that have matching overhangs with same direction AND same start/end position
            var filteredUnderhangs = categorizedHangs.llUnderhangs.Where(llUnderhang =>
            {
                if (llUnderhang.OperationResult.Value is PointDistanceError llPointDistanceError)
                {
                    var llCenterPoint = llPointDistanceError.Point ?? llPointDistanceError.NakedNode?.OriginalPosition;
                    
                    if (llCenterPoint == null)
                        return true; // Keep if no center point available
                    
                    // Get tangent direction for underhang at its center point
                    var underhangDirection = _helper.GetTangentDirectionAtCenter(llUnderhang.Edge, llCenterPoint);
                    
                    // Without a tangent no comparison is possible, so the underhang is kept rather
                    // than removed.
                    if (!underhangDirection.HasValue)
                        return true; // Keep if tangent cannot be determined
                    
                    // Determine if underhang center is closer to start or end of edge
                    var underhangNearStart = IsHangCenterNearStart(llUnderhang.Edge, llCenterPoint);
                    
                    // Check if any overhang has the same tangent direction AND same start/end position
                    var hasMatchingOverhang = allOverhangs.Any(overhang =>
                    {
                        if (overhang.OperationResult.Value is PointDistanceError overhangPointDistanceError)
                        {
                            var overhangCenterPoint = overhangPointDistanceError.Point ?? overhangPointDistanceError.NakedNode?.OriginalPosition;
                            
                            if (overhangCenterPoint == null)
                                return false;
                            
                            // Get tangent direction for overhang at its center point
                            var overhangDirection = _helper.GetTangentDirectionAtCenter(overhang.Edge, overhangCenterPoint);
                            
                            // Directions within 10 degrees (cosine threshold)
                            if (!HangAnalysisHelper.AreDirectionsSame(underhangDirection, overhangDirection, 0.984807753012208))
                                return false;
                            
                            // Also check if overhang center is on the same side (near start or near end)
                            var overhangNearStart = IsHangCenterNearStart(overhang.Edge, overhangCenterPoint);
                            // Matching direction alone is not enough; both hangs must also lie
                            // toward the same end of their own edges.
                            if (underhangNearStart != overhangNearStart)
                                return false;
                            
                            return true;
                        }
                        return false;
                    });
                    
                    return !hasMatchingOverhang;
                }
                return true;
            }).ToList();

            // Only return filtered list if it actually removed something
            if (filteredUnderhangs.Count != categorizedHangs.llUnderhangs.Count)
            {
                return (
                    llOverhangs: categorizedHangs.llOverhangs,
                    llUnderhangs: filteredUnderhangs,
                    rwOverhangs: categorizedHangs.rwOverhangs,
                    rwUnderhangs: categorizedHangs.rwUnderhangs
                );
            }

            return categorizedHangs;
        }

        
        /// <summary>
        /// Rule 2: Remove RW underhangs that have a valid intersection at their naked node.
        /// </summary>
        private (
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
            List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs
        ) ApplyRule2(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            CustomPoint3dComparer comparor)
        {
            // Find rw underhangs that have valid intersections
            var rwHangSetPointDistanceError = categorizedHangs.rwUnderhangs.Where(rwUnderhang =>
            {
                // Hangs without a usable naked node return false here, so they are never removed
                // by Rule 2.
                if (rwUnderhang.OperationResult.Value is PointDistanceError rwHang &&
                    rwHang.NakedNode != null &&
                    rwHang.NakedNode.OriginalPosition != null)
                {
                    return _intersectionHelper.HasValidIntersectionAtNode(
                        rwUnderhang.Edge,
                        rwHang.NakedNode,
                        comparor);
                }
                return false;
            }).ToHashSet();

            // Remove those rw underhangs from the rw underhangs list
            var rwHangsToAdd = categorizedHangs.rwUnderhangs.Except(rwHangSetPointDistanceError).ToList();

            // Only return updated list if there are items to change
            if (rwHangsToAdd.Count != categorizedHangs.rwUnderhangs.Count)
            {
                return (
                    llOverhangs: categorizedHangs.llOverhangs,
                    llUnderhangs: categorizedHangs.llUnderhangs,
                    rwOverhangs: categorizedHangs.rwOverhangs,
                    rwUnderhangs: rwHangsToAdd
                );
            }

            return categorizedHangs;
        }

        /// <summary>
        /// Rule 3: Hang Center Containment Check
        /// </summary>
        private void ApplyRule3(
            (List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> llUnderhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwOverhangs,
             List<(EdgeWrapperBase Edge, OperationResult OperationResult)> rwUnderhangs) categorizedHangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs,
            CustomPoint3dComparer comparor)
        {
            var llOverhangsFiltered = new List<(EdgeWrapperBase Edge, OperationResult OperationResult)>(categorizedHangs.llOverhangs);
            var llUnderhangsFiltered = new List<(EdgeWrapperBase Edge, OperationResult OperationResult)>(categorizedHangs.llUnderhangs);
            var rwUnderhangsFiltered = new List<(EdgeWrapperBase Edge, OperationResult OperationResult)>(categorizedHangs.rwUnderhangs);
            var llRemoveFromOverhangs = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();
            var rwRemoveFromUnderhangs = new HashSet<(EdgeWrapperBase Edge, OperationResult OperationResult)>();

            // Compare rw underhangs with ll overhangs that share the same naked node
            foreach (var rwUnderhang in rwUnderhangsFiltered
                .Where(x => x.OperationResult.Value is PointDistanceError rwPointDistanceError &&
                           rwPointDistanceError.NakedNode != null &&
                           rwPointDistanceError.NakedNode.OriginalPosition != null))
            {
                var rwPointDistanceError = (PointDistanceError)rwUnderhang.OperationResult.Value;
                var rwNodePoint = rwPointDistanceError.NakedNode.OriginalPosition;

                foreach (var llOverhang in llOverhangsFiltered
                    .Where(x => x.OperationResult.Value is PointDistanceError llPointDistanceError &&
                               llPointDistanceError.NakedNode != null &&
                               llPointDistanceError.NakedNode.OriginalPosition != null &&
                               comparor.Equals(llPointDistanceError.NakedNode.OriginalPosition, rwNodePoint))
                    .ToList())
                {
                    var llPointDistanceError = (PointDistanceError)llOverhang.OperationResult.Value;

                    // Check if there's an intersection at the naked node point
                    if (_intersectionHelper.HasValidIntersectionAtNode(
                        llOverhang.Edge,
                        llPointDistanceError.NakedNode,
                        comparor))
                    {
                        llRemoveFromOverhangs.Add(llOverhang);
                        continue;
                    }

                    // Regular distance comparison
                    var llDistance = llPointDistanceError.Distance;
                    var rwDistance = rwPointDistanceError.Distance;

                    // The longer hang loses, and equal distances keep both hangs.
                    if (rwDistance > llDistance)
                    {
                        rwRemoveFromUnderhangs.Add(rwUnderhang);
                    }
                    else if (llDistance > rwDistance)
                    {
                        llRemoveFromOverhangs.Add(llOverhang);
                    }
                }
            }

            // Remove hangs
            llOverhangsFiltered = llOverhangsFiltered.Except(llRemoveFromOverhangs).ToList();
            rwUnderhangsFiltered = rwUnderhangsFiltered.Except(rwRemoveFromUnderhangs).ToList();

            // Get naked node points for the remaining ll hangs
            var llHangNodePoints = new List<Point3dWrapper>();
            // Node points come from the LL hangs that survived the pair comparison above, so an LL
            // overhang removed there no longer blocks an RW underhang.
            llHangNodePoints.AddRange(_helper.GetNakedNodePointsFromHangs(
                llOverhangsFiltered,
                comparor));
            llHangNodePoints.AddRange(_helper.GetNakedNodePointsFromHangs(
                llUnderhangsFiltered,
                comparor));

            // Find rw underhangs whose naked node matches any ll hang naked node point
            var llContainingRwHangCenters = rwUnderhangsFiltered.Where(rwUnderhang =>
            {
                if (rwUnderhang.OperationResult.Value is PointDistanceError rwHang &&
                    rwHang.NakedNode != null &&
                    rwHang.NakedNode.OriginalPosition != null)
                {
                    return llHangNodePoints.Any(llPoint => 
                        comparor.Equals(llPoint, rwHang.NakedNode.OriginalPosition));
                }
                return false;
            }).ToList();

            // Keep only rw underhangs without a matching ll hang node
            var rwUnderhangsToAdd = rwUnderhangsFiltered.Except(llContainingRwHangCenters).ToList();

            // Add to valid hangs
            _helper.AddHangsToValid(llOverhangsFiltered, validHangs);
            _helper.AddHangsToValid(llUnderhangsFiltered, validHangs);
            // RW overhangs are reported without any Rule 3 filtering.
            _helper.AddHangsToValid(categorizedHangs.rwOverhangs, validHangs);
            _helper.AddHangsToValid(rwUnderhangsToAdd, validHangs);
        }
    }
}
