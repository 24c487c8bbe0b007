/*
 * Registers the CHECK_OVERLAPS command. The registered method makes the progress palette visible
 * and resets it, marshalling to its dispatcher thread when needed, before calling ExecuteCommand.
 * Run(Document) stores the title in GradingStateManager, builds a CheckOverlapsGradingCommand and
 * calls InitializeValues, logging around that call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Commands.Production;
using LORDETEC.Civil3D.Commands.Standalone;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common;

public class CheckOverlapsCommand : BaseCommand
{
    /// <summary>
    /// The trailing space ends the command when sent; CommandMethod registers the name without it.
    /// </summary>
    public const string Parameter = "CHECK_OVERLAPS ";
    public const string Title = "Check Overlaps";
    public const string Content = "Check for overlaps in lot lines";
    public const string ExpandedContent = "Execute overlap checks for lot lines";
    public const string SmallIcon = "Icons/command_smallicon.ico";
    public const string LargeIcon = "Icons/command_largeicon.ico";

    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandParameter => Parameter;

    protected override void Run(Document doc)
    {
        var ed = doc.Editor;

        // The catch below matches only Autodesk.AutoCAD.Runtime.Exception, through the alias.
        // Other exceptions leave Run without being reported.
        try
        {
            GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");

            // This static title is set before the grading command exists, so it is already present
            // while InitializeValues runs.
            GradingStateManager.FormTitle = Title;
            var checkOverlapsCommand = new CheckOverlapsGradingCommand(doc);
            checkOverlapsCommand.InitializeValues(doc);

            GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
            // Skipped when InitializeValues throws, and also when no WebSocket server is running,
            // because of the null-conditional.
            global::Core.WebSocketServerManager.Server?.SendProgress(GetType().Name);
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nError in {GetType().Name}: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {ex.Message}\n");
            // The error is reported to the editor and the log, then rethrown with its original
            // stack.
            throw;
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("CHECK_OVERLAPS")]
    public void ExecuteCheckOverlapsCommand()
    {
        if (ProgressProcess.Instance == null)
        {
            ProgressProcess.Instance = new();
        }
        PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, ProgressProcess.Instance, false, 100, true, activateTab: true);
        // Invoke runs the reset synchronously on the palette's dispatcher when called from another
        // thread. A null Dispatcher makes the test false and takes the direct path.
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
