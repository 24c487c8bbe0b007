/*
 * Tests the JOINPLINE and CURVEEXTENDER commands on a scratch drawing. The setup lambda adds
 * entities and records their handles, Answer queues the prompt replies in the order the command
 * asks for them, and Command runs the job, after which the drawing is read back by entity type.
 * Replies must be queued before each Command call, and each queued reply feeds one prompt.
 */
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    /// <summary>
    /// xUnit runs tests that share a collection name one after another, so these never run in
    /// parallel with the other "Jobs" tests that drive the same host.
    /// </summary>
    [Collection("Jobs")]
    public class CurveJobsTests
    {
        [Fact]
        public void JoinPlineJoinsTheTwoPickedCurvesIntoOnePolyline()
        {
            // JOINPLINE: pick a line, then the line that goes on from its end.
            string first = null, second = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                first = JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
                second = JobDrawing.Add(tr, ms, new Line(new Point3d(10, 0, 0), new Point3d(10, 5, 0)));
            }))
            {
                // The replies give the handles of the two picks in order, first line then second.
                drawing.Answer(first, second);
                drawing.Command(() => new JoinPline().Execute());

                Assert.Empty(drawing.Entities<Line>());
                var polyline = Assert.Single(drawing.Entities<Polyline>());
                // The lines meet at (10,0), so that point appears once: three vertices, with
                // length 10 + 5 = 15.
                Assert.Equal(3, polyline.NumberOfVertices);
                Assert.Equal(15, polyline.Length, 9);
                Assert.Equal(new Point2d(10, 5), polyline.GetPoint2dAt(2));

                // Cancelling the second pick leaves the drawing as it was.
                string joined = polyline.Handle.ToString();
                // The first pick is the joined polyline; "*Cancel*" answers the second prompt as
                // if it were cancelled.
                drawing.Answer(joined, "*Cancel*");
                drawing.Command(() => new JoinPline().Execute());
                // Comparing handles shows that the polyline was neither replaced nor split.
                Assert.Equal(joined, Assert.Single(drawing.Entities<Polyline>()).Handle.ToString());
            }
        }
    
        [Fact]
        public void CurveExtenderLengthensTheLineAtTheChosenEndTheArcAlongItsCircleAndThePolylineInOne()
        {
            // CURVEEXTENDER: pick a curve, give the distance, choose the end.
            string line = null, arc = null, polyline = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                line = JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
                arc = JobDrawing.Add(tr, ms, new Arc(new Point3d(0, 50, 0), 10, 0, System.Math.PI / 2));
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(50, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(60, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(60, 10), 0, 0, 0);
                polyline = JobDrawing.Add(tr, ms, pline, "C-LL");
            }))
            {
                // The three commands run in turn, one curve each, with replies of curve, distance
                // and end.
                drawing.Answer(line, "2.5", "End");
                drawing.Command(() => new CurveExtender().Execute());
                drawing.Answer(arc, "5", "Start");
                drawing.Command(() => new CurveExtender().Execute());
                drawing.Answer(polyline, "5", "End");
                drawing.Command(() => new CurveExtender().Execute());

                var extended = Assert.Single(drawing.Entities<Line>());
                Assert.Equal(new Point3d(0, 0, 0), extended.StartPoint);
                // The line runs along X, so 2.5 past its end at 10 gives 12.5, and the start stays
                // at the origin.
                Assert.Equal(12.5, extended.EndPoint.X, 9);
                var newArc = Assert.Single(drawing.Entities<Arc>());
                Assert.Equal(10, newArc.Radius, 9);
                // "Start" moves the start angle back (arcs run counter-clockwise): 5 along a circle of radius 10 is
                // half a radian, and the end stays where it was.
                Assert.Equal(2 * System.Math.PI - 0.5, newArc.StartAngle, 9);
                // The end angle is π/2 on radius 10 about (0,50), which puts the end point at
                // (0,60).
                Assert.True(newArc.EndPoint.DistanceTo(new Point3d(0, 60, 0)) < 1e-9);
                // The arc length goes from 10·π/2 ≈ 15.708 to about 20.708.
                Assert.Equal(10 * (System.Math.PI / 2) + 5, newArc.Length, 6);
                // The polyline stays one polyline on its layer, its last vertex moved 5 on.
                var newPolyline = Assert.Single(drawing.Entities<Polyline>());
                Assert.Equal("C-LL", newPolyline.Layer);
                // The last segment runs from (60,0) up to (60,10), so 5 more along it gives
                // (60,15); the other vertices stay as they were.
                Assert.Equal(new[] { new Point2d(50, 0), new Point2d(60, 0), new Point2d(60, 15) },
                    Enumerable.Range(0, newPolyline.NumberOfVertices).Select(newPolyline.GetPoint2dAt));
            }
        }

        [Fact]
        public void CurveExtenderLengthensAPolylineEndingInAClockwiseArcAndKeepsItRunningFromItsStart()
        {
            string polyline = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                // Clockwise half circles as the first and the last segment.
                var pline = new Polyline();
                // A bulge of -1 makes a clockwise half circle over the 10-long chord: radius 5 and
                // length 5π.
                pline.AddVertexAt(0, new Point2d(0, 0), -1, 0, 0);
                pline.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(20, 0), -1, 0, 0);
                pline.AddVertexAt(3, new Point2d(30, 0), 0, 0, 0);
                polyline = JobDrawing.Add(tr, ms, pline);
            }))
            {
                drawing.Answer(polyline, "5", "End");
                drawing.Command(() => new CurveExtender().Execute());

                var newPolyline = Assert.Single(drawing.Entities<Polyline>());
                // The first vertex is still (0,0), so the polyline was not reversed to reach its
                // end.
                Assert.Equal(new Point2d(0, 0), newPolyline.GetPoint2dAt(0));
                // Expected length is half circle 5π, plus the straight 10, plus half circle 5π,
                // plus the 5 added past the end.
                Assert.Equal(5 * System.Math.PI + 10 + 5 * System.Math.PI + 5, newPolyline.Length, 6);
            }
        }

        [Fact]
        public void CurveExtenderKeepsTheExtendedArcOnItsLayerAndInItsColor()
        {
            string arc = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var picked = new Arc(new Point3d(0, 50, 0), 10, 0, System.Math.PI / 2);
                // Color index 1 set explicitly, so the test can check that the color is kept
                // rather than taken by layer.
                picked.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                arc = JobDrawing.Add(tr, ms, picked, "C-LL");
            }))
            {
                drawing.Answer(arc, "5", "End");
                drawing.Command(() => new CurveExtender().Execute());

                var newArc = Assert.Single(drawing.Entities<Arc>());
                Assert.Equal("C-LL", newArc.Layer);
                Assert.Equal(1, newArc.ColorIndex);
            }
        }

        [Fact]
        public void CurveExtenderLeavesNoCogoPointsInTheDrawingWhenItExtendsAnArc()
        {
            string arc = null;
            using (var drawing = new JobDrawing((tr, ms) =>
                arc = JobDrawing.Add(tr, ms, new Arc(new Point3d(0, 50, 0), 10, 0, System.Math.PI / 2))))
            {
                drawing.Answer(arc, "5", "End");
                drawing.Command(() => new CurveExtender().Execute());

                Assert.Single(drawing.Entities<Arc>());
                // The drawing must hold no CogoPoint entities once the arc has been extended.
                Assert.Empty(drawing.Entities<Autodesk.Civil.DatabaseServices.CogoPoint>());
            }
        }
    }
}
