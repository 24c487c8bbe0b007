/*
 * Breaks a polyline into its line and arc pieces and turns each one into an edge wrapper that
 * takes its layer name from a parent edge and its remaining properties from that parent and the
 * original curve. The wrappers are returned in the order the explode produced them. Arc wrappers
 * are flipped where needed so each one runs from its polyline vertex toward the next. Each
 * exploded line or arc is disposed once its wrapper is built. Any other entity type is logged and
 * left out. Progress, counts and timing go to the shared logger at the start, per entity and at
 * the end.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Class providing polyline exploding operations for grading-related edges.
    /// </summary>
    internal class Exploder
    {
        /// <summary>
        /// One logger shared by every call; all the structured operation logs in this class go
        /// through it.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Explodes a polyline into its segments as EdgeWrappers.
        /// </summary>
        public static List<EdgeWrapperBase> ExplodePolyline(Polyline polyline, Curve curve, EdgeWrapperBase baseEdgeWrapper, [CallerMemberName] string caller = null)
        {
            // Log the start of explosion
            _logger.LogOperation("CurveUtils.ExplodePolyline", "Exploding polyline into segments for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "PolylineVertexCount", polyline?.NumberOfVertices ?? 0 },
                { "OriginalCurveId", curve?.ObjectId.Handle.Value.ToString() ?? "null" },
                { "ParentEdgeId", baseEdgeWrapper?.ObjectId.Handle.Value.ToString() ?? "null" },
                { "ParentEdgeType", baseEdgeWrapper?.GetType().Name ?? "null" },
                { "Caller", caller ?? "unknown" }
            });

            GradingFeatureLinesLogger.Debug($"\nExploding polyline with {polyline?.NumberOfVertices ?? 0} vertices into segments for split operation\n");
            var segments = new List<EdgeWrapperBase>();
            var exploded = new DBObjectCollection();
            // Wall-clock start time, used only to report the duration in the closing log.
            DateTime startTime = DateTime.Now;

            // Explode the polyline into its segments
            polyline.Explode(exploded);

            // These counts enumerate the exploded collection again just for logging and do not
            // affect the returned segments.
            _logger.LogOperation("CurveUtils.ExplodePolyline.EntityCount", "Entities after explosion for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EntityCount", exploded.Count },
                { "ArcCount", exploded.Cast<Entity>().Count(e => e is Arc) },
                { "LineCount", exploded.Cast<Entity>().Count(e => e is Line) }
            });
            // Get the number of vertices in the original polyline
            int numVertices = polyline?.NumberOfVertices ?? 0;
            // segmentIndex counts only the line and arc wrappers added so far and is used as the
            // polyline vertex where the next arc should start; entityIndex counts every exploded
            // entity, including skipped ones, and only appears in logs.
            int segmentIndex = 0;
            int entityIndex = 0;
            foreach (Entity entity in exploded)
            {
                // The arc's geometry is read by the wrapper constructor and the logging below, all
                // inside the using block, before the arc is disposed.
                if (entity is Arc arc)
                {
                    // For arcs, dispose the Arc after extracting its geometry in the wrapper constructor
                    using (arc)
                    {
                        // baseEdgeWrapper must not be null here, because its JsonLayerName is read
                        // directly without a null check.
                        var arcEdgeWrapper = new ArcEdgeWrapper(arc, false, baseEdgeWrapper.JsonLayerName);
                        arcEdgeWrapper.SetEdgeWrapperProperties(baseEdgeWrapper, curve);

                        // Ensure proper orientation: arc must go from polyline vertex i to vertex i+1
                        if (polyline != null && numVertices > 0 && segmentIndex < numVertices)
                        {
                            // The arc is compared against vertex segmentIndex; for example, with
                            // expected start (0,0), arc start (10,0) and arc end (0,0), 10 > 0, so
                            // the wrapper is reversed. Only the wrapper changes and the Arc entity
                            // is left as exploded.
                            var expectedStart = polyline.GetPoint3dAt(segmentIndex);
                            // If arc's start is closer to expected end, reverse it
                            if (arc.StartPoint.DistanceTo(expectedStart) > arc.EndPoint.DistanceTo(expectedStart))
                            {
                                // Reverse the arc by swapping all directional properties
                                (arcEdgeWrapper.StartNode, arcEdgeWrapper.EndNode) = (arcEdgeWrapper.EndNode, arcEdgeWrapper.StartNode);
                                (arcEdgeWrapper.StartPoint, arcEdgeWrapper.EndPoint) = (arcEdgeWrapper.EndPoint, arcEdgeWrapper.StartPoint);
                                (arcEdgeWrapper.StartAngle, arcEdgeWrapper.EndAngle) = (arcEdgeWrapper.EndAngle, arcEdgeWrapper.StartAngle);
                                (arcEdgeWrapper.StartParam, arcEdgeWrapper.EndParam) = (arcEdgeWrapper.EndParam, arcEdgeWrapper.StartParam);
                                // The swapped ends and angles alone would describe the same sweep
                                // the other way round, so the direction flag is flipped to keep
                                // the wrapper consistent with its new start and end.
                                arcEdgeWrapper.IsClockwise = !arcEdgeWrapper.IsClockwise;
                            }
                        }

                        // segmentIndex advances only after an added segment, so the next arc is
                        // checked against the following vertex; for exploded [Line, Arc], the arc
                        // is checked against vertex 1.
                        segments.Add(arcEdgeWrapper);
                        segmentIndex++;

                        // Radius, length and endpoints are read here while the arc is still alive
                        // inside the using block.
                        _logger.LogOperation("CurveUtils.ExplodePolyline.AddedArc",
                            "Added arc segment for preparation check", new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "ArcRadius", arc.Radius },
                                { "ArcLength", arc.Length },
                                { "StartPoint", $"({arc.StartPoint.X}, {arc.StartPoint.Y}, {arc.StartPoint.Z})" },
                                { "EndPoint", $"({arc.EndPoint.X}, {arc.EndPoint.Y}, {arc.EndPoint.Z})" }
                            });
                    }
                }
                else if (entity is Line line)
                {
                    // For lines, dispose the Line after extracting its geometry in the wrapper constructor
                    using (line)
                    {
                        // Line wrappers get no orientation check and keep the direction the
                        // explode gave them.
                        var lineEdgeWrapper = new LineEdgeWrapper(line, false, baseEdgeWrapper.JsonLayerName);
                        lineEdgeWrapper.SetEdgeWrapperProperties(baseEdgeWrapper, curve);
                        segments.Add(lineEdgeWrapper);
                        segmentIndex++;

                        _logger.LogOperation("CurveUtils.ExplodePolyline.AddedLine",
                            "Added line segment for preparation check", new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "LineLength", line.Length },
                                { "StartPoint", $"({line.StartPoint.X}, {line.StartPoint.Y}, {line.StartPoint.Z})" },
                                { "EndPoint", $"({line.EndPoint.X}, {line.EndPoint.Y}, {line.EndPoint.Z})" }
                            });
                    }
                }
                else
                {
                    // Skipped entities are neither wrapped nor counted in segmentIndex, so later
                    // arcs are still matched against the vertex after the last kept segment.
                    _logger.LogOperation("CurveUtils.ExplodePolyline.UnsupportedEntity",
                        "Encountered unsupported entity type during polyline explosion", new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "EntityIndex", entityIndex },
                            { "SegmentIndex", segmentIndex },
                            { "EntityType", entity?.GetType().Name ?? "null" }
                        });
                    // Other entity types are ignored
                }

                // entityIndex advances for every entity, kept or skipped, so the log can place a
                // skipped entity in the exploded sequence.
                entityIndex++;
            }

            // Elapsed time in seconds from just before the explode through the wrapping loop.
            double duration = (DateTime.Now - startTime).TotalSeconds;

            _logger.LogOperation("CurveUtils.ExplodePolyline.Complete", "Polyline explosion completed for preparation check", new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "SegmentCount", segments.Count },
                { "Duration", duration },
                { "ParentEdgeId", baseEdgeWrapper?.ObjectId.Handle.Value.ToString() ?? "null" }
            });

            GradingFeatureLinesLogger.Debug($"\nExploded polyline into {segments.Count} segments in {duration:F2} seconds for split operation\n");
            // The list is empty if the explode yielded no lines or arcs.
            return segments;
        }
    }
}
