using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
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
                drawing.Answer(first, second);
                new JoinPline().Execute();

                Assert.Empty(drawing.Entities<Line>());
                var polyline = Assert.Single(drawing.Entities<Polyline>());
                Assert.Equal(3, polyline.NumberOfVertices);
                Assert.Equal(15, polyline.Length, 9);
                Assert.Equal(new Point2d(10, 5), polyline.GetPoint2dAt(2));
            }
        }
    }
}
