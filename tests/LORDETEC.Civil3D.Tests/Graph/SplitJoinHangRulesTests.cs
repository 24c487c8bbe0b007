using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // What the 2D checks and the pre-file check rest on after the overlaps: lot lines cut where they cross or
    // touch (so the graph meets there), curves that join end to end, and open ends that stop short of a lot line
    // or run past it.
    [Collection("Jobs")]
    public class SplitJoinHangRulesTests
    {
        private static List<EdgeWrapperBase> LotLineEdges(GraphDrawing drawing)
        {
            var edges = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
            foreach (var edge in edges)
                edge.Attributes = new EdgeAttributes(edge);
            return edges;
        }

        private static double[] Stations(SplitInfo split) =>
            split.GetParameterPointPairsOrderedByDistance().Select(p => p.Distance).ToArray();

        [Fact]
        public void LotLinesAreCutWhereTheyCrossOrTouchAndTheGraphMeetsThere()
        {
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(20, 0, 0)),
                new Line(new Point3d(10, -10, 0), new Point3d(10, 10, 0)),
                new Line(new Point3d(5, 0, 0), new Point3d(5, 8, 0)),
                // Crosses the first line in plan at x = 15, but 3 above it.
                new Line(new Point3d(15, -5, 3), new Point3d(15, 5, 3))))
            {
                var edges = LotLineEdges(drawing);
                var all = edges.Cast<GeometryWrapperBase>().ToList();

                // The pre-file check cuts in plan, the grading checks in 3D: only the former cuts at the raised line.
                Assert.Equal(new[] { 0.0, 5, 10, 15, 20 }, Stations(Splitter.SplitWithOtherCurves(edges[0], all, policy: PreFileCheckSplitPolicy.Instance)));
                Assert.Equal(new[] { 0.0, 5, 10 }, Stations(Splitter.SplitWithOtherCurves(edges[3], all, policy: PreFileCheckSplitPolicy.Instance)));
                var splits = edges.Select(e => Splitter.SplitWithOtherCurves(e, all)).ToList();
                Assert.Equal(new[] { 0.0, 5, 10, 20 }, Stations(splits[0]));
                Assert.Equal(new[] { 0.0, 10, 20 }, Stations(splits[1]));
                // A line ending on another is cut nowhere itself; the one it touches is cut there.
                Assert.Equal(new[] { 0.0, 8 }, Stations(splits[2]));
                Assert.Equal(new[] { 0.0, 10 }, Stations(splits[3]));
                Assert.True(splits[0].IsValid);
                Assert.False(splits[3].IsValid);

                // Each edge becomes a poly edge of its pieces, standing for the same drawing curve.
                var pieces = edges.Select(e => { Splitter.ProcessSplitPoints(out var split, e, false); return split; }).ToList();
                var cut = Assert.IsAssignableFrom<IPolySubEdgeContainer>(pieces[0]);
                Assert.Equal(new[] { 5.0, 5, 10 }, cut.SubEdgeWrappers.Select(s => s.Length).ToArray());
                Assert.All(cut.SubEdgeWrappers, s => Assert.True(EdgeWrapperBase.DtoHandleMatchesEdge(edges[0].HandleId, s)));

                var graph = new GraphWrapper();
                graph.BuildGraph(pieces, () => { }, _ => { }, false);
                NodeWrapper NodeAt(double x, double y) =>
                    graph.AdjacencyList.Keys.Single(n => n.OriginalPosition.X == x && n.OriginalPosition.Y == y);
                Assert.Equal(4, NodeAt(10, 0).AdjacentEdges.Count);
                Assert.Equal(3, NodeAt(5, 0).AdjacentEdges.Count);
                Assert.True(NodeAt(0, 0).IsNaked && NodeAt(5, 8).IsNaked && NodeAt(15, 5).IsNaked);
                Assert.Equal(9, graph.AdjacencyList.Count);
            }
        }

        [Fact]
        public void ALotLineRedrawnThroughItsPointsKeepsItsArcAndTheCornerPastIt()
        {
            // Straight from (-10, 0), a half circle from (0, 0) to (10, 0), then straight to (20, 0) and on to (20, 10);
            // the points kept lie on its vertices save (20, 5), so the corner at (20, 0) lies between two of them.
            var pline = new Polyline();
            pline.AddVertexAt(0, new Point2d(-10, 0), 0, 0, 0);
            pline.AddVertexAt(1, new Point2d(0, 0), 1, 0, 0);
            pline.AddVertexAt(2, new Point2d(10, 0), 0, 0, 0);
            pline.AddVertexAt(3, new Point2d(20, 0), 0, 0, 0);
            pline.AddVertexAt(4, new Point2d(20, 10), 0, 0, 0);
            using (var drawing = new GraphDrawing(pline))
            {
                var points = new[] { -10.0, 0, 0, 0, 10, 0, 20, 5, 20, 10 };
                var kept = Enumerable.Range(0, 5).Select(i => new Point3dWrapper(points[2 * i], points[2 * i + 1], 0)).ToList();
                using (var redrawn = PolyEdgeWrapperUtils.CreatePolylineFromPoints(kept, drawing.Curves[0], false))
                {
                    var vertices = Enumerable.Range(0, redrawn.NumberOfVertices).Select(i => redrawn.GetPoint2dAt(i)).ToArray();
                    Assert.Equal(new[] { new Point2d(-10, 0), new Point2d(0, 0), new Point2d(10, 0), new Point2d(20, 0), new Point2d(20, 5), new Point2d(20, 10) }, vertices);
                    Assert.Equal(new[] { 0.0, 1, 0, 0, 0, 0 }, Enumerable.Range(0, redrawn.NumberOfVertices).Select(i => redrawn.GetBulgeAt(i)));
                }
            }
        }

        [Fact]
        public void CurvesJoinWhenTheirEndsMeetAndStayAsTheyWere()
        {
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new Line(new Point3d(10, 0, 0), new Point3d(10, 5, 0)),
                new Line(new Point3d(0, 8, 0), new Point3d(0, 0, 0)),
                new Arc(new Point3d(15, 5, 0), 5, 0, Math.PI),
                new Line(new Point3d(10.01, 0, 0), new Point3d(20, 0, 0))))
            {
                var c = drawing.Curves;
                const double tolerance = 1e-10;
                Assert.True(OverlapDetector.TryJoinCurves(c[0], c[1], tolerance));
                // Joined at the first curve's start as well, and an arc to a line.
                Assert.True(OverlapDetector.TryJoinCurves(c[0], c[2], tolerance));
                Assert.True(OverlapDetector.TryJoinCurves(c[1], c[3], tolerance));
                // A gap wider than the tolerance does not join.
                Assert.False(OverlapDetector.TryJoinCurves(c[0], c[4], tolerance));
                // The check works on copies: the drawing's curves are unchanged.
                Assert.Equal(new Point3d(10, 0, 0), c[0].EndPoint);
                Assert.Equal(10, c[0].GetDistanceAtParameter(c[0].EndParam), 9);
            }
        }

        [Fact]
        public void OpenEndsAreMeasuredToTheLotLineTheyStopShortOfOrRunPast()
        {
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(20, 0, 0)),
                new Line(new Point3d(8, 0.3, 0), new Point3d(8, 10, 0)),
                new Line(new Point3d(14, -0.4, 0), new Point3d(14, 10, 0)),
                new Line(new Point3d(3, 0, 0), new Point3d(3, 10, 0)),
                new Line(new Point3d(11, 3, 0), new Point3d(11, 10, 0)),
                new Line(new Point3d(20, 0, 0), new Point3d(20, -0.5, 0))))
            {
                var e = LotLineEdges(drawing);
                new GraphWrapper().BuildGraph(e, () => { }, _ => { }, false);
                // As the pre-file check asks: from the edge with the open end, within 1.5.
                global::Dtos.PointDistanceError? Hang(int from, int to) =>
                    HangingDetector.GetInvalidIntersectionNodesOptimized(e[from], e[to], 1e-6, 1.5);

                // 0.3 short of the lot line: an underhang at its open end, which is marked as missed.
                var shortEnd = Hang(1, 0).Value;
                Assert.Equal(NodeErrorType.Underhang, shortEnd.ErrorType);
                Assert.Equal(0.3, shortEnd.Distance, 9);
                Assert.Same(e[1].StartNode, shortEnd.NakedNode);
                Assert.True(e[1].StartNode.IsMissed);
                // 0.4 past it: an overhang, measured from where it crosses.
                var longEnd = Hang(2, 0).Value;
                Assert.Equal(NodeErrorType.Overhang, longEnd.ErrorType);
                Assert.Equal(0.4, longEnd.Distance, 9);
                Assert.Same(e[2].StartNode, longEnd.NakedNode);
                Assert.Equal(new Point3d(14, 0, 0), longEnd.Point.GetAutocadPoint3d());

                // Ending on the line, stopping 3 short of it, or joining its end: no hang; nor from the lot line's
                // side, whose own ends are not near the others.
                Assert.Equal(NodeErrorType.None, Hang(3, 0)?.ErrorType);
                Assert.Equal(NodeErrorType.None, Hang(4, 0)?.ErrorType);
                Assert.Null(Hang(5, 0));
                Assert.Equal(NodeErrorType.None, Hang(0, 1)?.ErrorType);

                // Measured against a right-of-way line (the boundary checker), the same ends come out alike.
                e[0].JsonLayerName = "right_of_way";
                Assert.Equal(NodeErrorType.Underhang, Hang(1, 0)?.ErrorType);
                Assert.Equal(NodeErrorType.Overhang, Hang(2, 0)?.ErrorType);
                Assert.Equal(0.4, Hang(2, 0).Value.Distance, 9);

                // An open end inside an overlap is left to the overlap checks.
                e[2].StartNode.IsOverlapping = true;
                Assert.Equal(NodeErrorType.None, Hang(2, 0)?.ErrorType);
            }
        }

        [Fact]
        public void AnOpenEndIsMeasuredInPlanToALotLineThatRises()
        {
            // The lot line climbs 1 over its 20; the other stops 0.3 short of it in plan.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(20, 0, 1)),
                new Line(new Point3d(8, 0.3, 0), new Point3d(8, 10, 0))))
            {
                var e = LotLineEdges(drawing);
                new GraphWrapper().BuildGraph(e, () => { }, _ => { }, false);

                var shortEnd = HangingDetector.GetInvalidIntersectionNodesOptimized(e[1], e[0], 1e-6, 1.5).Value;
                Assert.Equal(NodeErrorType.Underhang, shortEnd.ErrorType);
                Assert.Equal(0.3, shortEnd.Distance, 9);
                Assert.Same(e[1].StartNode, shortEnd.NakedNode);
            }
        }
    }
}
