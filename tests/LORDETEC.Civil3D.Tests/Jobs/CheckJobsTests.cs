using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
using Site = Autodesk.Civil.DatabaseServices.Site;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using LORDETEC.Civil3D.Commands.Standalone;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    // CHECK_OVERLAPS, CHECK_NODES, CHECK_EXTENSIONS_ELEVATIONS, CHECK_FEATURE_LINES: each command builds its grading
    // check and hands it to the layer review, whose "check" runs the check's ExecuteAction. The tests start there,
    // with the lot lines on C-LL and the right of way on C-RW.
    [Collection("Jobs")]
    public class CheckJobsTests
    {
        // What InitializeValues sets, save its layer manager (it holds a WPF view, which doesn't load under Mono), and
        // what the layer review hands over on saving: the roles registered, each role's layers, the project id
        // (so the check's JSON export is this drawing's own file).
        private static T Ready<T>(T check, JobDrawing drawing, string roadSurface = null) where T : BaseGradingCheckCommand
        {
            var doc = drawing.Document;
            void Set(string field, object value) => typeof(BaseGradingCheckCommand)
                .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(check, value);
            Set("_document", doc);
            Set("_editor", doc.Editor);
            Set("_siteManager", new SiteManager());
            Set("_labelManager", new LabelManager(doc.Database, doc.Editor));
            Set("_errorHandler", new GradingFeatureLinesErrorHandler(doc.Editor, doc.Database));
            Set("_layerTableModel", new LayerTableModel());
            var roles = new Dictionary<string, List<string>> { ["lot_line"] = new List<string> { "C-LL" }, ["right_of_way"] = new List<string> { "C-RW" } };
            if (roadSurface != null) roles["surfaces"] = new List<string> { roadSurface };
            LayerManager.RegisterLayerJsonNames(roles);
            Set("_selectedLayers", roles.ToDictionary(r => r.Key, r => r.Value.Select(layer => new LayerModel(r.Key, layer)).ToList()));
            PersistentFileIdService.SetPersistentFileId(doc, "job-" + Guid.NewGuid().ToString("N"));
            return check;
        }

        // The lot lines of the check's JSON export, by handle (the file is removed).
        private static Dictionary<string, JObject> ExportedLotLines(JobDrawing drawing)
        {
            string path = PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document);
            var data = JObject.Parse(File.ReadAllText(path));
            File.Delete(path);
            return data["LotBlockElements"]["lot_line"].Cast<JObject>().ToDictionary(e => (string)e["Handle"]);
        }

        private static Point3d At(JToken node) => new Point3d((double)node["Position"]["X"], (double)node["Position"]["Y"], (double)node["Position"]["Z"]);

        private static string Add(Transaction tr, BlockTableRecord ms, double x0, double y0, double x1, double y1, string layer = "C-LL") =>
            JobDrawing.Add(tr, ms, new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)), layer);

        [Fact]
        public void CheckOverlapsPutsOneLeaderOnThePartialOverlapOfTwoLotLines()
        {
            // Two lot lines share 5..10 of y = 0; a third lot line and the right of way touch nothing twice.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, 0, 0, 10, 0);
                Add(tr, ms, 5, 0, 15, 0);
                Add(tr, ms, 0, 0, 0, 10);
                Add(tr, ms, 0, 20, 20, 20, "C-RW");
            }))
            {
                Ready(new CheckOverlapsGradingCommand(drawing.Document), drawing).ExecuteAction();

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal(LayerManager.InvalidOverlapLayerName, leader.Layer);
                Assert.Equal("Partial Overlap\\P5 ft", leader.MText.Contents);
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(7.5, 0, 0)) < 1e-6, leader.GetFirstVertex(0).ToString());
                Assert.Equal(4, drawing.Entities<Line>().Count);
                ExportedLotLines(drawing);
            }
        }

        [Fact]
        public void CheckOverlapsPutsTheLeaderAtTheMiddleOfAnOverlapAcrossUnequalSpans()
        {
            // A lot line drawn as a polyline with a short span 0..2 and a long span 2..20 of y = 0; a second lot line
            // lies on it from 1 to 15, so the overlap's middle by length is at x = 8.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(2, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(20, 0), 0, 0, 0);
                JobDrawing.Add(tr, ms, pline, "C-LL");
                Add(tr, ms, 1, 0, 15, 0);
                Add(tr, ms, 0, 20, 20, 20, "C-RW");
            }))
            {
                Ready(new CheckOverlapsGradingCommand(drawing.Document), drawing).ExecuteAction();

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(8, 0, 0)) < 1e-6, leader.GetFirstVertex(0).ToString());
                ExportedLotLines(drawing);
            }
        }

        [Fact]
        public void AnOverlapOfAHundredFeetIsLabelledAHundredFeet()
        {
            // Two lot lines share 100..200 of y = 0; the length rounds to no decimals.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, 0, 0, 200, 0);
                Add(tr, ms, 100, 0, 300, 0);
                Add(tr, ms, 0, 40, 300, 40, "C-RW");
            }))
            {
                Ready(new CheckOverlapsGradingCommand(drawing.Document), drawing).ExecuteAction();

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal("Partial Overlap\\P100 ft", leader.MText.Contents);
                ExportedLotLines(drawing);
            }
        }

        [Fact]
        public void CheckNodesSplitsTheRearLotLineAtItsNodesAndFindsTheRightOfWayForEachNakedEnd()
        {
            // A rear lot line with three side lot lines meeting it inside; toward the right of way one side line
            // reaches it, one falls 0.4 short, one stops 12 short.
            string rear = null, reaches = null, short04 = null, short12 = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                rear = Add(tr, ms, 0, 0, 30, 0);
                reaches = Add(tr, ms, 0, 0, 0, 20);
                short04 = Add(tr, ms, 10, 0, 10, 19.6);
                short12 = Add(tr, ms, 20, 0, 20, 8);
                Add(tr, ms, -5, 20, 35, 20, "C-RW");
            }))
            {
                Ready(new CheckNodesGradingCommand(drawing.Document), drawing).ExecuteAction();

                var lotLines = ExportedLotLines(drawing);
                // The rear line is split where the side lines meet it; the side lines need no split.
                Assert.Equal((int)Common.Types.ActionResultType.Valid, (int)lotLines[rear]["Attributes"]["SplitResult"]["ActionResultType"]);
                Assert.Equal((int)Common.Types.ActionResultType.None, (int)lotLines[reaches]["Attributes"]["SplitResult"]["ActionResultType"]);
                // Each side line's far end is naked and runs on to the right of way, the distance it lacks recorded.
                string rightOfWay = drawing.Entities<Line>().Single(l => l.Layer == "C-RW").Handle.ToString();
                foreach (var (handle, distance) in new[] { (reaches, 0.0), (short04, 0.4), (short12, 12.0) })
                {
                    var end = lotLines[handle]["Attributes"]["ExtendResult"]["Value"][1];
                    Assert.Equal("right_of_way", (string)end["Name"]);
                    Assert.Equal(rightOfWay, (string)end["HandleId"]);
                    Assert.Equal(distance, (double)end["Distance"], 6);
                    Assert.True((bool)lotLines[handle]["EndNode"]["IsNaked"]);
                    Assert.False((bool)lotLines[handle]["StartNode"]["IsNaked"]);
                }
                Assert.True(At(lotLines[short04]["EndNode"]).DistanceTo(new Point3d(10, 20, 0)) < 1e-6);
                // Node checks change nothing in the drawing and, with every split made, flag nothing.
                Assert.Empty(drawing.Entities<MLeader>());
                Assert.Equal(5, drawing.Entities<Entity>().Count);
            }
        }

        [Fact]
        public void CheckNodesFlagsALotLineThatOverhangsTheRearAndOneThatFallsShortOfIt()
        {
            // Two lots closed by lot lines (no right of way drawn): one side line stops 0.4 short of the rear lot line,
            // one runs 0.5 past it.
            string under = null, over = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, 0, 0, 30, 0);
                Add(tr, ms, 0, 20, 30, 20);
                Add(tr, ms, 0, 0, 0, 20);
                Add(tr, ms, 30, 0, 30, 20);
                under = Add(tr, ms, 10, 0.4, 10, 20);
                over = Add(tr, ms, 20, -0.5, 20, 20);
            }))
            {
                Ready(new CheckNodesGradingCommand(drawing.Document), drawing).ExecuteAction();

                // Each hang is kept on its lot line, named and flagged by a circle on the invalid-adjacent layer.
                var lotLines = ExportedLotLines(drawing);
                var circles = drawing.Entities<Circle>().ToDictionary(c => c.Handle.ToString());
                Assert.Equal(2, circles.Count);
                foreach (var (handle, type, distance, at) in new[] { (under, NodeErrorType.Underhang, 0.4, new Point3d(10, 0.4, 0)), (over, NodeErrorType.Overhang, 0.5, new Point3d(20, 0, 0)) })
                {
                    var hang = Assert.Single(lotLines[handle]["Attributes"]["NodesResult"]["Value"]);
                    Assert.Equal((int)type, (int)hang["Value"]["ErrorType"]);
                    Assert.Equal(distance, (double)hang["Value"]["Distance"], 6);
                    var circle = circles[(string)hang["FlagHandleId"]];
                    Assert.Equal(LayerManager.InvalidAdjacentLayerName, circle.Layer);
                    Assert.True(circle.Center.DistanceTo(at) < 1e-6, circle.Center.ToString());
                }
            }
        }

        [Fact]
        public void AHangCircleForADistanceOfExactlyNothingIsStillDrawnWithARadius()
        {
            // A hang's error point whose distance is exactly 0 shows as "0 ft", like any distance that rounds to it, so
            // its circle takes the same least radius rather than none.
            using (var drawing = new JobDrawing((tr, ms) => Add(tr, ms, 0, 0, 30, 0)))
            {
                drawing.Command(() =>
                {
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        new LabelManager(drawing.Database, drawing.Document.Editor).DrawLabelCircleWithLayer(
                            new global::Dtos.PointDistanceError { Point = new Common.Wrappers.Point3dWrapper(17.25, 0, 0), Distance = 0 },
                            LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerColor, out _);
                        tr.Commit();
                    }
                });

                Assert.True(Assert.Single(drawing.Entities<Circle>()).Radius > 0);
            }
        }

        [Fact]
        public void CheckExtensionsElevationsRunsShortEndsOnToTheRightOfWayAndFlagsEveryEndThereWithoutAnElevation()
        {
            // The rear lot line already split at its nodes (the 2D work's output); side lines toward the right of way:
            // two reach it, one falls 0.4 short. No road surface gives the ends on the right of way an elevation.
            string reaches = null, short04 = null, reachesToo = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, 0, 0, 10, 0);
                Add(tr, ms, 10, 0, 20, 0);
                reaches = Add(tr, ms, 0, 0, 0, 20);
                short04 = Add(tr, ms, 10, 0, 10, 19.6);
                reachesToo = Add(tr, ms, 20, 0, 20, 20);
                Add(tr, ms, -5, 20, 35, 20, "C-RW");
            }))
            {
                Ready(new CheckExtensionsElevationsGradingCommand(drawing.Document), drawing).ExecuteAction();

                var lotLines = ExportedLotLines(drawing);
                var extended = lotLines[short04];
                Assert.Equal(0.4, (double)extended["Attributes"]["ExtendResult"]["Value"][1]["Distance"], 6);
                Assert.True(At(extended["EndNode"]).DistanceTo(new Point3d(10, 20, 0)) < 1e-6);
                // An elevation is wanted at each naked end on the right of way, and only there.
                foreach (var lotLine in lotLines.Values)
                {
                    var elevations = lotLine["Attributes"]["ElevationResult"]["Value"];
                    bool onRightOfWay = new[] { reaches, short04, reachesToo }.Contains((string)lotLine["Handle"]);
                    Assert.Equal(onRightOfWay ? "No elevation at the extension point" : null, (string)elevations[1]["Error"]);
                    Assert.Null((string)elevations[0]["Error"]);
                }
                // Those three ends are flagged with a square on the invalid-elevation layer; every lot line got its
                // feature line.
                var flags = drawing.Entities<Polyline>().Where(p => p.Layer == LayerManager.InvalidElevationLayerName).ToList();
                Assert.Equal(3, flags.Count);
                foreach (var corner in new[] { new Point3d(0, 20, 0), new Point3d(10, 20, 0), new Point3d(20, 20, 0) })
                    Assert.Single(flags, f => f.GeometricExtents.MinPoint.DistanceTo(corner) < 0.01);
                Assert.Equal(lotLines.Keys.Select(h => "LotLine_" + h).OrderBy(n => n),
                    drawing.Entities<FeatureLine>().Select(f => f.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void CheckExtensionsElevationsGivesTheEndsOnTheRightOfWayTheRoadSurfacesElevation()
        {
            // As above, with the road surface chosen: the plane z = 100 + 0.01 x + 0.02 y covers every end and flags none.
            string reaches = null, short04 = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, 0, 0, 10, 0);
                reaches = Add(tr, ms, 0, 0, 0, 20);
                short04 = Add(tr, ms, 10, 0, 10, 19.6);
                Add(tr, ms, -5, 20, 35, 20, "C-RW");
                var tin = (TinSurface)tr.GetObject(TinSurface.Create(ms.Database, "Road"), OpenMode.ForWrite);
                tin.AddVertices(new[] { new Point3d(-20, -20, 99.4), new Point3d(50, -20, 100.1), new Point3d(50, 50, 101.5), new Point3d(-20, 50, 100.8) });
            }))
            {
                Ready(new CheckExtensionsElevationsGradingCommand(drawing.Document), drawing, "Road").ExecuteAction();

                // The right of way's nodes take it too, and so does each lot line's end extended onto it.
                var rightOfWay = JObject.Parse(File.ReadAllText(PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document)))["LotBlockElements"]["right_of_way"][0];
                Assert.Equal(new[] { 100.35, 100.75 }, rightOfWay["Nodes"].Select(n => Math.Round((double)n["Position"]["Z"], 9)));
                var lotLines = ExportedLotLines(drawing);
                foreach (var (handle, x) in new[] { (reaches, 0.0), (short04, 10.0) })
                {
                    var end = lotLines[handle]["Attributes"]["ElevationResult"]["Value"][1];
                    Assert.Null((string)end["Error"]);
                    Assert.Equal(100.4 + 0.01 * x, (double)end["Distance"], 9);
                }
                Assert.DoesNotContain(drawing.Entities<Entity>(), e => e.Layer == LayerManager.InvalidElevationLayerName);
            }
        }

        [Fact]
        public void EachNodeOfTheRightOfWayTakesTheRoadSurfacesElevationAtItsOwnPlacePastAPointBetween()
        {
            // The right of way's feature line holds an elevation point at (15, 20) between its two end nodes, as the
            // step that gives its feature line the road surface's elevation (the plane above) finds it.
            ObjectId lineId = ObjectId.Null, featureLineId = ObjectId.Null, roadId = ObjectId.Null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                lineId = IdOf(ms, Add(tr, ms, -5, 20, 35, 20, "C-RW"));
                featureLineId = FeatureLine.Create("", lineId);
                ((FeatureLine)tr.GetObject(featureLineId, OpenMode.ForWrite)).InsertElevationPoint(new Point3d(15, 20, 0));
                roadId = TinSurface.Create(ms.Database, "Road");
                var tin = (TinSurface)tr.GetObject(roadId, OpenMode.ForWrite);
                tin.AddVertices(new[] { new Point3d(-20, -20, 99.4), new Point3d(50, -20, 100.1), new Point3d(50, 50, 101.5), new Point3d(-20, 50, 100.8) });
            }))
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var rightOfWay = new LineEdgeWrapper((Curve)tr.GetObject(lineId, OpenMode.ForRead), false, "right_of_way") { FeatureLineObjectId = featureLineId };
                rightOfWay.Attributes = new EdgeAttributes(rightOfWay);
                global::Utils.FeatureLine.PiPointsPopulator.AssignElevationFromSurface(rightOfWay, new SurfaceWrapper((TinSurface)tr.GetObject(roadId, OpenMode.ForRead)), true);

                Assert.Equal(new[] { 100.35, 100.75 }, rightOfWay.Nodes.Select(n => Math.Round(n.Elevation, 9)));
            }
        }

        [Fact]
        public void CheckFeatureLinesGivesEachLotLineOneFeatureLineWithAPiPointWhereAnotherMeetsIt()
        {
            // A lot line meets another at its middle. The first one's feature line from an earlier run is in a site
            // (on its own layer); no site is chosen for this run.
            string through = null, side = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                through = Add(tr, ms, 0, 0, 10, 0);
                side = Add(tr, ms, 5, 0, 5, 10);
                Add(tr, ms, 0, 20, 20, 20, "C-RW");
                var site = Site.Create(CivilDocument.GetCivilDocument(ms.Database), "Lots");
                var old = FeatureLine.Create("LotLine_" + through, IdOf(ms, through), site);
                ((Entity)tr.GetObject(old, OpenMode.ForWrite)).Layer = "C-GRADE";
            }))
            {
                Ready(new CheckFeatureLinesGradingCommand(drawing.Document), drawing).ExecuteAction();

                // The old feature line is replaced, not doubled.
                var featureLines = drawing.Entities<FeatureLine>().ToDictionary(f => f.Name);
                Assert.Equal(new[] { "LotLine_" + through, "LotLine_" + side }.OrderBy(n => n), featureLines.Keys.OrderBy(n => n));
                Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0), new Point3d(10, 0, 0) },
                    featureLines["LotLine_" + through].GetPoints(FeatureLinePointType.PIPoint).Cast<Point3d>());
                Assert.Equal(2, featureLines["LotLine_" + side].GetPoints(FeatureLinePointType.PIPoint).Count);
                // Every feature line was made, so nothing is flagged.
                Assert.Empty(drawing.Entities<MLeader>());
                var lotLines = ExportedLotLines(drawing);
                Assert.Equal("LotLine_" + through, (string)lotLines[through]["Attributes"]["FeatureLineResult"]["Value"]);
            }
        }

        [Fact]
        public void CheckFeatureLinesLabelsALotLineWhoseFeatureLineFailsWithWhatFailed()
        {
            // The lot line's feature line from an earlier run lies on a locked layer, so it can't be replaced.
            string lotLine = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                lotLine = Add(tr, ms, 0, 0, 10, 0);
                Add(tr, ms, 0, 20, 20, 20, "C-RW");
                var layers = (LayerTable)tr.GetObject(ms.Database.LayerTableId, OpenMode.ForWrite);
                var locked = new LayerTableRecord { Name = "C-GRADE", IsLocked = true };
                layers.Add(locked);
                tr.AddNewlyCreatedDBObject(locked, true);
                var old = FeatureLine.Create("LotLine_" + lotLine, IdOf(ms, lotLine));
                ((Entity)tr.GetObject(old, OpenMode.ForWrite)).Layer = "C-GRADE";
            }))
            {
                Ready(new CheckFeatureLinesGradingCommand(drawing.Document), drawing).ExecuteAction();

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal(LayerManager.InvalidFeatureLineLayerName, leader.Layer);
                Assert.Equal("Failed to create feature line", leader.MText.Contents);
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(5, 0, 0)) < 1e-6);
                ExportedLotLines(drawing);
            }
        }

        [Fact]
        public void AnEnclosedLotLineIsFlaggedOnceAndRecordedOnItselfWhileLinesThatOnlyMeetAreNot()
        {
            // A short lot line lies inside a long one; another meets the long one at its middle, two meet its ends.
            string inner = null, outer = null, touching = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                outer = Add(tr, ms, 0, 0, 10, 0);
                inner = Add(tr, ms, 2, 0, 4, 0);
                Add(tr, ms, 0, 0, 0, 20);
                Add(tr, ms, 10, 0, 10, 20);
                touching = Add(tr, ms, 5, 0, 5, 1);
                Add(tr, ms, -5, 20, 25, 20, "C-RW");
            }))
            {
                Ready(new CheckOverlapsGradingCommand(drawing.Document), drawing).ExecuteAction();

                var leader = Assert.Single(drawing.Entities<MLeader>());
                Assert.Equal("Fully Enclosed\\P2 ft", leader.MText.Contents);
                Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(3, 0, 0)) < 1e-6);
                // The record goes on the shorter line, naming the pair and the flag; both lines are marked invalid.
                var lotLines = ExportedLotLines(drawing);
                var record = Assert.Single(lotLines[inner]["Attributes"]["OverlapResult"]["Value"]);
                Assert.Equal(leader.Handle.ToString(), (string)record["FlagHandleId"]);
                Assert.Equal(new[] { outer, inner }, new[] { (string)record["Value"]["CurrentCurveHandleId"], (string)record["Value"]["TestingCurveHandleId"] });
                Assert.Equal(2.0, (double)record["Value"]["OverlapLength"], 9);
                foreach (var handle in new[] { inner, outer })
                    Assert.Equal((int)Common.Types.ActionResultType.Invalid, (int)lotLines[handle]["Attributes"]["OverlapResult"]["ActionResultType"]);
                Assert.Equal((int)Common.Types.ActionResultType.None, (int)lotLines[touching]["Attributes"]["OverlapResult"]["ActionResultType"]);
            }
        }

        [Fact]
        public void ChecksWithNothingOnTheChosenLayersStopBeforeChangingTheDrawing()
        {
            using (var drawing = new JobDrawing((tr, ms) => Add(tr, ms, 0, 0, 10, 0, "C-OTHER")))
            {
                var console = Console.Out;
                var output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    Ready(new CheckOverlapsGradingCommand(drawing.Document), drawing).ExecuteAction();
                    Ready(new CheckFeatureLinesGradingCommand(drawing.Document), drawing).ExecuteAction();
                    Ready(new CheckExtensionsElevationsGradingCommand(drawing.Document), drawing).ExecuteAction();
                    Ready(new CheckNodesGradingCommand(drawing.Document), drawing).ExecuteAction();
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.Contains("Failed to initialize block lot elements. Cannot proceed with overlap check.", output.ToString());
                Assert.Contains("Failed to initialize block lot elements. Cannot proceed with feature line check.", output.ToString());
                Assert.IsType<Line>(Assert.Single(drawing.Entities<Entity>()));
                Assert.False(File.Exists(PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document)));
            }
        }

        private static ObjectId IdOf(BlockTableRecord ms, string handle) =>
            ms.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
    }
}
