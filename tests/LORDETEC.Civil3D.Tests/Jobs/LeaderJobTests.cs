using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class LeaderJobTests
    {
        [Fact]
        public void LeaderTestPutsARedLeaderOnTheCurvesMidpointByLength()
        {
            // LEADERTEST's work: the midpoint by length of an L-shaped polyline (10 + 10) is its corner, and the
            // leader made there points at it with its text 0.3 up and to the right.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(10, 10), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline);
            }))
            {
                var curve = Assert.Single(drawing.Entities<Polyline>());
                // The command's own lock, as the host takes it for LEADERTEST.
                using (drawing.Document.LockDocument())
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    Point3d midpoint = MidPoint.GetMidpointByLength((Curve)tr.GetObject(curve.ObjectId, OpenMode.ForRead));
                    Assert.True(midpoint.DistanceTo(new Point3d(10, 0, 0)) < 1e-6, midpoint.ToString());

                    new LabelManager(drawing.Database, drawing.Document.Editor).CreateLeaderLabel(
                        new { Header = "Test Error" },
                        new Point3dWrapper(midpoint.X, midpoint.Y, midpoint.Z),
                        new Point3dWrapper(midpoint.X + 0.3, midpoint.Y + 0.3, midpoint.Z),
                        "LEADERTEST_Arrow", Color.FromRgb(255, 0, 0), out ObjectId leaderId,
                        curve.ObjectId, ProcessType.Overlaps, "Arrow Leader Test", "midpoint and arrow tip");
                    Assert.False(leaderId.IsNull);
                    tr.Commit();
                }

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal("LEADERTEST_Arrow", leader.Layer);
                Assert.Equal(1, leader.LeaderLineCount);
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(10, 0, 0)) < 1e-6);
                Assert.Equal("Arrow Leader Test\\Pmidpoint and arrow tip", leader.MText.Contents);
                Assert.True(leader.MText.Location.DistanceTo(new Point3d(10.3, 0.3, 0)) < 1e-6);
            }
        }
    }
}
