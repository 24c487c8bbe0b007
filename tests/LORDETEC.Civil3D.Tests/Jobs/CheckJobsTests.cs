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
using LORDETEC.Civil3D.Commands.Standalone;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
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
        private static T Ready<T>(T check, JobDrawing drawing) where T : BaseGradingCheckCommand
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
    }
}
