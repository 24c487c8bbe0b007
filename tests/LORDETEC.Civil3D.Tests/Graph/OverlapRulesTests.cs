using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dtos;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Resolvers;
using Utils.CurveUtils;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // What the overlap checks (CHECK_OVERLAPS, the 2D line work) get from the overlap detector: which pairs of
    // lot lines overlap, by how much and of what kind, the record kept on both edges, and the nodes flagged
    // inside overlaps (the hang checks pass over those).
    [Collection("Jobs")]
    public class OverlapRulesTests
    {
        private const double Tolerance = 1e-10; // the drawing's equal-point tolerance, as the jobs pass it

        private static Polyline Pline(params (double x, double y, double bulge)[] vertices)
        {
            var polyline = new Polyline();
            for (int i = 0; i < vertices.Length; i++)
                polyline.AddVertexAt(i, new Point2d(vertices[i].x, vertices[i].y), vertices[i].bulge, 0, 0);
            return polyline;
        }

        private static Point2d OnCircle(double degrees) =>
            new Point2d(10 * Math.Cos(degrees * Math.PI / 180), 10 * Math.Sin(degrees * Math.PI / 180));

        [Fact]
        public void OverlapsAreFoundMeasuredAndRecordedOnBothEdges()
        {
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new Line(new Point3d(4, 0, 0), new Point3d(14, 0, 0)),
                new Line(new Point3d(10, 0, 0), new Point3d(20, 0, 0)),
                Pline((0, 30, 0), (0, 20, 0), (10, 20, 0)),
                new Line(new Point3d(3, 20, 0), new Point3d(7, 20, 0)),
                new Line(new Point3d(3, 20.5, 0), new Point3d(7, 20.5, 0)),
                new Circle(new Point3d(50, 0, 0), Vector3d.ZAxis, 3),
                new Circle(new Point3d(50, 0, 0), Vector3d.ZAxis, 3.0004),
                new Circle(new Point3d(50, 0, 0), Vector3d.ZAxis, 3.5)))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();

                // Two lot lines on one line sharing 4..10: a partial overlap of 6 between their own handles.
                var partial = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                Assert.Equal(OverlapErrorType.PartialOverlap, partial.OverlapType);
                Assert.Equal(OverlapGeometryType.LineToLine, partial.GeometryType);
                Assert.Equal(6, partial.OverlapLength, 9);
                Assert.Equal(new[] { 4.0, 10.0 }, new[] { partial.Start.Point.X, partial.End.Point.X });
                Assert.Equal(e[0].HandleId, partial.CurrentCurveHandleId);
                Assert.Equal(e[1].HandleId, partial.TestingCurveHandleId);
                // Found once, it is kept once on both edges, and asking again from either side gives the same record.
                e[1].AddOverlapSegment(partial);
                Assert.Same(partial, Assert.Single(e[1].OverlappingSegments));
                Assert.True(e[0].HasOverlapWith(e[1]) && e[1].HasOverlapWith(e[0]));
                Assert.Same(partial, OverlapDetector.CheckForOverlappingSegments(e[1], e[0], Tolerance));

                // Lines that only meet end to end, or run side by side, do not overlap.
                Assert.Null(OverlapDetector.CheckForOverlappingSegments(e[0], e[2], Tolerance));
                Assert.Null(OverlapDetector.CheckForOverlappingSegments(e[4], e[5], Tolerance));
                Assert.Empty(e[2].OverlappingSegments);

                // A line lying wholly on one leg of a polyline is enclosed by it: the shorter edge is the enclosed one.
                var enclosed = OverlapDetector.CheckForOverlappingSegments(e[3], e[4], Tolerance);
                Assert.Equal(OverlapErrorType.FullyEnclosed, enclosed.OverlapType);
                Assert.Equal(4, enclosed.OverlapLength, 9);
                Assert.True(e[4].FullyEnclosed);
                Assert.False(e[3].FullyEnclosed);

                // Circles overlap only when centre and radius agree within 0.001: the whole circle, once round.
                var circles = OverlapDetector.CheckForOverlappingSegments(e[6], e[7], Tolerance);
                Assert.Equal(OverlapErrorType.FullyEnclosed, circles.OverlapType);
                Assert.Equal(OverlapGeometryType.CircleToCircle, circles.GeometryType);
                Assert.Equal(2 * Math.PI * 3.0002, circles.OverlapLength, 9);
                Assert.Null(OverlapDetector.CheckForOverlappingSegments(e[6], e[8], Tolerance));

                // Nodes inside a partial overlap are flagged (the hang checks skip them); the enclosed pair's and
                // the lone line's ends are not.
                OverlapDetector.FlagNodesInsideOverlaps(e);
                Assert.True(e[1].StartNode.IsOverlapping);
                Assert.True(e[0].EndNode.IsOverlapping);
                Assert.False(e[2].EndNode.IsOverlapping);
                Assert.False(e[4].StartNode.IsOverlapping || e[4].EndNode.IsOverlapping);
            }
        }

        [Fact]
        public void ANodeOnTheLineBeyondAnOverlapIsNotInsideIt()
        {
            // Lot lines 0..10 and 4..14 along y = 0 overlap over 4..10; a third lot line on the same line starts at
            // 15, five past the overlap's end. Its nodes are not inside the overlap.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new Line(new Point3d(4, 0, 0), new Point3d(14, 0, 0)),
                new Line(new Point3d(15, 0, 0), new Point3d(30, 0, 0))))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                Assert.NotNull(OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance));
                OverlapDetector.FlagNodesInsideOverlaps(e);
                Assert.False(e[2].StartNode.IsOverlapping);
            }
        }

        [Fact]
        public void ALotLineOverlapsThePolylineLegItRunsAlongThoughTheirEndsAreClose()
        {
            // A lot line from 0 to 10 along y = 0, and a polyline whose first leg runs along it from 1 to 9 before
            // turning off: the ends at 0 and 1 are close, but the polyline does not reach 0. The overlap is 1..9.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                Pline((1, 0, 0), (9, 0, 0), (9, 5, 0))))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                var overlap = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                Assert.NotNull(overlap);
                Assert.Equal(8, overlap.OverlapLength, 9);
            }
        }

        [Fact]
        public void ALotLineAlongTwoLegsOfAPolylineIsEnclosedOverItsOwnLength()
        {
            // A lot line drawn from 15 back to 5 along y = 0, on a polyline whose legs meet at 10 on that line: the
            // whole line, 10 long, lies on the polyline.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(15, 0, 0), new Point3d(5, 0, 0)),
                Pline((0, 0, 0), (10, 0, 0), (20, 0, 0), (20, 10, 0))))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                var overlap = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                Assert.Equal(OverlapErrorType.FullyEnclosed, overlap.OverlapType);
                Assert.Equal(10, overlap.OverlapLength, 9);
            }
        }

        // The review's issue state, as the overlap autofix reports to it.
        public class IssueStates
        {
            public string Status;
            public void UpdateCommandStatus(string lineId, string flagId, string issueType, string status) => Status = status;
        }

        [Fact]
        public async System.Threading.Tasks.Task TheAutofixKeepsAnEnclosedLineWhosePartnerIsGone()
        {
            // Lot line B (20..40) lies wholly on A (0..100); the record, kept on B, names A as current and B as
            // testing. A is erased before the autofix runs, so B is the last copy of that stretch.
            using (var drawing = new GraphDrawing(
                new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)),
                new Line(new Point3d(20, 0, 0), new Point3d(40, 0, 0))))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                e[1].Attributes = new EdgeAttributes(e[1]);
                var record = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                Assert.Equal((e[0].HandleId, e[1].HandleId), (record.CurrentCurveHandleId, record.TestingCurveHandleId));
                e[1].Attributes.OverlapResult.Value = new List<OperationResult> { new OperationResult(ProcessType.Overlaps) { FlagHandleId = "F1", Value = record } };
                using (CoreApplication.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    drawing.Curves[0].UpgradeOpen();
                    drawing.Curves[0].Erase();
                    drawing.Transaction.Commit();
                }

                var states = new IssueStates();
                var issue = new GradingElementPreparationStatus { LineId = e[1].HandleId, FlagId = "F1" };
                var result = await OverlapIssueResolver.TryResolveOverlapIssue(issue, e.Cast<GeometryWrapperBase>().ToList(), states,
                    _ => { }, CadCommandGate.GetSession(CoreApplication.DocumentManager.MdiActiveDocument));

                Assert.False(result.Success || result.EdgeErased);
                Assert.Equal("Error", states.Status);
                Assert.False(e[1].ObjectId.IsErased);
            }
        }

        [Fact]
        public void ArcStretchesOfPolylinesOverlapWhicheverWayTheyTurn()
        {
            // On a circle of radius 10 about the origin: a counter-clockwise arc from 30 to 150 degrees, and
            // polylines whose middle span is a clockwise arc (negative bulge) from 120 to 60 degrees or a
            // counter-clockwise one from 60 to 120: both overlap the arc over its 60 degrees from 60 to 120.
            var counterClockwise = Pline((OnCircle(30).X, OnCircle(30).Y, Math.Tan(Math.PI / 6)), (OnCircle(150).X, OnCircle(150).Y, 0));
            var clockwise = Pline((-5, 20, 0), (OnCircle(120).X, OnCircle(120).Y, -Math.Tan(Math.PI / 12)), (OnCircle(60).X, OnCircle(60).Y, 0), (5, 20, 0));
            var anticlockwise = Pline((5, 20, 0), (OnCircle(60).X, OnCircle(60).Y, Math.Tan(Math.PI / 12)), (OnCircle(120).X, OnCircle(120).Y, 0), (-5, 20, 0));

            var cwArc = Assert.Single(OverlapDetector.GetArcSegmentsFromPolyline(clockwise)).Geometry;
            Assert.True(cwArc.IsClockWise);
            Assert.Equal(10, cwArc.Radius, 9);
            Assert.True(cwArc.Center.GetDistanceTo(Point2d.Origin) < 1e-9);

            foreach (var other in new[] { clockwise, anticlockwise })
            {
                var overlap = Assert.Single(OverlapDetector.FindAllArcOverlaps(counterClockwise, other, 0.001));
                var ends = new[] { overlap.StartPoint, overlap.EndPoint }.Select(p => new Point2d(p.X, p.Y)).OrderBy(p => p.X).ToList();
                Assert.True(ends[0].GetDistanceTo(OnCircle(120)) < 1e-9 && ends[1].GetDistanceTo(OnCircle(60)) < 1e-9);
                Assert.Equal(10 * Math.PI / 3, overlap.GetDistanceAtParameter(overlap.EndParam), 6);
            }
            // An arc of another circle through the same two points (a half circle) crosses it there and does not overlap.
            var semicircle = Pline((OnCircle(120).X, OnCircle(120).Y, -1), (OnCircle(60).X, OnCircle(60).Y, 0));
            Assert.Empty(OverlapDetector.FindAllArcOverlaps(counterClockwise, semicircle, 0.001));
        }

        [Fact]
        public void ArcsThatShareAnEndOrRunTheOtherWayOverlapToo()
        {
            // The counter-clockwise arc from 30 to 150 degrees, against the same arc run clockwise and against the arc
            // from 30 to 90 that starts where it does: they overlap over 120 and 60 degrees.
            var arc = Pline((OnCircle(30).X, OnCircle(30).Y, Math.Tan(Math.PI / 6)), (OnCircle(150).X, OnCircle(150).Y, 0));
            var reversed = Pline((-15, 15, 0), (OnCircle(150).X, OnCircle(150).Y, -Math.Tan(Math.PI / 6)), (OnCircle(30).X, OnCircle(30).Y, 0), (15, 15, 0));
            var sharingStart = Pline((OnCircle(30).X, OnCircle(30).Y, Math.Tan(Math.PI / 12)), (OnCircle(90).X, OnCircle(90).Y, 0), (5, 30, 0));

            foreach (var (other, degrees) in new[] { (reversed, 120), (sharingStart, 60) })
            {
                var overlap = Assert.Single(OverlapDetector.FindAllArcOverlaps(arc, other, 0.001));
                Assert.Equal(10 * degrees * Math.PI / 180, overlap.GetDistanceAtParameter(overlap.EndParam), 6);
            }
        }

        [Fact]
        public void LotLinesWhoseEndArcsOverlapAreReportedAlongTheArc()
        {
            // One lot line ends in a counter-clockwise arc from 30 to 150 degrees, the other starts in one from 145 to
            // 200 on the same circle: their ends overlap along the arc from 145 to 150 degrees.
            using (var drawing = new GraphDrawing(
                Pline((20, 0, 0), (OnCircle(30).X, OnCircle(30).Y, Math.Tan(Math.PI / 6)), (OnCircle(150).X, OnCircle(150).Y, 0)),
                Pline((OnCircle(145).X, OnCircle(145).Y, Math.Tan(55 * Math.PI / 720)), (OnCircle(200).X, OnCircle(200).Y, 0), (-20, -10, 0))))
            {
                var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                var overlap = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                Assert.NotNull(overlap);
                Assert.Equal(10 * 5 * Math.PI / 180, overlap.OverlapLength, 6);
            }
        }

        [Fact]
        public void LotLinesSharingAnArcSpanOverlapAlongThatArc()
        {
            // Pairs of lot lines sharing the same middle span: a counter-clockwise arc from 60 to 120 degrees, a
            // clockwise arc from 120 to 60, and a counter-clockwise arc of 240 degrees from -60 to 180. Each overlap
            // is that arc, through its own middle.
            var shared = new[]
            {
                (60.0, 120.0, Math.Tan(Math.PI / 12), 90.0), (120.0, 60.0, -Math.Tan(Math.PI / 12), 90.0),
                (-60.0, 180.0, Math.Tan(Math.PI / 3), 60.0),
            };
            foreach (var (from, to, bulge, middle) in shared)
            {
                using (var drawing = new GraphDrawing(
                    Pline((-20, -20, 0), (OnCircle(from).X, OnCircle(from).Y, bulge), (OnCircle(to).X, OnCircle(to).Y, 0), (-20, 20, 0)),
                    Pline((20, -20, 0), (OnCircle(from).X, OnCircle(from).Y, bulge), (OnCircle(to).X, OnCircle(to).Y, 0), (20, 20, 0))))
                {
                    var e = drawing.Curves.Select(c => (EdgeWrapperBase)new LineEdgeWrapper(c, false, "lot_line")).ToList();
                    var overlap = OverlapDetector.CheckForOverlappingSegments(e[0], e[1], Tolerance);
                    Assert.NotNull(overlap);
                    Assert.Equal(10 * Math.Abs(to - from) * Math.PI / 180, overlap.OverlapLength, 6);
                    var at = overlap.OverlapCurve.GetPointAtDist(overlap.OverlapLength / 2);
                    Assert.True(new Point2d(at.X, at.Y).GetDistanceTo(OnCircle(middle)) < 1e-9, at.ToString());
                }
            }
        }

        [Fact]
        public void AnArcOverlapBendsAlongItsArcsNotAcrossTheChord()
        {
            // The counter-clockwise arc from 30 to 150 degrees, and a polyline whose middle span is an arc from 60 to
            // 120 either way round: the overlap passes through 90 degrees on the circle, not through its mirror below
            // the chord.
            var counterClockwise = Pline((OnCircle(30).X, OnCircle(30).Y, Math.Tan(Math.PI / 6)), (OnCircle(150).X, OnCircle(150).Y, 0));
            var clockwise = Pline((-5, 20, 0), (OnCircle(120).X, OnCircle(120).Y, -Math.Tan(Math.PI / 12)), (OnCircle(60).X, OnCircle(60).Y, 0), (5, 20, 0));
            var anticlockwise = Pline((5, 20, 0), (OnCircle(60).X, OnCircle(60).Y, Math.Tan(Math.PI / 12)), (OnCircle(120).X, OnCircle(120).Y, 0), (-5, 20, 0));

            foreach (var other in new[] { clockwise, anticlockwise })
            {
                var overlap = Assert.Single(OverlapDetector.FindAllArcOverlaps(counterClockwise, other, 0.001));
                var middle = overlap.GetPointAtDist(overlap.GetDistanceAtParameter(overlap.EndParam) / 2);
                Assert.True(new Point2d(middle.X, middle.Y).GetDistanceTo(OnCircle(90)) < 1e-9, middle.ToString());
            }
        }

        [Fact]
        public void ArcStretchesThatCrossTheNegativeXAxisOverlapToo()
        {
            // A counter-clockwise arc from 120 to 240 degrees, and a polyline whose middle span is a counter-clockwise
            // arc from 150 to 210 degrees: the arcs overlap over those 60 degrees, across 180.
            var arc = Pline((OnCircle(120).X, OnCircle(120).Y, Math.Tan(Math.PI / 6)), (OnCircle(240).X, OnCircle(240).Y, 0));
            var other = Pline((-25, 5, 0), (OnCircle(150).X, OnCircle(150).Y, Math.Tan(Math.PI / 12)), (OnCircle(210).X, OnCircle(210).Y, 0), (-25, -5, 0));

            var overlap = Assert.Single(OverlapDetector.FindAllArcOverlaps(arc, other, 0.001));
            var ends = new[] { overlap.StartPoint, overlap.EndPoint }.Select(p => new Point2d(p.X, p.Y)).OrderBy(p => p.Y).ToList();
            Assert.True(ends[0].GetDistanceTo(OnCircle(210)) < 1e-9 && ends[1].GetDistanceTo(OnCircle(150)) < 1e-9);
            Assert.Equal(10 * Math.PI / 3, overlap.GetDistanceAtParameter(overlap.EndParam), 6);
        }
    }
}
