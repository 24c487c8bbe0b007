/*
 * Exercises the wrap of drawing geometry into the JSON the wizard receives, plus the cache that
 * lets a wrap be re-sent. The first two tests build a drawing in memory, wrap the entities on the
 * chosen layers with BlockLotElementsInitializationService.WrapSelectedGeometryEdges, then turn
 * the edges into a lot block and corridors with SimplifyJsonProcessor.ConvertEdges and serialize
 * them with WrapSelectedGeometryPayload.TryBuild inside an open transaction. The third test
 * touches no drawing: it stores and looks up a payload in WrapPreviewCache under a signature, with
 * an epoch and revision read from DrawingRevisionTracker, both of which are static and so are
 * reset in finally.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    /// <summary>
    /// Tests in the xUnit "Jobs" collection do not run in parallel with one another.
    /// </summary>
    [Collection("Jobs")]
    public class WrapGeometryJobTests
    {
        [Fact]
        public void WrapGeometryWrapsTheLotLinesAndRightOfWayOnTheWizardsLayers()
        {
            // WRAPGEOMETRY's work past its work object (GradingFeatureLines2DWork holds a WPF review manager, which
            // Mono can't load): the wrap of what lies on the wizard's layers, then the payload the wizard is sent. A
            // lot and a right-of-way line on chosen layers; a curb on a layer not chosen stays out.
            string lot = null, rightOfWay = null;
            // The setup lambda keeps the handles that JobDrawing.Add returns so the payload's
            // Handle fields can be checked against the entities that were actually drawn.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                // A closed 60 by 120 rectangle has four straight spans, and the payload later
                // shows them as four SubEdgeWrappers under a single lot_line entry.
                var ring = new Polyline();
                ring.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                ring.AddVertexAt(1, new Point2d(60, 0), 0, 0, 0);
                ring.AddVertexAt(2, new Point2d(60, 120), 0, 0, 0);
                ring.AddVertexAt(3, new Point2d(0, 120), 0, 0, 0);
                ring.Closed = true;
                lot = JobDrawing.Add(tr, ms, ring, "C-LL");
                rightOfWay = JobDrawing.Add(tr, ms, new Line(new Point3d(-10, 130, 0), new Point3d(70, 130, 0)), "C-RW");
                // C-CURB has no role in the selection below, so the curb must not be wrapped and
                // must not reach the callback.
                JobDrawing.Add(tr, ms, new Line(new Point3d(-10, 140, 0), new Point3d(70, 140, 0)), "C-CURB");
            }))
            {
                // The roles and layers the wizard chose, as the work object keeps them.
                var selected = new Dictionary<string, List<LayerModel>>
                {
                    ["lot_line"] = new List<LayerModel> { new LayerModel("lot_line", "C-LL") },
                    ["right_of_way"] = new List<LayerModel> { new LayerModel("right_of_way", "C-RW") }
                };
                // The callback records one "role:layer" entry per wrapped entity, so the assertion
                // shows exactly what was taken and that the curb was left out.
                var wrapped = new List<string>();
                var edges = new BlockLotElementsInitializationService(drawing.Document.Editor, drawing.Document, new ProgressReportingService())
                    .WrapSelectedGeometryEdges(selected, new List<SimplifiedEdgeAttributes>(), false, new SiteManager(),
                        onEntityWrapped: (role, layer) => wrapped.Add(role + ":" + layer));
                Assert.Equal(new[] { "lot_line:C-LL", "right_of_way:C-RW" }, wrapped);

                string json;
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    // Both the conversion and the payload build run inside an open transaction,
                    // which is committed afterwards.
                    SimplifyJsonProcessor.ConvertEdges(edges, out var lotBlock, out var corridors);
                    // TryBuild reports success through its return value; its last out value is not
                    // used here.
                    Assert.True(WrapSelectedGeometryPayload.TryBuild(lotBlock, corridors, "Wrap test", 300 * 1024 * 1024, out json, out _));
                    tr.Commit();
                }
                // The payload the wizard gets: the lot as one ring of four sides, the right-of-way line, no corridors.
                var payload = JObject.Parse(json);
                var lotLines = (JArray)payload["LotBlockElements"]["lot_line"];
                Assert.Equal(lot, (string)Assert.Single(lotLines)["Handle"]);
                Assert.Equal(4, ((JArray)lotLines[0]["SubEdgeWrappers"]).Count);
                Assert.Equal(rightOfWay, (string)Assert.Single((JArray)payload["LotBlockElements"]["right_of_way"])["Handle"]);
                // No corridor role was chosen, so Corridors is an empty object and not missing.
                Assert.Empty((JObject)payload["Corridors"]);
                Assert.Equal("Wrap test", (string)payload["Metadata"]["ProjectName"]);
            }
        }

        [Fact]
        public void AClockwiseArcOfAFeatureLineIsWrappedAsItsOwnQuarterArc()
        {
            // A lot-line feature line (0,0)->(10,0) whose span has bulge -0.41421: a clockwise quarter arc of radius
            // 7.071 about (5,-5), bulging to +Y.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                // A bulge of -0.41421 is tan(θ/4), so θ is about 90°; the negative sign makes the
                // arc clockwise. Over the 10-unit chord the radius is 10 / (2·sin 45°) = 7.071,
                // about the centre (5,-5).
                pline.AddVertexAt(0, new Point2d(0, 0), -0.41421, 0, 0);
                pline.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline);
                ((Entity)tr.GetObject(Autodesk.Civil.DatabaseServices.FeatureLine.Create("", pline.ObjectId), OpenMode.ForWrite)).Layer = "C-LL";
            }))
            {
                var selected = new Dictionary<string, List<LayerModel>> { ["lot_line"] = new List<LayerModel> { new LayerModel("lot_line", "C-LL") } };
                // No onEntityWrapped callback is passed here, since this test checks only the
                // payload.
                var edges = new BlockLotElementsInitializationService(drawing.Document.Editor, drawing.Document, new ProgressReportingService())
                    .WrapSelectedGeometryEdges(selected, new List<SimplifiedEdgeAttributes>(), false, new SiteManager());
                string json;
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    SimplifyJsonProcessor.ConvertEdges(edges, out var lotBlock, out var corridors);
                    Assert.True(WrapSelectedGeometryPayload.TryBuild(lotBlock, corridors, "Wrap test", 300 * 1024 * 1024, out json, out _));
                    tr.Commit();
                }
                // A single lot_line entry with a single sub-edge shows the arc is kept whole, not
                // split or flattened into chords.
                var arc = Assert.Single((JArray)Assert.Single((JArray)JObject.Parse(json)["LotBlockElements"]["lot_line"])["SubEdgeWrappers"]);
                // Length is r·θ = 7.071·π/2 = 11.107, and the midpoint is the arc's top, (5, -5 +
                // 7.071) = (5, 2.071).
                Assert.Equal(11.107, (double)arc["Length"], 3);
                Assert.Equal(5, (double)arc["Midpoint"]["X"], 3);
                Assert.Equal(2.071, (double)arc["Midpoint"]["Y"], 3);
                Assert.True((bool)arc["IsClockwise"]);
            }
        }

        [Fact]
        public void AWrapIsReusedOnlyForTheSamePicksModeAndDrawingRevision()
        {
            // WRAPGEOMETRY re-sends its last payload instead of wrapping again while the picks, project, wizard mode
            // and drawing revision are unchanged.
            const string drawing = "C:/Projects/Site.dwg";
            var picks = new Dictionary<string, List<string>> { ["lot_line"] = new List<string> { "LL-B", "LL-A" }, ["right_of_way"] = new List<string> { "RW" } };
            // These are the same picks as above, with the roles listed in the other order and the
            // lot-line handles reversed.
            var reordered = new Dictionary<string, List<string>> { ["right_of_way"] = new List<string> { "RW" }, ["lot_line"] = new List<string> { "LL-A", "LL-B" } };
            DrawingRevisionTracker.Start(drawing);
            try
            {
                // The signature is built from the picks, the project name "Site" and a null wizard
                // mode.
                string signature = WrapPreviewCache.ComputeSignature(picks, "Site", null);
                // The cached payload "{}" and version "v1" are stored for the drawing path, tagged
                // with the tracker's epoch and revision at the time of storing.
                WrapPreviewCache.Store(drawing, signature, "{}", "v1", DrawingRevisionTracker.CurrentEpoch(drawing), DrawingRevisionTracker.CurrentRevision(drawing));

                // A lookup with the reordered picks still hits, so the signature does not depend
                // on the order of roles or handles.
                Assert.True(WrapPreviewCache.TryGet(drawing, WrapPreviewCache.ComputeSignature(reordered, "Site", null),
                    DrawingRevisionTracker.CurrentEpoch(drawing), DrawingRevisionTracker.CurrentRevision(drawing), out string json, out string version));
                Assert.Equal("{}", json);
                Assert.Equal("v1", version);
                // Changing the mode to "2D" or the project to "Other" yields a different
                // signature, so neither could reuse this entry.
                Assert.NotEqual(signature, WrapPreviewCache.ComputeSignature(picks, "Site", "2D"));
                Assert.NotEqual(signature, WrapPreviewCache.ComputeSignature(picks, "Other", null));

                // NoteChange advances the revision, so the stored entry no longer matches and the
                // lookup misses.
                DrawingRevisionTracker.NoteChange();
                Assert.False(WrapPreviewCache.TryGet(drawing, signature,
                    DrawingRevisionTracker.CurrentEpoch(drawing), DrawingRevisionTracker.CurrentRevision(drawing), out _, out _));
            }
            finally
            {
                // The tracker and cache are static, so they are cleared here to keep this state
                // out of later tests.
                DrawingRevisionTracker.Stop();
                WrapPreviewCache.Invalidate(drawing);
            }
        }
    }
}
