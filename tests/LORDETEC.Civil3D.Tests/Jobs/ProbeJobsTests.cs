using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class ProbeJobsTests
    {
        // A lot line (10,10)-(50,10)-last on C-LL over the plane surface z = 100 + 0.1x + 0.2y, 0..100 each way.
        private static JobDrawing LotLineOverASlopedSurface(Point2d last) => new JobDrawing((tr, ms) =>
        {
            var pline = new Polyline();
            pline.AddVertexAt(0, new Point2d(10, 10), 0, 0, 0);
            pline.AddVertexAt(1, new Point2d(50, 10), 0, 0, 0);
            pline.AddVertexAt(2, last, 0, 0, 0);
            JobDrawing.Add(tr, ms, pline, "C-LL");
            var tin = new TinSurface();
            JobDrawing.Add(tr, ms, tin, "C-TOPO");
            tin.AddVertices(new[] { new Point3d(0, 0, 100), new Point3d(100, 0, 110), new Point3d(0, 100, 120), new Point3d(100, 100, 130) });
        });

        [Fact]
        public void PropertyLineSurfaceProbeMakesAFeatureLineThatTakesTheSurfaceElevations()
        {
            // DRT_PROPERTYLINESURFACEPROBE's work: a lot line over a sloped plane surface (z = 100 + 0.1x + 0.2y); the
            // probe makes a feature line from it and runs the Civil assignment and the production populator on it.
            using (var drawing = LotLineOverASlopedSurface(new Point2d(50, 40)))
            {
                ObjectId curveId = drawing.Entities<Polyline>().Single().ObjectId;
                ObjectId surfaceId = drawing.Entities<TinSurface>().Single().ObjectId;

                // A second pick that is no TIN surface stops the probe before it makes anything.
                drawing.Command(() => Assert.False(PropertyLineSurfaceProbeService.Run(drawing.Document, curveId, curveId, drawing.Document.Editor)));
                Assert.Empty(drawing.Entities<FeatureLine>());
                drawing.Command(() => Assert.True(PropertyLineSurfaceProbeService.Run(drawing.Document, curveId, surfaceId, drawing.Document.Editor)));

                var featureLine = Assert.Single(drawing.Entities<FeatureLine>());
                Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                Assert.Equal(new[] { 103.0, 107.0, 113.0 }, points.Cast<Point3d>().Select(p => System.Math.Round(p.Z, 6)));
                Assert.Equal(new Point3d(50, 40, 113), points[points.Count - 1]);
            }
        }

        [Fact]
        public void PropertyLineSurfaceProbeGoesOnPastAVertexOffTheSurface()
        {
            // The lot line's last vertex lies past the surface's east edge: the surface-only phase counts it as a
            // miss, and the probe still makes its feature line.
            using (var drawing = LotLineOverASlopedSurface(new Point2d(150, 10)))
            {
                ObjectId curveId = drawing.Entities<Polyline>().Single().ObjectId;
                ObjectId surfaceId = drawing.Entities<TinSurface>().Single().ObjectId;

                drawing.Command(() => PropertyLineSurfaceProbeService.Run(drawing.Document, curveId, surfaceId, drawing.Document.Editor));

                Assert.Single(drawing.Entities<FeatureLine>());
            }
        }

        [Fact]
        public void XrefWriteBackProbeReportsTheXrefAndRoundTripsItsCurvesOnACopy()
        {
            // DRT_XREFWRITEBACKPROBE's work (its Run; the command's start names WPF): a drawing that references a
            // site drawing beside it holding a lot line and a right-of-way polyline. The report names the xref, its
            // layers and curves, and the copy keeps their handles and takes their geometry back; the site drawing is
            // left as it was.
            string folder = Path.GetTempPath(), xrefName = "lordetec-site-" + Guid.NewGuid().ToString("N") + ".dwg";
            string xrefPath = Path.Combine(folder, xrefName);
            var site = new Database(true, true);
            using (var tr = site.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(site.CurrentSpaceId, OpenMode.ForWrite);
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(60, 0, 0)), "C-LL");
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 10), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(60, 10), 0.2, 0, 0);
                pline.AddVertexAt(2, new Point2d(80, 30), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline, "C-RW");
                tr.Commit();
            }
            site.SaveAs(xrefPath, DwgVersion.Current);
            string siteText = File.ReadAllText(xrefPath);
            DateTime start = DateTime.Now.AddSeconds(-1);
            try
            {
                using (var drawing = new JobDrawing((tr, ms) =>
                {
                    var blocks = (BlockTable)tr.GetObject(ms.Database.BlockTableId, OpenMode.ForWrite);
                    var xref = new BlockTableRecord { Name = "SITE", PathName = xrefName };
                    blocks.Add(xref);
                    tr.AddNewlyCreatedDBObject(xref, true);
                }))
                {
                    typeof(XrefWriteBackProbeCommand).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(new XrefWriteBackProbeCommand(), new object[] { drawing.Document });
                }

                var report = JObject.Parse(File.ReadAllText(NewestReport("xref-writeback-probe-*.json", start)));
                Assert.Equal(1, (int)report["xrefCount"]);
                var entry = (JObject)report["xrefs"][0];
                Assert.Equal("SITE", (string)entry["blockName"]);
                Assert.True((bool)entry["resolved"]);
                Assert.Equal(2, (int)entry["curveCount"]);
                Assert.True((bool)entry["sampleCurveIsXrefDefinitionCurve"]);
                Assert.Equal(new[] { "C-LL", "C-RW" }, entry["layerSample"].Select(t => (string)t));
                var roundTrip = (JObject)entry["roundTrip"];
                Assert.Equal(2, (int)roundTrip["handlesResolvedInFile"]);
                Assert.Equal(2, (int)roundTrip["geometryReplayed"]);
                Assert.True((bool)roundTrip["pass"], roundTrip.ToString());
                Assert.Equal(siteText, File.ReadAllText(xrefPath));
            }
            finally
            {
                File.Delete(xrefPath);
            }
        }

        [Fact]
        public void HeadlessAutofixProbeReportsADrawingWithNoWizardLayerSelection()
        {
            // BRIBERIX_XREFHEADLESSAUTOFIX's work (its Run): without the wizard's layer roles for the drawing it runs
            // nothing and says so in its report. (With them it builds the 2D work object, whose WPF review manager
            // Mono can't load, so the 2D run and its autofix can't be reached here.)
            DateTime start = DateTime.Now.AddSeconds(-1);
            string name;
            using (var drawing = new JobDrawing((tr, ms) => JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(60, 0, 0)), "C-LL")))
            {
                name = drawing.Document.Name;
                typeof(XrefHeadlessAutofixProbeCommand).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new XrefHeadlessAutofixProbeCommand(), new object[] { drawing.Document });
            }

            var report = JObject.Parse(File.ReadAllText(NewestReport("xref-headless-autofix-*.json", start)));
            Assert.Equal("xref-headless-autofix", (string)report["probe"]);
            Assert.Equal(name, (string)report["drawing"]);
            Assert.Equal("No persisted wizard layer selection for this drawing (WizardState.json).", (string)report["error"]);
            Assert.Empty(report["hangs"]);
        }

        // The newest report a probe wrote to the plug-in's log folder since the test started.
        private static string NewestReport(string pattern, DateTime since)
        {
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDETEC", "Civil3D", "Logs");
            return new DirectoryInfo(logs).GetFiles(pattern).Where(f => f.LastWriteTime >= since)
                .OrderByDescending(f => f.LastWriteTime).Select(f => f.FullName).First();
        }
    }
}
