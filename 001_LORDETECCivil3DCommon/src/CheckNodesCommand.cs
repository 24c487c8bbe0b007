/*
 * Registers the CHECK_NODES command. The entry point prepares the shared progress palette and then
 * hands off to the base command. Run builds a CheckNodesGradingCommand for the document and calls
 * its InitializeValues, logging start and end, and reports progress over the WebSocket server once
 * the handler returns. Only AutoCAD runtime exceptions are caught; they are echoed to the editor
 * and log, then rethrown so the caller still sees the failure.
 */
#pragma warning disable S1118

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Commands.Production;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using System;

namespace LORDETEC.Civil3D.Common
{
    public class CheckNodesCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space ends the command when CommandParameter is sent to the command line;
        /// CommandMethod registers the name without it.
        /// </summary>
        public const string Parameter = "CHECK_NODES ";
        public const string Title = "Check Nodes";
        public const string Content = "Check for nodes and nodes in lot lines";
        public const string ExpandedContent = "Execute node and node checks for lot lines intersections (2D & 3D)";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        /// <summary>
        /// The overrides return the constants above, so the title, descriptions, icons and
        /// command-line text for this command are all changed in one place.
        /// </summary>
        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        protected override void Run(Document doc)
        {
            var ed = doc.Editor;
            try
            {
                GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");
                // Set before the handler is built, so FormTitle already holds this command's title
                // while the handler runs.
                GradingStateManager.FormTitle = Title;

                // Perform Check Nodes operations on lot lines
                var checkNodesHandler = new LORDETEC.Civil3D.Commands.Standalone.CheckNodesGradingCommand(doc);
                checkNodesHandler.InitializeValues(doc);

                GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
                // Progress is reported only after InitializeValues returns without throwing; the
                // null-conditional skips reporting when no WebSocket server exists.
                global::Core.WebSocketServerManager.Server?.SendProgress(this.GetType().Name);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed?.WriteMessage($"\nError in {GetType().Name}: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {ex.Message}\n");
                // Rethrowing keeps the original stack trace; exceptions of other types bypass this
                // block and are neither echoed nor logged here.
                throw;
            }
        }

        [CommandMethod("CHECK_NODES")]
        public void ExecuteCheckNodesCommand()
        {
            // The progress view is created lazily and then reused as one shared instance by the
            // commands that show it.
            if (ProgressProcess.Instance == null)
            {
                ProgressProcess.Instance = new ProgressProcess();
            }

            // Show Progress Palette
            PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, ProgressProcess.Instance, false);

            // ResetProgress must run on the view's dispatcher thread; from another thread Invoke
            // marshals the call and blocks until it finishes. A null Dispatcher makes the
            // comparison false and falls through to the direct call.
            if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
            {
                ProgressProcess.Instance.Dispatcher.Invoke(() =>
                {
                    ProgressProcess.Instance.ResetProgress();
                });
            }
            else
            {
                ProgressProcess.Instance?.ResetProgress();
            }

            ExecuteCommand();
        }
    }
}
