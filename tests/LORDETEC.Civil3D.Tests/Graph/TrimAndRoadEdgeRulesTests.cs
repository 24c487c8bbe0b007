/*
 * Tests for the trim and road-edge elevation rules. Each test builds a small drawing, either
 * through JobDrawing's setup callback (given a transaction and model space) or GraphDrawing, or as
 * in-memory curves. It then runs one operation and reads the result back. Objects made during
 * setup are tracked as hex handle strings and turned back into ObjectIds afterwards. Geometry is
 * compared within small tolerances.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Tests.Jobs;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // What the 3D line work does to lot lines at other curves: a line trimmed where it crosses one, and nodes on a
    // road edge given that edge's elevation.
    [Collection("Jobs")]
    public class TrimAndRoadEdgeRulesTests
    {
        /// <summary>
        /// The cutter at x = 10.5 crosses the 3D polyline's (10,0,0)-(11,0,0) segment, so (11,0,0)
        /// and (12,0,0) go and the crossing point becomes the new last vertex.
        /// </summary>
        [Fact]
        public void ATrimmed3dPolylineKeepsOnlyTheVerticesBeforeTheCut()
        {
            // The setup callback can only hand back handles, so these are captured there and
            // resolved after the drawing is built.
            string pline = null, cutter = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var points = new Point3dCollection { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(11, 0, 0), new Point3d(12, 0, 0) };
                pline = JobDrawing.Add(tr, ms, new Polyline3d(Poly3dType.SimplePoly, points, false));
                cutter = JobDrawing.Add(tr, ms, new Line(new Point3d(10.5, -5, 0), new Point3d(10.5, 5, 0)));
            }))
            {
                // Parses the hex handle and looks it up without creating an entry, so a handle not
                // in this drawing yields no valid id.
                ObjectId Id(string handle) => drawing.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
                LORDETEC.Civil3D.Common.Resolvers.HangingIssueResolver.TrimExtendResult result = null;
                // The trim runs inside drawing.Command; its result is captured by the closure and
                // checked only after the command returns.
                drawing.Command(() => result = new TrimCurveHandler().ShortenCurveAtIntersection(Id(pline), Id(cutter)));

                Assert.True(result.Success, result.ErrorMessage);
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    // A fresh read transaction sees the committed trim, so the vertex list
                    // reflects what the handler wrote.
                    var kept = CurveGeometryUpdater.CollectPolyline3dVertexPoints((Polyline3d)tr.GetObject(Id(pline), OpenMode.ForRead), tr);
                    Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10.5, 0, 0) }, kept);
                }
            }
        }

        [Fact]
        public void AnXrefLotLineIsTrimmedWhereTheHostEdgeCrossesItNotWhereAnEarlierSegmentWouldIfExtended()
        {
            // The host edge's first segment, extended, would meet the lot line at (0, -2); its third segment crosses it
            // at (0, 1).
            var host = new Polyline();
            // Segments run (10,-2)-(5,-2), (5,-2)-(5,1) and (5,1)-(-3,1); the middle one stays at
            // x = 5 and never reaches the lot line at x = 0.
            foreach (var (x, y) in new[] { (10.0, -2.0), (5.0, -2.0), (5.0, 1.0), (-3.0, 1.0) })
                host.AddVertexAt(host.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            var segments = new List<(Point3d A, Point3d B)>();
            // Fills segments with the host's plan segments in vertex order; the intersection test
            // below reads only this list.
            XrefTrimIntersectionProxy.CollectPlanSegmentsFromHostCurve(host, segments);

            Assert.True(XrefTrimIntersectionProxy.TryIntersectPlanLotWithHostSegments(new Point3d(0, -5, 0), new Point3d(0, 5, 0), segments, out var hit));
            Assert.True(hit.DistanceTo(new Point3d(0, 1, 0)) < 1e-9, hit.ToString());
        }

        [Fact]
        public void AnArcOfAMirroredXrefIsCopiedToTheHostAsTheSameQuarterArc()
        {
            // The trim's host copy of an xref lot line: a quarter arc in the site drawing, inserted mirrored in x.
            var site = new Database(true, true);
            ObjectId arc;
            using (var tr = site.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(site.CurrentSpaceId, OpenMode.ForWrite);
                // Arc centred (10,0), radius 5, from 0 to π/2: it starts at (15,0) and ends at
                // (10,5).
                string handle = JobDrawing.Add(tr, ms, new Arc(new Point3d(10, 0, 0), 5, 0, System.Math.PI / 2), "C-LL");
                arc = site.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
                // Commits so the arc exists in the site database before the host drawing clones
                // it.
                tr.Commit();
            }
            // Row-major 4x4 with -1 in its first entry, which negates x, mirroring across the YZ
            // plane.
            var mirrorX = new Matrix3d(new double[] { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            using (var drawing = new JobDrawing((tr, ms) => { }))
            {
                drawing.Command(() =>
                {
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        Assert.True(BlockExtractReviewGeometryHelper.TryAppendXrefDefinitionCurveCloneToHost(tr, drawing.Database, arc, mirrorX, out var copy, out var error), error);
                        var copied = (Arc)tr.GetObject(copy, OpenMode.ForRead);
                        // A quarter of a radius-5 circle: 2π·5/4 = 5π/2, compared to 9 decimals.
                        Assert.Equal(5 * System.Math.PI / 2, copied.Length, 9);
                        // Mirroring turns (10,5) into (-10,5) and reverses the sweep, so as a
                        // counter-clockwise arc the copy starts there and ends at (-15,0).
                        Assert.True(copied.StartPoint.DistanceTo(new Point3d(-10, 5, 0)) < 1e-9, copied.StartPoint.ToString());
                        tr.Commit();
                    }
                });
            }
        }

        [Fact]
        public void ALotLineNodeOnASlopedRightOfWayTakesItsElevation()
        {
            // The right of way rises from 100 to 101 over 100; the lot line ends on it in plan halfway.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 100), new Point3d(100, 0, 101)),
                new Line(new Point3d(50, -20, 0), new Point3d(50, 0, 0))))
            {
                var rightOfWay = new LineEdgeWrapper(drawing.Curves[0], false, "right_of_way");
                var lotLine = new LineEdgeWrapper(drawing.Curves[1], false, "lot_line");
                var elements = new BlockLotElements(new Dictionary<string, List<GeometryWrapperBase>>(), new List<Dictionary<string, List<string>>>())
                {
                    LotLines = new global::Dtos.BlockLotElementsStructure(new List<GeometryWrapperBase> { lotLine }, null),
                    RightOfAways = new global::Dtos.BlockLotElementsStructure(new List<GeometryWrapperBase> { rightOfWay }, null)
                };

                // Run matches lot-line nodes against right-of-way edges in plan and writes the
                // edge's z onto the nodes it finds.
                var result = LotLineRoadEdgeElevationSync.Run(elements);

                Assert.Equal(1, result.NodesElevated);
                // The edge rises 1 over x from 0 to 100; at x = 50 that gives 100 + 50/100 =
                // 100.5.
                Assert.Equal(100.5, lotLine.EndNode.Elevation, 6);
                // The start at (50,-20) lies off the edge and keeps its drawn 0.
                Assert.Equal(0, lotLine.StartNode.Elevation);
            }
        }

        [Fact]
        public void AnOnEdgeNodeOfALotLinePolylineIsCountedOnce()
        {
            // A two-leg lot line whose end lies on the right of way at 100.5: the end is the line's and its last
            // leg's, and is counted once.
            var lot = new Polyline();
            lot.AddVertexAt(0, new Point2d(50, -20), 0, 0, 0);
            lot.AddVertexAt(1, new Point2d(50, -10), 0, 0, 0);
            lot.AddVertexAt(2, new Point2d(50, 0), 0, 0, 0);
            using (var drawing = new GraphDrawing(new Line(new Point3d(0, 0, 100), new Point3d(100, 0, 101)), lot))
            {
                var edges = new Dictionary<string, List<GeometryWrapperBase>>();
                // Splits the polyline into its two legs and stores them under "lot_line" in edges,
                // which the elements below read.
                new LORDETEC.Civil3D.Common.Processors.CurveProcessor().ProcessCurve(drawing.Curves[1], edges, true, "lot_line");
                var elements = new BlockLotElements(new Dictionary<string, List<GeometryWrapperBase>>(), new List<Dictionary<string, List<string>>>())
                {
                    LotLines = new global::Dtos.BlockLotElementsStructure(edges["lot_line"], null),
                    RightOfAways = new global::Dtos.BlockLotElementsStructure(new List<GeometryWrapperBase> { new LineEdgeWrapper(drawing.Curves[0], false, "right_of_way") }, null)
                };

                var result = LotLineRoadEdgeElevationSync.Run(elements);

                // (50,0) is the end of both the whole line and its last leg, yet counts as one
                // node.
                Assert.Equal(1, result.NodesOnRoadEdge);
                // Its z of 0 differs from the edge's 100.5, so it is raised and not counted as
                // already agreed.
                Assert.Equal(1, result.NodesElevated);
                Assert.Equal(0, result.NodesAlreadyAgreed);
            }
        }
    }
}
