using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class LineWorkJobsTests
    {
        // The work object as its constructor leaves it, save the review manager and layer manager the base constructor
        // makes (they hold WPF views, whose types Mono can't load), then the wizard's payload applied as the command's
        // background run applies it.
        internal static T Work<T>(JobDrawing drawing, LayerConfiguration payload) where T : GradingFeaturesLinesWorkBase
        {
            var doc = drawing.Document;
            var work = (T)FormatterServices.GetUninitializedObject(typeof(T));
            void Set(System.Type type, string field, object value) =>
                type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(work, value);
            var b = typeof(GradingFeaturesLinesWorkBase);
            Set(b, "_document", doc);
            Set(b, "_settings", new List<SettingModel>());
            Set(b, "_siteManager", new SiteManager());
            var labels = new LabelManager(doc.Database, doc.Editor);
            Set(b, "_labelManager", labels);
            var errors = new GradingFeatureLinesErrorHandler(doc.Editor, doc.Database);
            errors.SetSyncLabelManager(labels);
            Set(b, "_errorHandler", errors);
            Set(b, "_fileOperations", new GradingFeatureLineFilesOperations(doc));
            Set(b, "_blockLotObjectsDict", new Dictionary<string, List<GeometryWrapperBase>>());
            Set(b, "_layerTableModel", new LayerTableModel());
            Set(b, "_selectedLayers", new Dictionary<string, List<LayerModel>>());
            Set(b, "_logger", GradingFeatureLinesLogger.Instance);
            Set(b, "_propertyLineSurfaceHandleIdByLayer", new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase));
            Set(b, "_existingElevationSurfaceByLayer", new Dictionary<string, ExistingElevationSurfaceSelection>(System.StringComparer.OrdinalIgnoreCase));
            Set(b, "_integrityEvidence", new JObject());
            work.ProjectId = string.Empty;
            work.ProjectName = string.Empty;
            work.SelectedSurfaceHandleIds = new List<string>();
            var progress = new ProgressReportingService();
            var t = typeof(T);
            if (t.GetField("_validationService", BindingFlags.NonPublic | BindingFlags.Instance) != null)
            {
                Set(t, "_validationService", new ValidationService(progress));
                Set(t, "_eventSetupService", new EventSetupService(progress, new JsonOperationsService(doc)));
                Set(t, "_graphApprovalGate", new GraphApprovalGate());
                Set(t, "_fullyEnclosedOverlapEdges", new List<GeometryWrapperBase>());
            }
            Set(t, "_initializationService", new BlockLotElementsInitializationService(doc.Editor, doc, progress));
            work.ApplyWizardPayload(payload);
            return work;
        }

        private static string Add(Transaction tr, BlockTableRecord ms, double x0, double y0, double x1, double y1, string layer = "C-LL") =>
            JobDrawing.Add(tr, ms, new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)), layer);

        private static string Ring(Transaction tr, BlockTableRecord ms, string layer, params double[] xy)
        {
            var pline = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pline.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            pline.Closed = true;
            return JobDrawing.Add(tr, ms, pline, layer);
        }

        // Two lots of 50 x 100 as lot lines (the middle one given), inside a closed limit of grade.
        private static void TwoLots(Transaction tr, BlockTableRecord ms, Func<Transaction, BlockTableRecord, string> middle)
        {
            Add(tr, ms, 0, 0, 100, 0);
            Add(tr, ms, 100, 0, 100, 100);
            Add(tr, ms, 100, 100, 0, 100);
            Add(tr, ms, 0, 100, 0, 0);
            middle(tr, ms);
            LimitOfGrade(tr, ms);
        }

        // The limit of grade: a closed feature line at elevation 10 (made from a ring that is then erased).
        private static void LimitOfGrade(Transaction tr, BlockTableRecord ms) =>
            FeatureLineRing(tr, ms, "C-LOG", 10, -10, -10, 110, -10, 110, 110, -10, 110);

        private static string FeatureLineRing(Transaction tr, BlockTableRecord ms, string layer, double elevation, params double[] xy)
        {
            var ring = (Polyline)tr.GetObject(ObjectIdOf(Ring(tr, ms, "0", xy), ms.Database), OpenMode.ForWrite);
            ring.Elevation = elevation;
            var line = (Entity)tr.GetObject(FeatureLine.Create("", ring.ObjectId), OpenMode.ForWrite);
            line.Layer = layer;
            ring.Erase();
            return line.Handle.ToString();
        }

        private static ObjectId ObjectIdOf(string handle, Database db) => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        private static LayerConfiguration Roles(string lotLines = "C-LL") => new LayerConfiguration
        {
            Layers = new Dictionary<string, List<string>>
            {
                ["lot_line"] = new List<string> { lotLines },
                ["limit_of_grade"] = new List<string> { "C-LOG" }
            },
            ProjectId = "job-" + Guid.NewGuid().ToString("N")
        };

        // The pre-file check's run: it stops where it hands its report to the wizard's WebView (WPF, which Mono can't
        // load), after the result is kept for the drawing.
        private static PreFileCheckResult PreFileCheck(JobDrawing drawing, LayerConfiguration roles)
        {
            var work = Work<PreFileCheckWork>(drawing, roles);
            StopsAtWpf(() => work.Run());
            return work.Result;
        }

        // The load of PresentationFramework fails (the first time as a missing file, later as a type load error of the
        // types that hold WPF members).
        private static void StopsAtWpf(Action run)
        {
            var stop = Record.Exception(run);
            var cause = stop is System.Reflection.TargetInvocationException ? stop.InnerException : stop;
            Assert.True(cause is FileNotFoundException || cause is TypeLoadException, stop?.ToString());
            Assert.True(stop.ToString().Contains("PresentationFramework") || stop.ToString().Contains("ViewModel"), stop.ToString());
        }

        // The 2D and 3D commands run their work inside one transaction of the drawing, completed unless cancelled.
        private static void RunInTheCommandsTransaction(JobDrawing drawing, string name, Action run)
        {
            using (var context = TransactionContext.StartTransaction(drawing.Document, name))
            {
                StopsAtWpf(run);
                context.Complete();
            }
        }

        private static void Forget(JobDrawing drawing)
        {
            string path = PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document);
            if (path != null && File.Exists(path)) File.Delete(path);
        }

        [Fact]
        public void PreFileCheckFindsTheHangingLotLineAndHoldsTheLineWorkBack()
        {
            // The lot line between the two lots stops 0.5 short of the rear lot line.
            string hanging = null;
            using (var drawing = new JobDrawing((tr, ms) => TwoLots(tr, ms, (t, m) => hanging = Add(t, m, 50, 0, 50, 99.5))))
            {
                var result = PreFileCheck(drawing, Roles());
                try
                {
                    Assert.False(result.Passed);
                    var hard = Assert.Single(result.Defects, d => d.Severity == PreFileCheckSeverity.Hard);
                    Assert.Equal("naked-node", hard.RuleId);
                    Assert.Equal(hanging, hard.Handle);
                    Assert.Equal(GradingErrorType.LotLineOpenEnd, hard.ErrorType);
                    Assert.Equal(new[] { 50, 99.5 }, new[] { hard.X, hard.Y });
                    string rear = drawing.Entities<Line>().Single(l => l.StartPoint == new Point3d(100, 100, 0)).Handle.ToString();
                    Assert.Equal(rear, hard.PartnerHandle);
                    Assert.Contains("0.500 from lot line " + rear, hard.Message);

                    // The result is kept with the drawing: the 2D checks are held back by it, its breakdown named.
                    var gate = PreFileCheckGate.Evaluate(drawing.Document, GatedCommand.LineWork2D);
                    Assert.Equal(PreFileCheckGateStatus.Blocked, gate.Status);
                    Assert.Equal(1, gate.HardDefectCount);
                    Assert.Contains("naked-node × 1", gate.Message);
                }
                finally { Forget(drawing); }
            }
        }

        [Fact]
        public void PreFileCheckMeasuresTheGapToASlopedRightOfWayInPlan()
        {
            // A lot line runs from the lot's front to the right of way, which climbs from z = 0 to 12 along x; its end
            // lies on it in plan, then 0.5 short of it.
            foreach (var (endY, expected) in new[] { (-10.0, null), (-9.5, "0.500 from right of way") })
            {
                using (var drawing = new JobDrawing((tr, ms) =>
                {
                    Add(tr, ms, 0, 0, 100, 0);
                    Add(tr, ms, 100, 0, 100, 100);
                    Add(tr, ms, 100, 100, 0, 100);
                    Add(tr, ms, 0, 100, 0, 0);
                    Add(tr, ms, 50, 0, 50, endY);
                    JobDrawing.Add(tr, ms, new Line(new Point3d(-10, -10, 0), new Point3d(110, -10, 12)), "C-RW");
                }))
                {
                    var result = PreFileCheck(drawing, LotsAndRoad());
                    try
                    {
                        var naked = result.Defects.Where(d => d.RuleId == "naked-node").Select(d => d.Message);
                        if (expected == null) Assert.Empty(naked);
                        else Assert.Contains(expected, Assert.Single(naked));
                    }
                    finally { Forget(drawing); }
                }
            }
        }

        // Two lots fronting the right of way (y = 0): the middle side line falls 0.4 short of it and meets the rear at
        // (40, 100); the rear is drawn as two lot lines that overlap from x = 60 to 70.
        private static JobDrawing Lots(Dictionary<string, string> handles) => new JobDrawing((tr, ms) =>
        {
            handles["rw"] = Add(tr, ms, -5, 0, 105, 0, "C-RW");
            handles["left"] = Add(tr, ms, 0, 0, 0, 100);
            handles["middle"] = Add(tr, ms, 40, 0.4, 40, 100);
            handles["right"] = Add(tr, ms, 100, 0, 100, 100);
            handles["rear1"] = Add(tr, ms, 0, 100, 70, 100);
            handles["rear2"] = Add(tr, ms, 60, 100, 100, 100);
        });

        private static LayerConfiguration LotsAndRoad()
        {
            var roles = Roles();
            roles.Layers.Remove("limit_of_grade");
            roles.Layers["right_of_way"] = new List<string> { "C-RW" };
            return roles;
        }

        private static Dictionary<string, JObject> Exported(JobDrawing drawing, string role)
        {
            string path = PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document);
            var data = JObject.Parse(File.ReadAllText(path));
            return data["LotBlockElements"][role].Cast<JObject>().ToDictionary(e => (string)e["Handle"]);
        }

        private static int Result(JToken operation) => (int)operation["ActionResultType"];
        private static Point3d At(JToken node) => new Point3d((double)node["Position"]["X"], (double)node["Position"]["Y"], (double)node["Position"]["Z"]);
        private const int Valid = (int)ActionResultType.Valid;

        [Fact]
        public void TwoDChecksSplitTheRearAtItsNodesAndCloseTheGapToTheRoad()
        {
            var h = new Dictionary<string, string>();
            using (var drawing = Lots(h))
            {
                var work = Work<global::Core.GradingFeatureLines2DWork>(drawing, LotsAndRoad());
                // The run ends where it hands its report to the wizard's WebView (WPF), after the export.
                RunInTheCommandsTransaction(drawing, "Run2D", () => work.RunGradingFeatureLinesOperations());
                try
                {
                    var lots = Exported(drawing, "lot_line");

                    // The rear lot line is split where the middle line meets it and where the overlap begins and ends.
                    Assert.Equal(Valid, Result(lots[h["rear1"]]["Attributes"]["SplitResult"]));
                    Assert.Equal(new[] { 0.0, 40, 60, 70 }, lots[h["rear1"]]["Nodes"].Select(n => At(n).X));
                    Assert.Equal(3, lots[h["rear1"]]["SubEdgeWrappers"].Count());

                    // The middle line's end 0.4 short of the right of way is run on to it.
                    var extension = lots[h["middle"]]["Attributes"]["ExtendResult"];
                    Assert.Equal(Valid, Result(extension));
                    Assert.Equal("right_of_way", (string)extension["Value"][0]["Name"]);
                    Assert.Equal(h["rw"], (string)extension["Value"][0]["HandleId"]);
                    Assert.Equal(0.4, (double)extension["Value"][0]["Distance"], 9);
                    Assert.True(At(lots[h["middle"]]["StartNode"]).DistanceTo(new Point3d(40, 0, 0)) < 1e-9);
                    // The 2D checks move the end only: on this flat drawing it is not marked as lacking an elevation.
                    Assert.Equal((int)ActionResultType.None, Result(lots[h["middle"]]["Attributes"]["ElevationResult"]));

                    // The second rear line is split where the overlap ends, and the overlap is flagged at its middle.
                    Assert.Equal(new[] { 60.0, 70, 100 }, lots[h["rear2"]]["Nodes"].Select(n => At(n).X));
                    var leader = Assert.Single(drawing.Entities<MLeader>());
                    Assert.Equal("Partial Overlap\\P10 ft", leader.MText.Contents);
                    Assert.True(leader.GetFirstVertex(0).DistanceTo(new Point3d(65, 100, 0)) < 1e-6, leader.GetFirstVertex(0).ToString());

                    // Each lot line was made into a feature line on the way; those are taken out again at the end.
                    foreach (var lot in lots)
                    {
                        Assert.Equal(Valid, Result(lot.Value["Attributes"]["FeatureLineResult"]));
                        Assert.Equal("LotLine_" + lot.Key, (string)lot.Value["Attributes"]["FeatureLineResult"]["Value"]);
                    }
                    Assert.Empty(drawing.Entities<FeatureLine>());
                    Assert.Equal(6, drawing.Entities<Line>().Count);
                }
                finally { Forget(drawing); }
            }
        }

        // The surface the wizard picks: the plane z = 100 + 0.01 x + 0.02 y.
        private static string Surface(Transaction tr, BlockTableRecord ms)
        {
            var tin = (TinSurface)tr.GetObject(TinSurface.Create(ms.Database, "EG"), OpenMode.ForWrite);
            tin.AddVertices(new[] { new Point3d(-20, -20, 99.4), new Point3d(120, -20, 100.8), new Point3d(120, 120, 103.6), new Point3d(-20, 120, 102.2) });
            return tin.Handle.ToString();
        }

        [Fact]
        public void ThreeDChecksMakeTheSitesFeatureLinesAndTakeTheRoadEndsElevationsFromTheSurface()
        {
            // The lots of the 2D test with the rear as one line, a site named in the wizard and the surface it picked:
            // the plane z = 100 + 0.01 x + 0.02 y.
            var h = new Dictionary<string, string>();
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                h["rw"] = Add(tr, ms, -5, 0, 105, 0, "C-RW");
                h["left"] = Add(tr, ms, 0, 0, 0, 100);
                h["middle"] = Add(tr, ms, 40, 0.4, 40, 100);
                h["right"] = Add(tr, ms, 100, 0, 100, 100);
                h["rear"] = Add(tr, ms, 0, 100, 100, 100);
                h["surface"] = Surface(tr, ms);
            }))
            {
                var roles = LotsAndRoad();
                roles.Layers["site"] = new List<string> { "Lots" };
                roles.SelectedSurfaceHandleId = h["surface"];
                var work = Work<GradingFeatureLines3DWork>(drawing, roles);
                RunInTheCommandsTransaction(drawing, "Run3D", () => work.RunGradingFeatureLinesOperations());
                try
                {
                    // Each lot line's end on the right of way (the middle one's run on 0.4 to it) takes the surface's
                    // elevation there.
                    var lots = Exported(drawing, "lot_line");
                    foreach (var (side, x) in new[] { ("left", 0.0), ("middle", 40.0), ("right", 100.0) })
                    {
                        var start = lots[h[side]]["Attributes"]["ElevationResult"]["Value"][0];
                        Assert.Equal(Valid, Result(start));
                        Assert.Equal(100 + 0.01 * x, (double)start["Distance"], 9);
                        Assert.True(At(lots[h[side]]["StartNode"]).DistanceTo(new Point3d(x, 0, 100 + 0.01 * x)) < 1e-9);
                    }

                    // The feature lines stay, one per lot line, in the site the wizard named; the rear one has a PI
                    // point where the middle line meets it.
                    var lines = drawing.Entities<FeatureLine>();
                    Assert.Equal(4, lines.Count);
                    Assert.All(lines, l => Assert.Equal(lines[0].SiteId, l.SiteId));
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        Assert.Equal("Lots", ((Site)tr.GetObject(lines[0].SiteId, OpenMode.ForRead)).Name);
                        tr.Commit();
                    }
                    // Each lot line records its site: the grading panel takes the site of its lot set from there.
                    foreach (var lot in lots.Values)
                    {
                        var site = lot["Attributes"]["SiteResult"];
                        Assert.Equal((Valid, "Lots", lines[0].SiteId.Handle.ToString()), (Result(site), (string)site["Value"], (string)site["HandleId"]));
                    }
                    var rear = lines.Single(l => l.Handle.ToString() == (string)lots[h["rear"]]["Attributes"]["FeatureLineResult"]["HandleId"]);
                    Assert.Contains(new Point3d(40, 100, 0), rear.GetPoints(FeatureLinePointType.PIPoint).Cast<Point3d>());
                }
                finally { Forget(drawing); }
            }
        }

        [Fact]
        public void ThreeDChecksCutTheLotLinesWhereTheGradingLimitAndAnExclusionAreaCrossThem()
        {
            // Two lots of 50 x 100 off the right of way, on the surface of the 3D test; the limit of grade (elevation 10)
            // runs across the lots at x = 80, the exclusion area (elevation 12) sits on the middle lot line from y = 40 to
            // 60.
            var h = new Dictionary<string, string>();
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                Add(tr, ms, -20, -5, 120, -5, "C-RW");
                h["front"] = Add(tr, ms, 0, 0, 100, 0);
                h["right"] = Add(tr, ms, 100, 0, 100, 100);
                h["rear"] = Add(tr, ms, 100, 100, 0, 100);
                h["left"] = Add(tr, ms, 0, 100, 0, 0);
                h["middle"] = Add(tr, ms, 50, 0, 50, 100);
                h["surface"] = Surface(tr, ms);
                h["limit"] = FeatureLineRing(tr, ms, "C-LOG", 10, -10, -10, 80, -10, 80, 110, -10, 110);
                h["exclusion"] = FeatureLineRing(tr, ms, "C-LOE", 12, 40, 40, 60, 40, 60, 60, 40, 60);
            }))
            {
                var roles = LotsAndRoad();
                roles.Layers["limit_of_grade"] = new List<string> { "C-LOG" };
                roles.Layers["limit_of_exclusion"] = new List<string> { "C-LOE" };
                roles.SelectedSurfaceHandleId = h["surface"];
                var work = Work<GradingFeatureLines3DWork>(drawing, roles);
                RunInTheCommandsTransaction(drawing, "Run3D", () => work.RunGradingFeatureLinesOperations());
                try
                {
                    string path = PersistentFileIdService.GetUnclassifiedProjectJsonPath(drawing.Document);
                    var lots = JObject.Parse(File.ReadAllText(path))["LotBlockElements"]["lot_line"].Cast<JObject>().ToList();
                    Point3d[] NodesOf(JObject lot) => lot["Nodes"].Select(At).ToArray();
                    var lines = drawing.Entities<FeatureLine>();
                    Point3d[] Points(string handle) =>
                        lines.Single(l => l.Handle.ToString() == handle).GetPoints(FeatureLinePointType.AllPoints).Cast<Point3d>().ToArray();

                    // Where a lot line crosses a boundary it gets a node at the boundary's elevation, and the boundary's
                    // feature line a PI point there.
                    var front = lots.Single(l => (string)l["Handle"] == h["front"]);
                    Assert.Equal(new Point3d(80, 0, 10), NodesOf(front).Last());
                    Assert.Contains(new Point3d(80, 0, 10), Points(h["limit"]));
                    Assert.Contains(new Point3d(80, 100, 10), Points(h["limit"]));
                    Assert.Contains(new Point3d(50, 40, 12), Points(h["exclusion"]));
                    Assert.Contains(new Point3d(50, 60, 12), Points(h["exclusion"]));

                    // The stretches outside the limit and inside the exclusion area are cut out: the front and rear lot
                    // lines (and their feature lines) end at the limit, the right one is gone, the middle one is left in
                    // two pieces, each with a feature line of its own.
                    Assert.DoesNotContain(lots, l => (string)l["Handle"] == h["right"]);
                    string FeatureLineOf(JObject lot) => (string)lot["Attributes"]["FeatureLineResult"]["HandleId"];
                    Assert.Equal(new[] { 0.0, 50, 80 }, Points(FeatureLineOf(front)).Select(p => p.X));
                    Assert.Equal(80, Points(FeatureLineOf(lots.Single(l => (string)l["Handle"] == h["rear"])))[0].X, 9);
                    var middle = lots.Where(l => (string)l["Handle"] == h["middle"]).ToList();
                    Assert.Equal(new[] { new[] { 0.0, 40 }, new[] { 60.0, 100 } }, middle.Select(m => NodesOf(m).Select(p => p.Y).ToArray()));
                    Assert.Equal(new[] { new[] { 0.0, 40 }, new[] { 60.0, 100 } }, middle.Select(m => Points(FeatureLineOf(m)).Select(p => p.Y).ToArray()));
                    Assert.Equal(5, lines.Count(l => l.Layer == "C-LL"));
                }
                finally { Forget(drawing); }
            }
        }

        [Fact]
        public void APassingPreFileCheckLetsTheLineWorkOnUntilTheDrawingChanges()
        {
            // The middle lot line reaches the rear one (its end 5e-7 short, within the end-matching tolerance). The
            // right of way in front runs 8 off the road surfaces the wizard picked by their names (EG and EG2, z = 100
            // from x = -2 to 50 and on from there), which the check pastes into one.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                TwoLots(tr, ms, (t, m) => Add(t, m, 50, 0, 50, 100 - 5e-7));
                Add(tr, ms, -10, -5, 110, -5, "C-RW");
                foreach (var (name, x0, x1) in new[] { ("EG", -2.0, 50.0), ("EG2", 50.0, 120.0) })
                {
                    var tin = (TinSurface)tr.GetObject(TinSurface.Create(ms.Database, name), OpenMode.ForWrite);
                    tin.AddVertices(new[] { new Point3d(x0, -20, 100), new Point3d(x1, -20, 100), new Point3d(x1, 120, 100), new Point3d(x0, 120, 100) });
                }
            }))
            {
                var roles = Roles();
                roles.Layers["right_of_way"] = new List<string> { "C-RW" };
                roles.Layers["surfaces"] = new List<string> { "EG", "EG2" };
                // The page names the run as the active command before it starts; the run's end clears it.
                PluginTelemetrySessionContextService.SetActiveCommand(drawing.Document.Name, "run_pre_file_check");
                var result = PreFileCheck(drawing, roles);
                try
                {
                    Assert.Null(PluginTelemetrySessionContextService.GetActiveCommand(drawing.Document.Name));
                    // The surfaces are checked: the gap is the one thing that blocks, and the user dismisses it on the
                    // report page (in the session and in the drawing's metadata).
                    var gap = Assert.Single(result.Defects, d => d.Severity == PreFileCheckSeverity.Hard);
                    Assert.Equal(("right-of-way-surface-coverage", -6.0), (gap.RuleId, Math.Round(gap.X)));
                    Assert.DoesNotContain(result.Defects, d => d.Message.Contains("not verified"));
                    Assert.True(PreFileCheckSessionStore.TryDismiss(drawing.Document.Name, gap.Key, out var entry));
                    new GradingFeatureLineFilesOperations(drawing.Document).WritePreFileCheckMetadata(entry.Summary);

                    // The drawing reopened (nothing of the session kept) and checked again: the dismissal holds, and
                    // the layers the wizard picked count as checked, so the line work may go on.
                    PreFileCheckSessionStore.Clear(drawing.Document.Name);
                    result = PreFileCheck(drawing, roles);
                    Assert.True(result.Passed, string.Join("\n", result.Defects.Select(d => d.RuleId + ": " + d.Message)));
                    Assert.True(Assert.Single(result.Defects, d => d.Severity == PreFileCheckSeverity.Hard).Dismissed);
                    WizardStateService.SetPendingWizard2DPayload(drawing.Document, roles);
                    Assert.True(PreFileCheckGate.Evaluate(drawing.Document, GatedCommand.LineWork2D).IsAllowed);

                    // A line drawn after the check (by a command, in the locked document) makes the kept result stale.
                    using (drawing.Document.LockDocument())
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        Add(tr, (BlockTableRecord)tr.GetObject(drawing.Database.CurrentSpaceId, OpenMode.ForWrite), 0, 50, 50, 50);
                        tr.Commit();
                    }
                    Assert.Equal(PreFileCheckGateStatus.Stale, PreFileCheckGate.Evaluate(drawing.Document, GatedCommand.LineWork2D).Status);
                }
                finally { Forget(drawing); }
            }
        }

        [Fact]
        public void PreFileCheckRulesCatchAClosedLotLineAndAnOpenLimitOfGrade()
        {
            string closed = null, limit = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                // A lot of lot lines, and a separate lot drawn as a closed polyline.
                Add(tr, ms, 0, 0, 100, 0);
                Add(tr, ms, 100, 0, 100, 100);
                Add(tr, ms, 100, 100, 0, 100);
                Add(tr, ms, 0, 100, 0, 0);
                closed = Ring(tr, ms, "C-LL", 200, 0, 250, 0, 250, 50, 200, 50);
                // The limit of grade left open: its last point stops 20 short of its first.
                var open = new Polyline { Elevation = 10 };
                foreach (var (x, y, i) in new[] { (-10.0, -10.0, 0), (300.0, -10.0, 1), (300.0, 110.0, 2), (-10.0, 110.0, 3), (-10.0, 10.0, 4) })
                    open.AddVertexAt(i, new Point2d(x, y), 0, 0, 0);
                JobDrawing.Add(tr, ms, open);
                var line = (Entity)tr.GetObject(FeatureLine.Create("", open.ObjectId), OpenMode.ForWrite);
                line.Layer = "C-LOG";
                limit = line.Handle.ToString();
                open.Erase();
            }))
            {
                var result = PreFileCheck(drawing, Roles());
                try
                {
                    Assert.False(result.Passed);
                    var hard = result.Defects.Where(d => d.Severity == PreFileCheckSeverity.Hard).ToList();

                    var ring = Assert.Single(hard, d => d.RuleId == "closed-polyline-policy");
                    Assert.Equal((closed, GradingErrorType.ClosedLotLine), (ring.Handle, ring.ErrorType));

                    var boundary = Assert.Single(hard, d => d.RuleId == "closed-boundary/limit_of_grade");
                    Assert.Equal((limit, GradingErrorType.OpenBoundary), (boundary.Handle, boundary.ErrorType));
                    Assert.Equal(new[] { -10.0, 10 }, new[] { boundary.X, boundary.Y });
                    Assert.Equal(2, hard.Count);
                }
                finally { Forget(drawing); }
            }
        }
    }
}
