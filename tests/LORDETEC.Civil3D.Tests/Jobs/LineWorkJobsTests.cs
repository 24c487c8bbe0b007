using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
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
using Xunit.Abstractions;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class LineWorkJobsTests
    {
        private readonly ITestOutputHelper _out;
        public LineWorkJobsTests(ITestOutputHelper output) { _out = output; }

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
        private static void LimitOfGrade(Transaction tr, BlockTableRecord ms)
        {
            var ring = (Polyline)tr.GetObject(ObjectIdOf(Ring(tr, ms, "0", -10, -10, 110, -10, 110, 110, -10, 110), ms.Database), OpenMode.ForWrite);
            ring.Elevation = 10;
            var line = (Entity)tr.GetObject(FeatureLine.Create("", ring.ObjectId), OpenMode.ForWrite);
            line.Layer = "C-LOG";
            ring.Erase();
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
            var stop = Record.Exception(() => work.Run());
            Assert.True(stop is FileNotFoundException && stop.Message.Contains("PresentationFramework"), stop?.ToString());
            return work.Result;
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
    }
}
