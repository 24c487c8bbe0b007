using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Civil3DApi.Hosting;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class FocusJobsTests
    {
        [Fact]
        public void AQueuedFocusZoomsTheViewOntoTheObject()
        {
            // The programmatic focus view: a zoom asked for a lot's handle is queued through the command gate, which
            // sends the focus command when the host is idle; the command then fits the view to the lot.
            string lot = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var ring = new Polyline();
                ring.AddVertexAt(0, new Point2d(1000, 2000), 0, 0, 0);
                ring.AddVertexAt(1, new Point2d(1060, 2000), 0, 0, 0);
                ring.AddVertexAt(2, new Point2d(1060, 2120), 0, 0, 0);
                ring.AddVertexAt(3, new Point2d(1000, 2120), 0, 0, 0);
                ring.Closed = true;
                lot = JobDrawing.Add(tr, ms, ring, "C-LL");
            }))
            {
                drawing.Answer();
                StartGateAfresh();
                var zoom = ZoomHelpers.TryCommandZoomToHandleAsync(CadCommandGate.GetSession(drawing.Document), lot);
                CoreApplication.RaiseIdle();
                HostInput.ReleaseSent();
                Assert.Equal("_." + ZoomHelpers.ProgrammaticFocusViewCommandName, HostInput.ReadLine());
                ZoomHelpers.ExecuteQueuedProgrammaticFocusViewCommand();

                Assert.True(zoom.Wait(5000) && zoom.Result);
                using (var view = drawing.Document.Editor.GetCurrentView())
                {
                    // Centred on the lot, its 120 height with a quarter more around it.
                    Assert.True(view.CenterPoint.GetDistanceTo(new Point2d(1030, 2060)) < 1e-6, view.CenterPoint.ToString());
                    Assert.Equal(150, view.Height, 6);
                }
            }
        }

        [Fact]
        public void AnUnknownHandleSendsNoCommandAndAStaleRequestLeavesTheViewAlone()
        {
            string line = null;
            using (var drawing = new JobDrawing((tr, ms) =>
                line = JobDrawing.Add(tr, ms, new Line(new Point3d(500, 500, 0), new Point3d(600, 500, 0)))))
            {
                drawing.Answer();
                StartGateAfresh();
                var session = CadCommandGate.GetSession(drawing.Document);
                var unknown = ZoomHelpers.TryCommandZoomToHandleAsync(session, "FFFF");
                CoreApplication.RaiseIdle();
                HostInput.ReleaseSent();
                Assert.False(HostInput.HasQueued);
                Assert.True(unknown.Wait(5000));
                Assert.False(unknown.Result);

                // A newer focus (here: the review closing its pending ones) makes the queued request stale.
                Point2d before;
                using (var view = drawing.Document.Editor.GetCurrentView()) before = view.CenterPoint;
                var stale = ZoomHelpers.TryCommandZoomToHandleAsync(session, line);
                CoreApplication.RaiseIdle();
                HostInput.ReleaseSent();
                Assert.True(HostInput.HasQueued);
                ZoomHelpers.InvalidatePendingFocusOperations();
                ZoomHelpers.ExecuteQueuedProgrammaticFocusViewCommand();
                Assert.True(stale.Wait(5000));
                Assert.False(stale.Result);
                using (var view = drawing.Document.Editor.GetCurrentView()) Assert.Equal(before, view.CenterPoint);
            }
        }

        [Fact]
        public void InspectObjectByIdFocusesTheTypedHandle()
        {
            // INSPECTOBJECTBYID's view model: zoom is offered only for a handle typed in hex; its focus (FocusObject
            // names a WPF message box, so it can't run here) hands the handle to ZoomHelpers.FocusHandle, which the
            // gate runs when the host is idle: the view goes to the line and the line is highlighted. Closing the
            // view clears the highlight.
            string line = null;
            using (var drawing = new JobDrawing((tr, ms) =>
                line = JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(30, 40, 0)))))
            {
                drawing.Answer();
                drawing.Command(() => new DocumentManager(drawing.Document));
                StartGateAfresh();
                var session = CadCommandGate.GetSession(drawing.Document);
                int shown = TransientManager.CurrentTransientManager.Count;
                var model = new InspectObjectByIdViewModel(session) { ObjectHandleString = "XYZ" };
                Assert.False(model.CanZoom);
                model.ObjectHandleString = line;
                Assert.True(model.CanZoom);

                var focus = ZoomHelpers.FocusHandle(session, model.ObjectHandleString, canHighlight: true, policy: CadWorkPolicy.RequireQuiescence);
                CoreApplication.RaiseIdle();
                Assert.True(focus.Wait(5000));
                Assert.Equal(CadWorkOutcome.Executed, focus.Result);
                using (var view = drawing.Document.Editor.GetCurrentView())
                {
                    Assert.True(view.CenterPoint.GetDistanceTo(new Point2d(15, 20)) < 1e-6, view.CenterPoint.ToString());
                    Assert.Equal(50, view.Height, 6);
                }
                Assert.Equal(shown + 1, TransientManager.CurrentTransientManager.Count);

                model.ResetTransientDrawableObject();
                CoreApplication.RaiseIdle();
                Assert.Equal(shown, TransientManager.CurrentTransientManager.Count);
            }
        }

        [Fact]
        public void InspectObjectByIdsFileBrowserKeepsEveryBlockOfAFileListingSeveral()
        {
            // INSPECTOBJECTBYID's file browser reads the chosen JSON file (its dialog is Windows Forms', so the test
            // names the file and runs the read): a list of two blocks of lots.
            string path = Path.Combine(Path.GetTempPath(), "lordetec-blocks-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "[{\"uuid\":\"block-a\",\"elements\":[]},{\"uuid\":\"block-b\",\"elements\":[]}]");
            try
            {
                var browser = new InspectObjectByIdViewModel(null).FileBrowserViewModel;
                browser.SelectedFile = path;
                typeof(FileBrowserViewModel).GetMethod("FetchFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(browser, null);

                Assert.Equal(new[] { "block-a", "block-b" }, browser.DeserializedBlockLots.Select(block => block.Uuid));
            }
            finally
            {
                File.Delete(path);
            }
        }

        // The gate as the plug-in's start leaves it. An earlier host session in this process unloaded the plug-in, whose
        // shutdown flag (and the close time of the last drawing) then holds every gated work back for good; in the host
        // an unloaded plug-in is never used again, so a test that starts the gate starts from a fresh process's state.
        private static void StartGateAfresh()
        {
            foreach (string name in new[] { "_applicationShutdownInProgress", "_documentCloseStartedUtcTicks" })
            {
                var field = typeof(DocumentManager).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                field.SetValue(null, System.Convert.ChangeType(0, field.FieldType));
            }
            CadCommandGate.Initialize();
        }
    }
}
