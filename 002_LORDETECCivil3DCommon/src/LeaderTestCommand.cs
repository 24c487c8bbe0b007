/*
 * LEADERTEST is a debug command that asks the user to pick any curve, computes its midpoint with
 * MidPoint.GetMidpointByLength and draws one red test leader label there through LabelManager. The
 * label work runs in one transaction, which is committed only after CreateLeaderLabel returns.
 * Each failure, from selection through label creation, is written to both the editor and the debug
 * log. No exception leaves Run, because the outer catch takes System.Exception.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common
{
    public class LeaderTestCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space ends the command when sent; CommandMethod registers the name without it.
        /// </summary>
        public const string Parameter = "LEADERTEST ";
        public const string Title = "Test Leader Midpoint";
        public const string Content = "Test midpoint calculation and leader creation";
        public const string ExpandedContent = "This command tests the midpoint calculation using MidPoint.GetMidpointByLength() and creates a leader with arrow tip";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandParameter => Parameter;

        /// <summary>
        /// This command defines no settings, so null is returned.
        /// </summary>
        protected override List<SettingModel> InitializeSettings()
        {
            return null;
        }

        /// <summary>
        /// The name is registered without the trailing space that Parameter carries.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("LEADERTEST")]
        public void ExecuteLeaderTestCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            try
            {
                var ed = doc.Editor;
                var db = doc.Database;

                // Step 1: Select a curve to test
                var peo = new PromptEntityOptions("\nSelect a curve to test midpoint calculation: ");
                // SetRejectMessage has to be called before AddAllowedClass, which throws
                // otherwise. Passing false for exactMatch admits every class derived from Curve,
                // such as lines, arcs, circles and polylines.
                peo.SetRejectMessage("\nPlease select a valid curve (Line, Arc, Circle, Polyline, etc.).");
                peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);

                var per = ed.GetEntity(peo);
                // Cancel, Escape or any other non-OK status ends the command before a transaction
                // is opened.
                if (per.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nNo curve selected. Command cancelled.\n");
                    GradingFeatureLinesLogger.Debug("\nNo curve selected. Command cancelled.\n");
                    return;
                }

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // The as-cast yields null for an object that is not a curve. The early
                        // return then leaves the using block, and disposing an uncommitted
                        // transaction aborts it.
                        var curve = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                        if (curve == null)
                        {
                            ed.WriteMessage("\nSelected object is not a valid curve.\n");
                            GradingFeatureLinesLogger.Debug("\nSelected object is not a valid curve.\n");
                            return;
                        }

                        // Step 2: Test midpoint calculation
                        Point3d midpoint;
                        try
                        {
                            // If the midpoint cannot be computed, the method returns without
                            // creating a leader, and the uncommitted transaction is discarded on
                            // dispose.
                            midpoint = MidPoint.GetMidpointByLength(curve);
                            GradingFeatureLinesLogger.Debug($"\n[SUCCESS] Midpoint calculated: X={midpoint.X:F6}, Y={midpoint.Y:F6}, Z={midpoint.Z:F6}\n");
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n[ERROR] Failed to calculate midpoint: {ex.Message}\n");
                            GradingFeatureLinesLogger.Debug($"\n[ERROR] Failed to calculate midpoint: {ex.Message}\n");
                            return;
                        }

                        // Step 3: Create test message using offender structure
                        var message = new
                        {
                            Header = "Test Error",
                            MessageContent = "This is a test leader created by LEADERTEST command",
                            DistanceAlongFL = curve.GetDistanceAtParameter(curve.EndParam)
                        };

                        // Step 4: Create LabelManager
                        var labelManager = new LabelManager(db, ed);

                        // Step 5: Create arrow leader
                        GradingFeatureLinesLogger.Debug("\nTesting arrow leader...\n");
                        // DistanceAlongFL in the message is the distance at EndParam, which is the
                        // full curve length: for a 10-unit line it is 10. The label point sits 0.3
                        // drawing units along both +X and +Y from the arrow tip, at the same Z.
                        // For example, a midpoint of (5, 0, 0) puts the label at (5.3, 0.3, 0).
                        // The picked curve's id is passed as the entity, and ProcessType.Overlaps
                        // is passed as the process type.
                        labelManager.CreateLeaderLabel(
                            message,
                            new Point3dWrapper(midpoint.X, midpoint.Y, midpoint.Z),
                            new Point3dWrapper(midpoint.X + 0.3, midpoint.Y + 0.3, midpoint.Z),
                            "LEADERTEST_Arrow",
                            Color.FromRgb(255, 0, 0), // Red
                            out _, // worldLineId
                            per.ObjectId, // entityId
                            ProcessType.Overlaps,
                            "Arrow Leader Test",
                            "This leader tests the midpoint calculation and arrow tip"
                        );

                        // Commit runs only after CreateLeaderLabel returns without throwing. An
                        // exception raised earlier in this block goes to the catch below, which
                        // aborts the transaction.
                        tr.Commit();

                        GradingFeatureLinesLogger.Debug($"\n[SUCCESS] Created arrow leader!\n");
                        GradingFeatureLinesLogger.Debug($"Leader created:\n");
                        GradingFeatureLinesLogger.Debug($"- Red Arrow pointing to calculated midpoint\n");
                        GradingFeatureLinesLogger.Debug($"- Target: Midpoint of selected curve\n");
                        GradingFeatureLinesLogger.Debug($"- Label: Offset position for text\n");
                        GradingFeatureLinesLogger.Debug($"\nThe leader points to the calculated midpoint of the selected curve.\n");
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage($"\n[ERROR] Failed to create test leaders: {ex.Message}\n");
                        GradingFeatureLinesLogger.Debug($"\n[ERROR] Failed to create test leaders: {ex.Message}\n");
                        // The failure is reported and the transaction aborted, but nothing is
                        // rethrown, so the outer catch does not run for it.
                        tr.Abort();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // If doc itself is null, reading doc.Editor above throws and lands here. The
                // null-conditionals keep this report from failing in that case.
                doc?.Editor?.WriteMessage($"\n[ERROR] LEADERTEST command failed: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\n[ERROR] LEADERTEST command failed: {ex.Message}\n");
            }
        }
    }
}
