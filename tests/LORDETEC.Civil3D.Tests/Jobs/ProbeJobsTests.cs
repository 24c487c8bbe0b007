using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Services;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class ProbeJobsTests
    {
        [Fact]
        public void PropertyLineSurfaceProbeMakesAFeatureLineThatTakesTheSurfaceElevations()
        {
            // DRT_PROPERTYLINESURFACEPROBE's work: a lot line over a sloped plane surface (z = 100 + 0.1x + 0.2y); the
            // probe makes a feature line from it and runs the Civil assignment and the production populator on it.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(10, 10), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(50, 10), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(50, 40), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline, "C-LL");
                var tin = new TinSurface();
                JobDrawing.Add(tr, ms, tin, "C-TOPO");
                tin.AddVertices(new[] { new Point3d(0, 0, 100), new Point3d(100, 0, 110), new Point3d(0, 100, 120), new Point3d(100, 100, 130) });
            }))
            {
                ObjectId curveId = drawing.Entities<Polyline>().Single().ObjectId;
                ObjectId surfaceId = drawing.Entities<TinSurface>().Single().ObjectId;

                // A second pick that is no TIN surface stops the probe before it makes anything.
                Assert.False(PropertyLineSurfaceProbeService.Run(drawing.Document, curveId, curveId, drawing.Document.Editor));
                Assert.Empty(drawing.Entities<FeatureLine>());
                Assert.True(PropertyLineSurfaceProbeService.Run(drawing.Document, curveId, surfaceId, drawing.Document.Editor));

                var featureLine = Assert.Single(drawing.Entities<FeatureLine>());
                Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                Assert.Equal(new[] { 103.0, 107.0, 113.0 }, points.Cast<Point3d>().Select(p => System.Math.Round(p.Z, 6)));
                Assert.Equal(new Point3d(50, 40, 113), points[points.Count - 1]);
            }
        }
    }
}
