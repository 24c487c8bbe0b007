using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class GradingExportJobTests
    {
        // The plug-in host sessions of other tests end the plug-in in this process, and its Terminate marks the
        // application as shutting down for good (handles then resolve to nothing); a job here starts as in a fresh host.
        public GradingExportJobTests()
        {
            foreach (var name in new[] { "_applicationShutdownInProgress", "_documentCloseStartedUtcTicks" })
            {
                var field = typeof(LORDETEC.Civil3D.Common.Managers.DocumentManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                field.SetValue(null, System.Convert.ChangeType(0, field.FieldType));
            }
        }

        // A site "Lots" holding one feature line made from an L-shaped polyline at elevation 0.
        private static JobDrawing LotDrawing(out string featureLine)
        {
            string handle = null;
            var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(20, 20), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline, "C-LL");
                var site = Site.Create(CivilDocument.GetCivilDocument(ms.Database), "Lots");
                handle = FeatureLine.Create("", pline.ObjectId, site).Handle.ToString();
            });
            featureLine = handle;
            return drawing;
        }

        // The lot set as the grading panel posts it, read as its view model reads it: one lot whose central lot line
        // runs along the feature line's first leg from 100 to 101, with a grade break of 100.2 halfway.
        private static BlockLots Graded(string featureLine, string more = "")
        {
            Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                "{\"uuid\":\"set-1\",\"project_id\":\"p-1\",\"active_project_export_ids\":[\"set-1\"],\"export_settings\":{}," + more +
                "\"elements\":[{\"id_lot\":1,\"elements\":{\"lot_lines_central\":[{\"handleId\":\"" + featureLine + "\"," +
                "\"featureline_reference_handleid\":\"" + featureLine + "\",\"segment\":[[0,0,100],[20,0,101]]," +
                "\"sub_segments\":[{\"segment\":[[0,0,100],[10,0,100.2],[20,0,101]]}]}]}}]}"), out var blockLots));
            return blockLots;
        }

        private static Point3d[] Points(JobDrawing drawing) =>
            drawing.Entities<FeatureLine>().Single().GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToArray();

        private static readonly Point3d[] Flat = { new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 20, 0) };

        [Fact]
        public void LotZoneGradingElevatesTheSiteFeatureLineAndBuildsTheLotSetSurface()
        {
            // LOTZONEGRADING's panel (WebView2) posts the graded lot set; its view model (which names WebView2 types)
            // hands it with the grading site to this export: the lot line's ends and grade break become the feature
            // line's elevations at once, and the next idle writes the lot set's surface from the graded line.
            // Its drainage check point lies 0.1 off the lot set's surface, beside the lot line.
            using (var drawing = LotDrawing(out string fl))
            {
                var drainage = "\"drainage_check\":[{\"x\":10,\"y\":-0.1,\"z\":100.2}],\"export_settings\":{\"drainage_labels\":true},";
                var set = Graded(fl, drainage);
                set.ExportSettings.LotType = true;
                var export = new UpdateGradingFeatureLines(set, new SiteModel("Lots"));
                export.Execute();
                Assert.True(export.IsExportScheduled, export.ImmediateResult?.ErrorMessage);
                var graded = new[] { new Point3d(0, 0, 100), new Point3d(10, 0, 100.2), new Point3d(20, 0, 101), new Point3d(20, 20, 0) };
                Assert.Equal(graded, Points(drawing));

                CoreApplication.RaiseIdle();
                Assert.Equal(ExportStatus.Succeeded, export.ImmediateResult.Status);
                Assert.Equal(LORDETEC.Civil3D.Common.Managers.LayerManager.GRADED_FEATURELINES_STYLE_NAME, drawing.Entities<FeatureLine>().Single().StyleName);
                var surface = Assert.Single(drawing.Entities<TinSurface>());
                Assert.Equal("lordetec_surface_set-1", surface.Name);
                Assert.Equal(100.2, surface.FindElevationAtXY(10, 0), 9);
                Assert.Equal(101, surface.FindElevationAtXY(20, 0), 9);
                // The drainage label goes where the point snaps onto the surface's edge.
                Assert.True(drawing.Entities<SurfaceElevationLabel>().Single().GeometricExtents.MinPoint.DistanceTo(new Point3d(10, 0, 100.2)) < 1e-9);
                Assert.StartsWith("Lot 1", Assert.Single(drawing.Entities<MText>()).Contents);

                // Exported again, the set's lot label is drawn anew in place of the old one.
                var again = new UpdateGradingFeatureLines(set, new SiteModel("Lots"));
                again.Execute();
                CoreApplication.RaiseIdle();
                Assert.Equal(ExportStatus.Succeeded, again.ImmediateResult.Status);
                Assert.Single(drawing.Entities<MText>());
            }
        }

        [Fact]
        public void ASurfaceOnALockedLayerIsLeftAloneAndTheLotSetSurfaceIsStillBuilt()
        {
            // The drawing already holds a ground surface of another name on a locked layer.
            using (var drawing = LotDrawing(out string fl))
            {
                drawing.Command(() =>
                {
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        var layers = (LayerTable)tr.GetObject(drawing.Database.LayerTableId, OpenMode.ForWrite);
                        var locked = new LayerTableRecord { Name = "C-TOPO", IsLocked = true };
                        layers.Add(locked);
                        tr.AddNewlyCreatedDBObject(locked, true);
                        ((TinSurface)tr.GetObject(TinSurface.Create(drawing.Database, "EG"), OpenMode.ForWrite)).Layer = "C-TOPO";
                        tr.Commit();
                    }
                });
                var export = new UpdateGradingFeatureLines(Graded(fl), new SiteModel("Lots"));
                export.Execute();
                CoreApplication.RaiseIdle();

                Assert.Equal(ExportStatus.Succeeded, export.ImmediateResult.Status);
                Assert.Equal(new[] { "EG", "lordetec_surface_set-1" }, drawing.Entities<TinSurface>().Select(s => s.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void UpdateGradingFeatureLinesByHandHasNoLotSetAndChangesNothing()
        {
            // UPDATEGRADINGFL runs the same export with nothing posted: it is refused before any drawing work.
            using (var drawing = LotDrawing(out _))
            {
                var export = new UpdateGradingFeatureLines();
                export.Execute();

                Assert.False(export.IsExportScheduled);
                Assert.Equal(ExportStatus.ValidationFailed, export.ImmediateResult.Status);
                Assert.Equal("missing_block_lots", export.ImmediateResult.ErrorCode);
                Assert.Equal(Flat, Points(drawing));
            }
        }

        [Fact]
        public void AnUnknownSiteOrALotSetWithoutUuidIsRefusedAndALimitOfGradeLineKeepsItsElevations()
        {
            using (var drawing = LotDrawing(out string fl))
            {
                var elsewhere = new UpdateGradingFeatureLines(Graded(fl), new SiteModel("Other"));
                elsewhere.Execute();
                Assert.Equal("grading_site_not_found", elsewhere.ImmediateResult.ErrorCode);

                var noUuid = Graded(fl);
                noUuid.Uuid = " ";
                var unnamed = new UpdateGradingFeatureLines(noUuid, new SiteModel("Lots"));
                unnamed.Execute();
                Assert.Equal("missing_block_lots_uuid", unnamed.ImmediateResult.ErrorCode);
                Assert.Equal(Flat, Points(drawing));

                // A lot line on a limit-of-grade feature line is left out of the re-elevation; the line goes into the
                // lot set's surface as it stands.
                var limit = new UpdateGradingFeatureLines(Graded(fl, "\"limit_of_grade_handles\":[\"" + fl + "\"],"), new SiteModel("Lots"));
                limit.Execute();
                Assert.True(limit.IsExportScheduled);
                Assert.Equal(Flat, Points(drawing));
                CoreApplication.RaiseIdle();
                Assert.Equal(ExportStatus.Succeeded, limit.ImmediateResult.Status);
                Assert.Equal(0, drawing.Entities<TinSurface>().Single().FindElevationAtXY(10, 0), 9);
            }
        }

        [Fact]
        public void AZoneOnlyLotSetIsExportedFromItsBoundaryAndAnEmptyOneIsRefused()
        {
            // A zone export carries no lot lines: the next idle writes the zone's surface from its 3D boundary.
            using (var drawing = LotDrawing(out string fl))
            {
                Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                    "{\"uuid\":\"zone-set\",\"project_id\":\"p-1\",\"active_project_export_ids\":[\"zone-set\"],\"export_settings\":{},\"export_item_type\":\"zone\"," +
                    "\"elements\":[{\"id_lot\":1,\"elements\":{\"zone\":{\"uuid\":\"z-1\",\"zone_type\":\"zone\"," +
                    "\"zone_boundary_3d\":[[0,0,50],[30,0,50],[30,30,52],[0,30,52],[0,0,50]]}}}]}"), out var blockLots));
                var export = new UpdateGradingFeatureLines(blockLots, new SiteModel("Lots"));
                export.Execute();
                Assert.True(export.IsExportScheduled, export.ImmediateResult?.ErrorMessage);
                CoreApplication.RaiseIdle();

                Assert.Equal(ExportStatus.Succeeded, export.ImmediateResult.Status);
                var surface = Assert.Single(drawing.Entities<TinSurface>());
                Assert.Equal("lordetec_zonesurface_zone-set_zone1", surface.Name);
                Assert.Equal(51, surface.FindElevationAtXY(15, 15), 9);
                Assert.Equal(Flat, Points(drawing));

                // A zone elsewhere whose export would re-elevate a neighbour's lot line: the line doesn't reach the
                // zone, so it is declined and keeps its elevations.
                Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                    "{\"uuid\":\"far-set\",\"project_id\":\"p-1\",\"active_project_export_ids\":[\"far-set\"],\"export_settings\":{},\"export_item_type\":\"zone\"," +
                    "\"elements\":[{\"id_lot\":1,\"elements\":{\"zone\":{\"uuid\":\"z-2\",\"zone_type\":\"zone\"," +
                    "\"zone_boundary_3d\":[[100,100,50],[130,100,50],[130,130,52],[100,130,52],[100,100,50]]}}}]," +
                    "\"adjacent_lot_elevation_lots\":[{\"id_lot\":2,\"elements\":{\"lot_lines_central\":[{\"handleId\":\"" + fl + "\"," +
                    "\"featureline_reference_handleid\":\"" + fl + "\",\"segment\":[[0,0,100],[20,0,101]]}]}}]}"), out var farZone));
                new UpdateGradingFeatureLines(farZone, new SiteModel("Lots")).Execute();
                CoreApplication.RaiseIdle();
                Assert.Equal(Flat, Points(drawing));

                // With neither lot lines nor zones there is nothing to write.
                var nothing = Graded(fl);
                nothing.Lots.Clear();
                var empty = new UpdateGradingFeatureLines(nothing, new SiteModel("Lots"));
                empty.Execute();
                CoreApplication.RaiseIdle();
                Assert.Equal("no_export_geometry", empty.ImmediateResult.ErrorCode);
                Assert.Equal(2, drawing.Entities<TinSurface>().Count);
            }
        }

        [Fact]
        public void AZoneWallWithoutTopPointsHasItsTopAWallHeightAboveItsBottom()
        {
            // A zone export with a retaining wall 4 high whose segment lies at 50 and that has no top points: its
            // labels sit 1.5 above the top of the wall.
            using (var drawing = LotDrawing(out _))
            {
                Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                    "{\"uuid\":\"wall-set\",\"project_id\":\"p-1\",\"active_project_export_ids\":[\"wall-set\"],\"export_item_type\":\"zone\"," +
                    "\"export_settings\":{\"wall_labels\":true,\"retaining_bottom_of_wall\":true,\"retaining_top_of_wall\":true}," +
                    "\"zoneWallStore\":[{\"zoneId\":1,\"wallHeight\":4,\"wallType\":\"retaining\",\"geometry\":{\"wallSegments\":[[{\"x\":0,\"y\":0,\"z\":50},{\"x\":30,\"y\":0,\"z\":50}]]}}]," +
                    "\"elements\":[{\"id_lot\":1,\"elements\":{\"zone\":{\"uuid\":\"z-1\",\"zone_type\":\"zone\"," +
                    "\"zone_boundary_3d\":[[0,0,50],[30,0,50],[30,30,52],[0,30,52],[0,0,50]]}}}]}"), out var blockLots));
                var export = new UpdateGradingFeatureLines(blockLots, new SiteModel("Lots"));
                export.Execute();
                CoreApplication.RaiseIdle();
                Assert.Equal(ExportStatus.Succeeded, export.ImmediateResult.Status);

                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    var wall = drawing.Entities<BlockReference>().Select(r => (BlockTableRecord)tr.GetObject(r.BlockTableRecord, OpenMode.ForRead))
                        .Single(b => b.Name.StartsWith("WALL_BLOCK_"));
                    var labels = wall.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<MText>().ToList();
                    Assert.Equal(2, labels.Count);
                    Assert.All(labels, l => Assert.Equal(55.5, l.Location.Z, 9));
                    Assert.All(labels, l => Assert.StartsWith("BOW = 50", l.Contents));
                }
            }
        }

        [Fact]
        public void ALotLinesHandleIsItsHandleIdElseItsLegacyHandle()
        {
            // Read with the panel's payload settings, as the grading view model reads the posted lot set.
            Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                "{\"elements\":[{\"elements\":{\"lot_lines_central\":[{\"handleId\":\"3A\",\"handle\":\"99\"},{\"handle\":\"99\"}]}}]}"), out var blockLots));
            Assert.Equal(new[] { "3A", "99" }, blockLots.Lots.Single().Elements.LotLinesCentral.Select(l => l.HandleId));
        }

        [Fact]
        public void ALotSetPolygonOfSeveralRingsOfXyPointsIsReadRingByRing()
        {
            // The lot set's footprint as the export's surface step reads it: two rings whose points are {x, y} objects.
            Assert.True(JsonServices<BlockLots>.TryGetBlockLots(JToken.Parse(
                "{\"lotset_polygon\":[[{\"x\":0,\"y\":0},{\"x\":100,\"y\":0},{\"x\":100,\"y\":100}],[{\"x\":40,\"y\":40},{\"x\":60,\"y\":40},{\"x\":60,\"y\":60}]]}"),
                out var blockLots));

            var rings = new JArrayRingSource(blockLots.LotSetPolygon).GetRings();
            Assert.Equal(new[] { 3, 3 }, rings.Select(r => r.Count));
            Assert.Equal((60.0, 60.0), (rings[1][2].X, rings[1][2].Y));
        }

        [Fact]
        public void ASwaleSubSegmentIsDrawnAsOneChainThroughItsBend()
        {
            // The swale's feature-line paths the export draws: a sub-segment A, B, C links A to B and B to C.
            var a = new List<double> { 0, 0, 10 };
            var b = new List<double> { 10, 0, 9 };
            var c = new List<double> { 20, 0, 8 };
            var swale = new SwaleSegmentModel
            {
                Segment = new List<List<double>> { a, c },
                SubSegments = new List<SubSegment> { new SubSegment { Segment = new List<List<double>> { a, b, c } } }
            };

            var path = Assert.Single(SwaleFeatureLinePaths.Generate(swale));
            Assert.Equal(new[] { a, b, c }, path);
        }

        [Fact]
        public void ASwaleSubSegmentWhoseFirstPointLacksItsElevationStillChainsTheRest()
        {
            // The sub-segment's first point came without an elevation: the chain starts at its next point.
            var a = new List<double> { 0, 0, 10 };
            var b = new List<double> { 10, 0, 9 };
            var c = new List<double> { 20, 0, 8 };
            var swale = new SwaleSegmentModel
            {
                Segment = new List<List<double>> { a, c },
                SubSegments = new List<SubSegment> { new SubSegment { Segment = new List<List<double>> { new List<double> { 0, 0 }, a, b, c } } }
            };

            var path = Assert.Single(SwaleFeatureLinePaths.Generate(swale));
            Assert.Equal(new[] { a, b, c }, path);
        }

        [Fact]
        public void ARoadBorderRingOverTheLotSetIsABreaklineAndTheEnclosingRingOnlyAHide()
        {
            // The road tie-in of the lot set's surface: a 100 x 100 footprint, a road ring enclosing it 2 off its
            // edge, and one overlapping its east side.
            List<ZonePoint> Square(double x0, double y0, double x1, double y1) => new List<ZonePoint>
                { new ZonePoint(x0, y0, 0), new ZonePoint(x1, y0, 0), new ZonePoint(x1, y1, 0), new ZonePoint(x0, y1, 0) };
            var enclosing = Square(-2, -2, 102, 102);
            var overlapping = Square(80, 20, 130, 60);

            var selection = RoadBorderRingSelector.Select(new List<IReadOnlyList<ZonePoint>> { enclosing, overlapping }, Square(0, 0, 100, 100));
            Assert.Equal(new[] { overlapping }, selection.BreaklineRings);
            Assert.Equal(new[] { enclosing, overlapping }, selection.HideRings);
        }
    }
}
