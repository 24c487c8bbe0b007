/*
 * Decides whether a drafted edge may proceed by checking the flag-bearing results stored on its
 * EdgeAttributes or SimplifiedEdgeAttributes. The 2D check looks at overlap, node and split
 * results and answers true when nothing blocks. The 3D check looks at extend, elevation and PI
 * point results and answers true when something is wrong, so the two have opposite polarity. A
 * result counts against an edge only when it carries a non-empty FlagHandleId and its
 * ActionResultType is Invalid. The collection methods apply the per-edge checks across many edges,
 * and each 2D step writes a trace entry through the shared singleton logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Aspect/Utility class for validating edge attributes.
    /// Replaces validation methods from ValidationExtensions.
    /// </summary>
    public static class AttributeValidationHelper
    {
        /// <summary>
        /// Cached logger instance for performance.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Checks if all 2D flaggable attributes (overlaps, nodes, split) are valid for an edge.
        /// Replaces EdgeAttributes.Are2DAttributesValid().
        /// UPDATED: PartialOverlap and GeomtricalError overlaps are allowed and do not block plotting.
        /// </summary>
        /// <param name="attributes">The EdgeAttributes to check.</param>
        /// <returns>True if all 2D attributes are valid, false otherwise.</returns>
        public static bool Are2DAttributesValid(EdgeAttributes attributes)
        {
            // A missing attribute object is treated as having nothing flagged, so callers such as
            // AreAll2DAttributesValid can pass a null edge's attributes without failing the whole
            // set.
            if (attributes == null)
            {
                _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                    "Attributes are null - returning valid", null);
                return true;
            }

            // This entry only records which of the three results are present; an absent result is
            // simply skipped by the checks below, so an edge with all three null ends up valid.
            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                "Starting 2D attribute validation for EdgeAttributes",
                new Dictionary<string, object>
                {
                    { "HasOverlapResult", attributes.OverlapResult != null },
                    { "HasNodesResult", attributes.NodesResult != null },
                    { "HasSplitResult", attributes.SplitResult != null }
                });

            // Check OverlapResult - check if parent flag is Invalid OR any child flags are Invalid
            if (attributes.OverlapResult != null)
            {
                // Check if the parent result itself is flagged as Invalid (like IsVertical check)
                if (!string.IsNullOrEmpty(attributes.OverlapResult.FlagHandleId) &&
                    attributes.OverlapResult.ActionResultType == ActionResultType.Invalid)
                {
                    // Reached only when the parent carries both a handle and Invalid; an Invalid
                    // parent without a handle, or a flagged parent with any other status, falls
                    // through to the child checks instead.
                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "OverlapResult parent has flag and is Invalid - returning invalid",
                        new Dictionary<string, object>
                        {
                            { "ParentFlagHandleId", attributes.OverlapResult.FlagHandleId },
                            { "ParentActionResultType", attributes.OverlapResult.ActionResultType.ToString() }
                        });
                    // Returns before the child list, node or split results are looked at, so later
                    // categories are neither checked nor logged for this edge.
                    return false;
                }

                // Child checks run only when Value is exactly a List of OperationResult; a null
                // Value or any other object type skips them and leaves overlaps counted as valid.
                if (attributes.OverlapResult.Value is List<OperationResult> overlapResults)
                {
                    // The total, flagged and invalid-flagged counts exist for the log entry; only
                    // the invalid-flagged list drives the decision.
                    var totalOverlaps = overlapResults.Count;
                    // A child is "flagged" when its FlagHandleId is non-null and non-empty,
                    // whatever its status.
                    var flaggedOverlaps = overlapResults.Where(or =>
                        !string.IsNullOrEmpty(or.FlagHandleId)).ToList();
                    // Example: children A (handle, Invalid, PartialOverlap), B (no handle,
                    // Invalid) and C (handle, not Invalid) give total 3, flagged 2 (A, C) and
                    // invalid-flagged 1 (A).
                    var invalidFlaggedOverlaps = flaggedOverlaps.Where(or =>
                        or.ActionResultType == ActionResultType.Invalid).ToList();

                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "Checking OverlapResult children",
                        new Dictionary<string, object>
                        {
                            { "TotalOverlaps", totalOverlaps },
                            { "FlaggedOverlaps", flaggedOverlaps.Count },
                            { "InvalidFlaggedOverlaps", invalidFlaggedOverlaps.Count }
                        });

                    // When no child is both flagged and Invalid there is nothing to exempt, and
                    // the method moves on to the node checks.
                    if (invalidFlaggedOverlaps.Any())
                    {
                        // Builds display data for the log only: OverlapType becomes the text
                        // "null" when the child's Value is null or is not an OverlapSegmentDto.
                        var overlapDetails = invalidFlaggedOverlaps.Select(or => new
                        {
                            FlagHandleId = or.FlagHandleId,
                            OverlapType = or.Value != null ?
                                (or.Value as global::Dtos.OverlapSegmentDto)?.OverlapType.ToString() ?? "null" : "null",
                            ActionResultType = or.ActionResultType.ToString()
                        }).ToList();

                        // The detail string joins entries with "; " so each child's handle, type
                        // and status stay readable on one log line.
                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "Found invalid flagged overlaps - checking types",
                            new Dictionary<string, object>
                            {
                                { "InvalidOverlapCount", invalidFlaggedOverlaps.Count },
                                { "OverlapDetails", string.Join("; ", overlapDetails.Select(o =>
                                    $"FlagId:{o.FlagHandleId}, Type:{o.OverlapType}, Status:{o.ActionResultType}")) }
                            });

                        // Check if invalid overlaps are only PartialOverlap or GeomtricalError types
                        // If they are ALL PartialOverlap or GeomtricalError, we ignore them (do not block)
                        var invalidOverlapSegments = invalidFlaggedOverlaps
                            .Select(or => or.Value)
                            .OfType<global::Dtos.OverlapSegmentDto>()
                            .Where(overlapDto =>
                                overlapDto.OverlapType != OverlapErrorType.PartialOverlap &&
                                overlapDto.OverlapType != OverlapErrorType.GeomtricalError)
                            .ToList();

                        // OfType drops invalid-flagged children whose Value is null or not an
                        // OverlapSegmentDto, so such children never block; only a typed segment
                        // whose OverlapType is neither PartialOverlap nor GeomtricalError does. In
                        // the example above, A is PartialOverlap, the list is empty and overlaps
                        // are allowed.
                        if (invalidOverlapSegments.Any())
                        {
                            // Logs the blocking types so the cause of a rejected edge can be
                            // traced from the log alone.
                            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                                "Found blocking overlaps (not PartialOverlap or GeomtricalError) - returning invalid",
                                new Dictionary<string, object>
                                {
                                    { "BlockingOverlapCount", invalidOverlapSegments.Count },
                                    { "BlockingOverlapTypes", string.Join(", ", invalidOverlapSegments.Select(o => o.OverlapType.ToString())) }
                                });
                            // Any single blocking segment is enough; the node and split checks are
                            // skipped.
                            return false;
                        }
                        else
                        {
                            // The count logged here is every invalid-flagged child, including any
                            // that OfType dropped for having no OverlapSegmentDto value.
                            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                                "All invalid overlaps are PartialOverlap or GeomtricalError - allowing (not blocking)",
                                new Dictionary<string, object>
                                {
                                    { "AllowedOverlapCount", invalidFlaggedOverlaps.Count }
                                });
                        }
                    }
                    else
                    {
                        // Logged only when the child list was readable; a missing or untyped child
                        // list produces no entry here.
                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "No invalid flagged overlaps found - overlaps are valid", null);
                    }
                }
            }

            // Check NodesResult - check if parent flag is Invalid OR any child flags are Invalid
            if (attributes.NodesResult != null)
            {
                // Check if the parent result itself is flagged as Invalid (like IsVertical check)
                if (!string.IsNullOrEmpty(attributes.NodesResult.FlagHandleId) &&
                    attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
                {
                    // Uses the same handle-plus-Invalid rule as the overlap parent above.
                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "NodesResult parent has flag and is Invalid - returning invalid",
                        new Dictionary<string, object>
                        {
                            { "ParentFlagHandleId", attributes.NodesResult.FlagHandleId },
                            { "ParentActionResultType", attributes.NodesResult.ActionResultType.ToString() }
                        });
                    // A rejected node parent stops the method before the split result is
                    // inspected.
                    return false;
                }

                // As with overlaps, a Value that is not a List of OperationResult leaves node
                // children unchecked.
                if (attributes.NodesResult.Value is List<OperationResult> nodesResults)
                {
                    // Unlike overlaps, node children have no type exemption: every child with a
                    // handle and Invalid status counts.
                    var flaggedNodes = nodesResults.Where(nr =>
                        !string.IsNullOrEmpty(nr.FlagHandleId) &&
                        nr.ActionResultType == ActionResultType.Invalid).ToList();
                    // One invalid flagged node is enough to make the edge invalid.
                    if (flaggedNodes.Any())
                    {
                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "Found invalid flagged nodes - returning invalid",
                            new Dictionary<string, object>
                            {
                                { "InvalidNodeCount", flaggedNodes.Count },
                                { "NodeFlagIds", string.Join(", ", flaggedNodes.Select(n => n.FlagHandleId)) }
                            });
                        // Returning here skips the split check for this edge.
                        return false;
                    }
                }
            }

            // Check SplitResult - flag indicates invalid
            if (attributes.SplitResult != null &&
                !string.IsNullOrEmpty(attributes.SplitResult.FlagHandleId) &&
                attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
            {
                // The split result has no child list, so only its own handle and status are
                // consulted.
                _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                    "SplitResult has flag and is Invalid - returning invalid",
                    new Dictionary<string, object>
                    {
                        { "FlagHandleId", attributes.SplitResult.FlagHandleId },
                        { "ActionResultType", attributes.SplitResult.ActionResultType.ToString() }
                    });
                // Split is the last 2D category, so reaching this return means overlaps and nodes
                // already passed.
                return false;
            }

            // Reached only after all three categories passed or were absent.
            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                "All 2D attributes are valid - returning valid", null);
            // True here means nothing in the 2D results blocks the edge, not that every result
            // exists.
            return true;
        }

        /// <summary>
        /// Checks if all 2D flaggable attributes (overlaps, nodes, split) are valid for a SimplifiedEdgeAttributes.
        /// Replaces SimplifiedEdgeAttributes.Are2DAttributesValid().
        /// UPDATED: PartialOverlap and GeomtricalError overlaps are allowed and do not block plotting.
        /// All log messages include the ObjectIdHandle.
        /// </summary>
        /// <param name="attributes">The SimplifiedEdgeAttributes to check.</param>
        /// <returns>True if all 2D attributes are valid, false otherwise.</returns>
        public static bool Are2DAttributesValid(SimplifiedEdgeAttributes attributes)
        {
            // Same null rule as the EdgeAttributes overload: no attributes means nothing is
            // flagged, so the edge counts as valid.
            if (attributes == null)
            {
                _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                    "SimplifiedEdgeAttributes are null - returning valid", null);
                return true;
            }

            // Every entry from this overload carries ObjectIdHandle, written as the text "null"
            // when absent, so log lines can be tied to a drawing object.
            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                "Starting 2D attribute validation for SimplifiedEdgeAttributes",
                new Dictionary<string, object>
                {
                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                    { "HasOverlapResult", attributes.OverlapResult != null },
                    { "HasNodesResult", attributes.NodesResult != null },
                    { "HasSplitResult", attributes.SplitResult != null }
                });

            // Check OverlapResult - check if parent flag is Invalid OR any child flags are Invalid
            if (attributes.OverlapResult != null)
            {
                // Check if the parent result itself is flagged as Invalid (like IsVertical check)
                if (!string.IsNullOrEmpty(attributes.OverlapResult.FlagHandleId) &&
                    attributes.OverlapResult.ActionResultType == ActionResultType.Invalid)
                {
                    // Decision order and rules match the EdgeAttributes overload: parent overlap
                    // flag, then overlap children, then nodes, then split, with the first failure
                    // returning.
                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "OverlapResult parent has flag and is Invalid - returning invalid",
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "ParentFlagHandleId", attributes.OverlapResult.FlagHandleId },
                            { "ParentActionResultType", attributes.OverlapResult.ActionResultType.ToString() }
                        });
                    return false;
                }

                // A Value of any other type skips the child checks, exactly as in the other
                // overload.
                if (attributes.OverlapResult.Value is List<OperationResult> overlapResults)
                {
                    var totalOverlaps = overlapResults.Count;
                    // Flagged means a non-empty FlagHandleId; the Invalid filter is applied
                    // separately on the next step.
                    var flaggedOverlaps = overlapResults.Where(or =>
                        !string.IsNullOrEmpty(or.FlagHandleId)).ToList();
                    var invalidFlaggedOverlaps = flaggedOverlaps.Where(or =>
                        or.ActionResultType == ActionResultType.Invalid).ToList();

                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "Checking OverlapResult children",
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "TotalOverlaps", totalOverlaps },
                            { "FlaggedOverlaps", flaggedOverlaps.Count },
                            { "InvalidFlaggedOverlaps", invalidFlaggedOverlaps.Count }
                        });

                    // Only children that are both flagged and Invalid can block or be exempted.
                    if (invalidFlaggedOverlaps.Any())
                    {
                        // Produces log text only; a child without an OverlapSegmentDto value shows
                        // its type as "null".
                        var overlapDetails = invalidFlaggedOverlaps.Select(or => new
                        {
                            FlagHandleId = or.FlagHandleId,
                            OverlapType = or.Value != null ?
                                (or.Value as global::Dtos.OverlapSegmentDto)?.OverlapType.ToString() ?? "null" : "null",
                            ActionResultType = or.ActionResultType.ToString()
                        }).ToList();

                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "Found invalid flagged overlaps - checking types",
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                { "InvalidOverlapCount", invalidFlaggedOverlaps.Count },
                                { "OverlapDetails", string.Join("; ", overlapDetails.Select(o =>
                                    $"FlagId:{o.FlagHandleId}, Type:{o.OverlapType}, Status:{o.ActionResultType}")) }
                            });

                        // Check if invalid overlaps are only PartialOverlap or GeomtricalError types
                        // If they are ALL PartialOverlap or GeomtricalError, we ignore them (do not block)
                        var invalidOverlapSegments = invalidFlaggedOverlaps
                            .Select(or => or.Value)
                            .OfType<global::Dtos.OverlapSegmentDto>()
                            .Where(overlapDto =>
                                overlapDto.OverlapType != OverlapErrorType.PartialOverlap &&
                                overlapDto.OverlapType != OverlapErrorType.GeomtricalError)
                            .ToList();

                        // Children whose Value is not an OverlapSegmentDto are filtered out before
                        // this test and so never block; PartialOverlap and GeomtricalError
                        // segments are exempt as well.
                        if (invalidOverlapSegments.Any())
                        {
                            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                                "Found blocking overlaps (not PartialOverlap or GeomtricalError) - returning invalid",
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                    { "BlockingOverlapCount", invalidOverlapSegments.Count },
                                    { "BlockingOverlapTypes", string.Join(", ", invalidOverlapSegments.Select(o => o.OverlapType.ToString())) }
                                });
                            return false;
                        }
                        else
                        {
                            // The allowed count includes every invalid-flagged child, typed or
                            // not.
                            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                                "All invalid overlaps are PartialOverlap or GeomtricalError - allowing (not blocking)",
                                new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                    { "AllowedOverlapCount", invalidFlaggedOverlaps.Count }
                                });
                        }
                    }
                    else
                    {
                        // Logged with the object handle even when no child needs attention.
                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "No invalid flagged overlaps found - overlaps are valid",
                            new Dictionary<string, object> { { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" } });
                    }
                }
            }

            // Check NodesResult - check if parent flag is Invalid OR any child flags are Invalid
            if (attributes.NodesResult != null)
            {
                // Check if the parent result itself is flagged as Invalid (like IsVertical check)
                if (!string.IsNullOrEmpty(attributes.NodesResult.FlagHandleId) &&
                    attributes.NodesResult.ActionResultType == ActionResultType.Invalid)
                {
                    // A parent node flag with Invalid status rejects the edge before its children
                    // are read.
                    _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                        "NodesResult parent has flag and is Invalid - returning invalid",
                        new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                            { "ParentFlagHandleId", attributes.NodesResult.FlagHandleId },
                            { "ParentActionResultType", attributes.NodesResult.ActionResultType.ToString() }
                        });
                    return false;
                }

                // Node children are read only from a List of OperationResult value.
                if (attributes.NodesResult.Value is List<OperationResult> nodesResults)
                {
                    // No overlap-style type exemption applies to nodes; any flagged Invalid child
                    // rejects the edge.
                    var flaggedNodes = nodesResults.Where(nr =>
                        !string.IsNullOrEmpty(nr.FlagHandleId) &&
                        nr.ActionResultType == ActionResultType.Invalid).ToList();
                    if (flaggedNodes.Any())
                    {
                        _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                            "Found invalid flagged nodes - returning invalid",
                            new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                                { "InvalidNodeCount", flaggedNodes.Count },
                                { "NodeFlagIds", string.Join(", ", flaggedNodes.Select(n => n.FlagHandleId)) }
                            });
                        return false;
                    }
                }
            }

            // Check SplitResult - flag indicates invalid
            if (attributes.SplitResult != null &&
                !string.IsNullOrEmpty(attributes.SplitResult.FlagHandleId) &&
                attributes.SplitResult.ActionResultType == ActionResultType.Invalid)
            {
                // The split result is judged only by its own handle and status.
                _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                    "SplitResult has flag and is Invalid - returning invalid",
                    new Dictionary<string, object>
                    {
                        { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" },
                        { "FlagHandleId", attributes.SplitResult.FlagHandleId },
                        { "ActionResultType", attributes.SplitResult.ActionResultType.ToString() }
                    });
                return false;
            }

            // Valid here means no 2D category produced a blocking flag for this object.
            _logger.LogOperation("AttributeValidationHelper.Are2DAttributesValid",
                "All 2D attributes are valid - returning valid",
                new Dictionary<string, object> { { "ObjectIdHandle", attributes.ObjectIdHandle ?? "null" } });
            return true;
        }

        /// <summary>
        /// Checks if 3D attributes (extend, elevation, PI points) have any Invalid flags for an edge.
        /// Replaces EdgeAttributes.HasInvalid3DAttributes().
        /// </summary>
        /// <param name="attributes">The EdgeAttributes to check.</param>
        /// <returns>True if any Invalid flags are found, false otherwise.</returns>
        public static bool HasInvalid3DAttributes(EdgeAttributes attributes)
        {
            // No attributes means no 3D problem, matching the null handling of the 2D checks,
            // though the return value is false here because this method reports invalidity.
            if (attributes == null)
                return false;

            // Check ExtendResult
            if (attributes.ExtendResult != null &&
                !string.IsNullOrEmpty(attributes.ExtendResult.FlagHandleId) &&
                attributes.ExtendResult.ActionResultType == ActionResultType.Invalid)
            {
                // The checks run in the order extend, elevation, PI points and stop at the first
                // match, so which result is flagged does not change the answer, only how many are
                // looked at.
                return true;
            }

            // Check ElevationResult
            if (attributes.ElevationResult != null &&
                !string.IsNullOrEmpty(attributes.ElevationResult.FlagHandleId) &&
                attributes.ElevationResult.ActionResultType == ActionResultType.Invalid)
            {
                // Same rule as the extend check: a handle and Invalid status together are
                // required; an Invalid elevation result without a handle is ignored.
                return true;
            }

            // Check PiPointsResult flag
            if (attributes.PiPointsResult != null &&
                !string.IsNullOrEmpty(attributes.PiPointsResult.FlagHandleId) &&
                attributes.PiPointsResult.ActionResultType == ActionResultType.Invalid)
            {
                // Only the PI point result's own flag is checked; any child list it may hold in
                // Value is not inspected.
                return true;
            }

            // False when every 3D result is absent, unflagged or not Invalid.
            return false;
        }

        /// <summary>
        /// Checks if 3D attributes (extend, elevation, PI points) have any Invalid flags for a SimplifiedEdgeAttributes.
        /// </summary>
        /// <param name="attributes">The SimplifiedEdgeAttributes to check.</param>
        /// <returns>True if any Invalid flags are found, false otherwise.</returns>
        public static bool HasInvalid3DAttributes(SimplifiedEdgeAttributes attributes)
        {
            // Mirrors the EdgeAttributes overload: a null object reports no 3D problem.
            if (attributes == null)
                return false;

            // Check ExtendResult
            if (attributes.ExtendResult != null &&
                !string.IsNullOrEmpty(attributes.ExtendResult.FlagHandleId) &&
                attributes.ExtendResult.ActionResultType == ActionResultType.Invalid)
            {
                // Same handle-plus-Invalid rule and same order as the other overload, without
                // logging.
                return true;
            }

            // Check ElevationResult
            if (attributes.ElevationResult != null &&
                !string.IsNullOrEmpty(attributes.ElevationResult.FlagHandleId) &&
                attributes.ElevationResult.ActionResultType == ActionResultType.Invalid)
            {
                return true;
            }

            // Check PiPointsResult flag
            if (attributes.PiPointsResult != null &&
                !string.IsNullOrEmpty(attributes.PiPointsResult.FlagHandleId) &&
                attributes.PiPointsResult.ActionResultType == ActionResultType.Invalid)
            {
                return true;
            }

            // False when none of the extend, elevation or PI point results carries an Invalid
            // flag.
            return false;
        }

        /// <summary>
        /// Checks if all 2D flaggable attributes (overlaps, nodes, split) are valid for a collection of edges.
        /// Replaces IEnumerable<EdgeWrapperBase>.AreAll2DAttributesValid().
        /// </summary>
        /// <param name="edges">The collection of edges to check.</param>
        /// <returns>True if all edges have valid 2D attributes, false if any edge has invalid attributes.</returns>
        public static bool AreAll2DAttributesValid(IEnumerable<EdgeWrapperBase> edges)
        {
            // A null collection is treated like an empty one, for which All also returns true.
            if (edges == null)
                return true;

            // A null edge passes null attributes to the per-edge check, which counts as valid; All
            // stops at the first edge found invalid, so later edges produce no log entries.
            return edges.All(edge => Are2DAttributesValid(edge?.Attributes));
        }

        /// <summary>
        /// Checks if any edge in the collection has invalid 3D attributes (extend, elevation, or PI points).
        /// Replaces IEnumerable<EdgeWrapperBase>.HasAnyInvalid3DAttributes().
        /// </summary>
        /// <param name="edges">The collection of edges to check.</param>
        /// <returns>True if any edge has invalid 3D attributes, false otherwise.</returns>
        public static bool HasAnyInvalid3DAttributes(IEnumerable<EdgeWrapperBase> edges)
        {
            // A null collection reports no invalid 3D attributes, the same answer Any gives for an
            // empty one.
            if (edges == null)
                return false;

            // A null edge maps to null attributes and counts as not invalid; Any stops at the
            // first edge that reports a flagged Invalid 3D result.
            return edges.Any(edge => HasInvalid3DAttributes(edge?.Attributes));
        }
    }
}
