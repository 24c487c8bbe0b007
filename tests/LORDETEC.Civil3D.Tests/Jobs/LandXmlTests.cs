/*
 * Tests LandXmlImportService on a JobDrawing. Importing a corridor export must build one
 * alignment, profile, assembly, corridor and TIN surface named from the road, and these must
 * survive a save and re-read. Listing the data folder must report each file's road count and mark
 * sidecars and files that fail to parse. Console output is captured to check the service's
 * messages, and the import runs inside JobDrawing.Command so it sees a locked document as in a
 * modal command.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Experiments.LandXml;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    /// <summary>
    /// In the Jobs collection, so it never runs at the same time as the other tests that open
    /// drawings in the host.
    /// </summary>
    [Collection("Jobs")]
    public class LandXmlTests
    {
        // tests/LORDETEC.Civil3D.Tests/Data/corridor-data.json: one road, "Main St", a 100 ft line east then a
        // quarter circle of radius 100 turning left to (200, 100), from station 1000; PVIs 1000/100, 1100/102 with
        // a 40 ft parabola, 1257.08/100; a plane surface rising 0.02 to the east, its four faces making an L:
        // (0..100, -10..10) and (0..50, 10..40).
        private static readonly string Export = FindData("corridor-data.json");

        [Fact]
        public void CorridorImportBuildsAlignmentProfileAssemblyCorridorAndSurface()
        {
            using (var drawing = new JobDrawing((tr, ms) => { }))
            {
                // Command locks the document and leaves application context while the import runs;
                // Capture collects what the service writes to Console.
                string output = Capture(() => drawing.Command(() => LandXmlImportService.ImportFromFile(drawing.Document, Export)));
                Assert.Contains("Reproduced 1 road(s).", output);

                var alignment = Assert.Single(drawing.Entities<Alignment>());
                Assert.Equal("Main St", alignment.Name);
                // 100 ft of tangent plus a quarter circle of radius 100, whose length is 2π·100/4
                // = 50π.
                Assert.Equal(100 + 50 * Math.PI, alignment.Length, 6);
                Assert.Equal(1000, alignment.StartingStation);
                // Checked by distance within 1e-6; the end point's string serves as the failure
                // message.
                Assert.True(alignment.EndPoint.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(200, 100, 0)) < 1e-6, alignment.EndPoint.ToString());

                var profile = Assert.Single(drawing.Entities<Profile>());
                Assert.Equal("Main St_Profile", profile.Name);
                Assert.Equal(alignment.ObjectId, profile.AlignmentId);
                // The 40 ft curve spans stations 1080 to 1120, so 1050 is on the 0.02 tangent from
                // PVI 1000: 100 + 50·0.02 = 101.
                Assert.Equal(101, profile.ElevationAt(1050), 6);
                // Mid-curve: 102 less an eighth of the grade change (0.02 to -2/157.08) times the 40 ft length.
                Assert.Equal(102 + (-2 / 157.08 - 0.02) * 40 / 8, profile.ElevationAt(1100), 6);

                var assembly = Assert.Single(drawing.Entities<Assembly>());
                Assert.Equal("Main St_Assembly", assembly.Name);

                var corridor = Assert.Single(drawing.Entities<Corridor>());
                Assert.Equal("Main St", corridor.Name);
                // The first baseline must use the alignment and profile built above, and its first
                // region the assembly.
                var baseline = corridor.Baselines[0];
                Assert.Equal(alignment.ObjectId, baseline.AlignmentId);
                Assert.Equal(profile.ObjectId, baseline.ProfileId);
                Assert.Equal(assembly.ObjectId, baseline.BaselineRegions[0].AssemblyId);
                Assert.Equal("Main St_Top", corridor.CorridorSurfaces[0].Name);

                // The faces bound the TIN: the notch of the L, inside the points' hull, is not surface.
                var surface = Assert.Single(drawing.Entities<TinSurface>());
                Assert.Equal("Main St_Surface", surface.Name);
                // (25,30) lies in the (0..50, 10..40) face, so the surface has an elevation there.
                Assert.Equal(100.3, surface.FindElevationAtXY(25, 30), 6);
                // (60,15) is east of x=50 and north of y=10, inside the notch, so the lookup
                // throws ArgumentException instead of returning an elevation.
                Assert.Throws<ArgumentException>(() => surface.FindElevationAtXY(60, 15));

                // What was built is written into the drawing and read back.
                string saved = Path.Combine(Path.GetTempPath(), "lordetec-landxml-" + Guid.NewGuid().ToString("N") + ".json");
                try
                {
                    // Saves the live drawing, then a separate Database reads the file, so the
                    // checks use objects rebuilt from disk rather than the open document's.
                    drawing.Database.SaveAs(saved, DwgVersion.Current);
                    // Built without a default drawing and with no document, ready for ReadDwgFile.
                    using (var copy = new Database(false, true))
                    {
                        copy.ReadDwgFile(saved, FileOpenMode.OpenForReadAndAllShare, true, null);
                        using (var tr = copy.TransactionManager.StartTransaction())
                        {
                            var ms = (BlockTableRecord)tr.GetObject(copy.CurrentSpaceId, OpenMode.ForRead);
                            var objects = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                            // Re-read values must match the live ones to six decimals.
                            Assert.Equal(alignment.Length, objects.OfType<Alignment>().Single().Length, 6);
                            Assert.Equal(profile.ElevationAt(1100), objects.OfType<Profile>().Single().ElevationAt(1100), 6);
                            Assert.Equal("Main St_Assembly", objects.OfType<Assembly>().Single().Name);
                            tr.Commit();
                        }
                    }
                }
                finally
                {
                    File.Delete(saved);
                }
            }
        }

        [Fact]
        public void CorridorListShowsEachExportWithItsRoadCountAndMarksSidecarsAndUnreadableFiles()
        {
            // Files go into the folder the service lists; a random eight-character tag ties each
            // expected line to this run's files.
            string dir = LandXmlDataPath.GetDataDirectory();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string export = Path.Combine(dir, tag + "-data.json");
            // The _linework suffix is what the expected line below marks as a linework sidecar.
            string sidecar = Path.Combine(dir, tag + "_linework.json");
            string broken = Path.Combine(dir, tag + "-broken.json");
            File.Copy(Export, export);
            File.WriteAllText(sidecar, "{ \"roads\": [] }");
            // Truncated JSON: the listing must show (parse error) for it and still list the other
            // two files.
            File.WriteAllText(broken, "{ \"roads\": [");
            try
            {
                using (var drawing = new JobDrawing((tr, ms) => { }))
                {
                    string[] lines = Capture(() => LandXmlImportService.ListDataFiles(drawing.Document)).Split('\n');
                    Assert.Contains(lines, l => l.Contains(tag + "-data.json") && l.Contains("1 roads") && l.Contains("2024-05-01T12:00:00Z"));
                    Assert.Contains(lines, l => l.Contains(tag + "_linework.json") && l.Contains("0 roads") && l.Contains("[linework sidecar]"));
                    Assert.Contains(lines, l => l.Contains(tag + "-broken.json") && l.Contains("(parse error)"));
                }
            }
            finally
            {
                File.Delete(export);
                File.Delete(sidecar);
                File.Delete(broken);
            }
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores the previous writer even if the action
        /// throws, so a failing call cannot leave output redirected.
        /// </summary>
        private static string Capture(Action action)
        {
            var writer = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        private static string FindData(string name)
        {
            // Climbs from the binaries' folder through each parent until
            // tests/LORDETEC.Civil3D.Tests/Data/name exists; reaching the root throws
            // FileNotFoundException, which surfaces when Export, a static field, is first
            // initialized.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "tests", "LORDETEC.Civil3D.Tests", "Data", name);
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException(name);
        }
    }
}
