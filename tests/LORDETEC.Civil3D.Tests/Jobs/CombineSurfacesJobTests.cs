/*
 * Checks the surface-combining command by building a drawing with two flat TIN surfaces, answering
 * its prompts with picked handles and a surface name, and calling its Run directly. The surfaces
 * are then read back from the drawing. The first test expects a third surface spanning both
 * sources. The second expects that a single pick, or a cancelled name, adds nothing.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class CombineSurfacesJobTests
    {
        // COMBINE_SURFACES' command method first opens the progress palette (WPF); its Run does the work.
        private sealed class Combine : CombineSurfacesCommand
        {
            public void RunOn(Document doc) => Run(doc);
        }

        private static string Surface(Transaction tr, BlockTableRecord ms, string name, double x0, double z)
        {
            var id = TinSurface.Create(ms.Database, name);
            var surface = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
            // The four corners of an 8 by 10 rectangle starting at x0, all at elevation z, so
            // every point inside reads z; the handle string returned is what the pick prompt is
            // answered with.
            surface.AddVertices(new[] { new Point3d(x0, 0, z), new Point3d(x0 + 8, 0, z), new Point3d(x0, 10, z), new Point3d(x0 + 8, 10, z) });
            return id.Handle.ToString();
        }

        [Fact]
        public void CombineSurfacesPastesTheTwoPickedSurfacesIntoOneNewSurface()
        {
            // Two flat surfaces, at 1 (x 0..8) and at 3 (x 12..20), a line that is no surface, then the name.
            string low = null, high = null, line = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                low = Surface(tr, ms, "Low", 0, 1);
                high = Surface(tr, ms, "High", 12, 3);
                line = JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(5, 5, 0)));
            }))
            {
                // The picks are separated by commas and include the line, yet all three asserted
                // surfaces appear, so the non-surface pick does not stop the combine.
                drawing.Answer(low + "," + line + "," + high, "Site");
                drawing.Command(() => new Combine().RunOn(drawing.Document));

                var surfaces = drawing.Entities<TinSurface>();
                Assert.Equal(new[] { "Low", "High", "Site" }, surfaces.Select(s => s.Name));
                var site = surfaces[2];
                // One TIN over both: flat on each source, and bridging the gap between them.
                Assert.Equal(1, site.FindElevationAtXY(4, 5), 9);
                Assert.Equal(3, site.FindElevationAtXY(16, 5), 9);
                // x = 10 lies midway between Low's east edge at 8 and High's west edge at 12, so
                // the triangles bridging the gap give (1 + 3) / 2 = 2.
                Assert.Equal(2, site.FindElevationAtXY(10, 5), 9);
                // Low still reads 1, so the source surfaces stay in the drawing unchanged.
                Assert.Equal(1, surfaces[0].FindElevationAtXY(4, 5), 9);
            }
        }

        [Fact]
        public void OneSurfaceOrABlankNameCombinesNothing()
        {
            string low = null, high = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                low = Surface(tr, ms, "Low", 0, 1);
                high = Surface(tr, ms, "High", 12, 3);
            }))
            {
                drawing.Answer(low);
                drawing.Command(() => new Combine().RunOn(drawing.Document));
                // Two valid picks this time, but the name prompt is cancelled.
                drawing.Answer(low + " " + high, "*Cancel*");
                drawing.Command(() => new Combine().RunOn(drawing.Document));

                Assert.Equal(2, drawing.Entities<TinSurface>().Count);
            }
        }
    }
}
