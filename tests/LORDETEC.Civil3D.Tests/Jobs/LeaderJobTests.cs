using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class LeaderJobTests
    {
        [Fact]
        public void LeaderTestPutsALeaderOnItsLayerAtThePickedCurvesMidpointByLength()
        {
            // LEADERTEST's work (its Run): the picked polyline's segments are 30 and 10 long, so its midpoint by
            // length is (20, 0), not its middle vertex; the leader points there from its text 0.3 up and right.
            string handle = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(30, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(30, 10), 0, 0, 0);
                handle = JobDrawing.Add(tr, ms, pline);
            }))
            {
                drawing.Answer(handle);
                drawing.Command(() => typeof(LeaderTestCommand).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new LeaderTestCommand(), new object[] { drawing.Document }));

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal("LEADERTEST_Arrow", leader.Layer);
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(20, 0, 0)) < 1e-6, leader.GetFirstVertex(0).ToString());
                Assert.True(leader.MText.Location.DistanceTo(new Point3d(20.3, 0.3, 0)) < 1e-6);
            }
        }
    }
}
