/*
 * Breaks a polyline into line and arc entities and wraps each one as an edge wrapper that takes
 * its properties from the parent edge wrapper and the original curve. Each arc wrapper is
 * reoriented where needed so that it runs from the polyline vertex that starts its segment. The
 * entity count, each added segment, any skipped entity and the elapsed time are logged along the
 * way.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;

namespace Utils.CurveUtils;
// ReSharper disable once InconsistentNaming
// ReSharper disable once IdentifierTypo
internal class Exploder
{
    #region Fields

    /// <summary>
    /// One logger instance shared by all calls.
    /// </summary>
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    #endregion Fields

    /// <summary>
    ///     Explodes a polyline into its constituent segments and converts them to EdgeWrapper objects
    /// </summary>
    public static List<EdgeWrapperBase> ExplodePolyline(Polyline polyline, Curve curve, EdgeWrapperBase baseEdgeWrapper, [CallerMemberName] string? caller = null)
    {
        // The caller argument is filled in with the calling member's name when none is passed.
        _logger.LogOperation(
            "CurveUtils.ExplodePolyline",
            "Exploding polyline into segments for preparation check",
            new Dictionary<string, object>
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
        var explodedSegments = new DBObjectCollection();
        var startTime = DateTime.Now;
        
        // Explode fills the collection with new entities, one per segment, and leaves the polyline
        // unchanged.
        polyline.Explode(explodedSegments);
        
        _logger.LogOperation(
            "CurveUtils.ExplodePolyline.EntityCount",
            "Entities after explosion for preparation check",
            new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "EntityCount", explodedSegments.Count },
                { "ArcCount", explodedSegments.Cast<Entity>().Count(e => e is Arc) },
                { "LineCount", explodedSegments.Cast<Entity>().Count(e => e is Line) }
            });
            
        // Bounds the vertex lookup for arcs. For a closed polyline, the closing segment's index is
        // the last vertex, which is its start.
        var vertexCount = polyline?.NumberOfVertices ?? 0;
        int segmentIndex = 0;
        int entityIndex = 0;

        // segmentIndex pairs the nth line or arc with vertex n, the start of segment n. An entity
        // that falls to the default case does not advance it, so it shifts that pairing for the
        // pieces that follow.
        foreach (Entity entity in explodedSegments)
        {
            switch (entity)
            {
                case Arc arcSegment:
                    {
                        // The arc is disposed when this case block ends, so the wrapper, the flip
                        // and the log all read from it before then.
                        using var _ = arcSegment;
                        var arcEdge = new ArcEdgeWrapper(arcSegment, false, baseEdgeWrapper.JsonLayerName);
                        arcEdge.SetEdgeWrapperProperties(baseEdgeWrapper, curve);

                        if (polyline != null && vertexCount > 0 && segmentIndex < vertexCount)
                        {
                            var polyVertex = polyline.GetPoint3dAt(segmentIndex);
                            var arcStart = arcSegment.StartPoint;
                            var arcEnd = arcSegment.EndPoint;

                            var distToStart = arcStart.DistanceTo(polyVertex);
                            var distToEnd = arcEnd.DistanceTo(polyVertex);

                            // An Arc entity runs counterclockwise, so a piece of a clockwise
                            // polyline segment starts at the far vertex. For example, with vertex
                            // (0,0), arc start (10,0) and end (0,0), the distances are 10 and 0.
                            // Nodes, points, angles and parameters are then swapped, and the
                            // clockwise flag is inverted, so the wrapper runs from (0,0).
                            if (distToStart > distToEnd)
                            {
                                // Flip all relevant properties
                                var tempNode = arcEdge.StartNode; arcEdge.StartNode = arcEdge.EndNode; arcEdge.EndNode = tempNode;
                                var tempPoint = arcEdge.StartPoint; arcEdge.StartPoint = arcEdge.EndPoint; arcEdge.EndPoint = tempPoint;
                                var tempAngle = arcEdge.StartAngle; arcEdge.StartAngle = arcEdge.EndAngle; arcEdge.EndAngle = tempAngle;
                                var tempParam = arcEdge.StartParam; arcEdge.StartParam = arcEdge.EndParam; arcEdge.EndParam = tempParam;
                                // Flip clockwise flag
                                arcEdge.IsClockwise = !arcEdge.IsClockwise;
                            }
                        }

                        segments.Add(arcEdge);
                        segmentIndex++;
                        
                        _logger.LogOperation(
                            "CurveUtils.ExplodePolyline.AddedArc",
                            "Added arc segment for preparation check",
                            new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "ArcRadius", arcSegment.Radius },
                                { "ArcLength", arcSegment.Length },
                                { "StartPoint", $"({arcSegment.StartPoint.X}, {arcSegment.StartPoint.Y}, {arcSegment.StartPoint.Z})" },
                                { "EndPoint", $"({arcSegment.EndPoint.X}, {arcSegment.EndPoint.Y}, {arcSegment.EndPoint.Z})" }
                            });
                        break;
                    }
                // Lines are wrapped as they come out of Explode, with no orientation check.
                case Line lineSegment:
                    {
                        using var _ = lineSegment;
                        var lineEdge = new LineEdgeWrapper(lineSegment, false, baseEdgeWrapper.JsonLayerName);
                        lineEdge.SetEdgeWrapperProperties(baseEdgeWrapper, curve);
                        segments.Add(lineEdge);
                        segmentIndex++;
                        
                        _logger.LogOperation(
                            "CurveUtils.ExplodePolyline.AddedLine",
                            "Added line segment for preparation check",
                            new Dictionary<string, object>
                            {
                                { "ProcessContext", "PreparationCheck" },
                                { "LineLength", lineSegment.Length },
                                { "StartPoint", $"({lineSegment.StartPoint.X}, {lineSegment.StartPoint.Y}, {lineSegment.StartPoint.Z})" },
                                { "EndPoint", $"({lineSegment.EndPoint.X}, {lineSegment.EndPoint.Y}, {lineSegment.EndPoint.Z})" }
                            });
                        break;
                    }
                // Any entity other than a line or arc is logged and left out of the result.
                default:
                    _logger.LogOperation(
                        "CurveUtils.ExplodePolyline.UnsupportedEntity",
                        "Encountered unsupported entity type during polyline explosion",
                        new Dictionary<string, object>
                        {
                            { "ProcessContext", "PreparationCheck" },
                            { "EntityIndex", entityIndex },
                            { "SegmentIndex", segmentIndex },
                            { "EntityType", entity?.GetType().Name ?? "null" }
                        });
                    break;
            }
            // Counts every exploded entity, so it runs ahead of segmentIndex once something has
            // been skipped.
            entityIndex++;
        }

        // Wall-clock seconds taken from the two DateTime.Now readings.
        var elapsed = (DateTime.Now - startTime).TotalSeconds;
        _logger.LogOperation(
            "CurveUtils.ExplodePolyline.Complete",
            "Polyline explosion completed for preparation check",
            new Dictionary<string, object>
            {
                { "ProcessContext", "PreparationCheck" },
                { "SegmentCount", segments.Count },
                { "Duration", elapsed },
                { "ParentEdgeId", baseEdgeWrapper?.ObjectId.Handle.Value.ToString() ?? "null" }
            });
            
        GradingFeatureLinesLogger.Debug($"\nExploded polyline into {segments.Count} segments in {elapsed:F2} seconds for split operation\n");
        return segments;
    }
}
