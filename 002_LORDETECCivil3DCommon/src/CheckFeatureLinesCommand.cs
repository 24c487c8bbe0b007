/*
 * Registers the CHECK_FEATURE_LINES command. The command method prepares the shared progress
 * palette and then calls the inherited ExecuteCommand. Run(Document) sets the shared form title,
 * creates a CheckFeatureLinesGradingCommand for the document, runs its InitializeValues and
 * reports completion over the WebSocket server if one exists.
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

public class CheckFeatureLinesCommand : BaseCommand
{
    /// <summary>
    /// The trailing space ends the command when sent; CommandMethod registers the name without it.
    /// </summary>
    public const string Parameter = "CHECK_FEATURE_LINES ";
    public const string Title = "Check Feature Lines";
    public const string Content = "Check feature lines processing";
    public const string ExpandedContent = "Execute feature lines processing checks (2D & 3D)";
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
        // Because of the using alias, only AutoCAD runtime exceptions are caught here. Other
        // exception types propagate without the editor message or the debug log entry.
        try
        {
            GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");

            // The title is written to static state before the grading command is constructed, so
            // any code reading it during InitializeValues sees this command's title.
            GradingStateManager.FormTitle = Title;
            var checkFeatureLinesCommand = new CheckFeatureLinesGradingCommand(doc);
            checkFeatureLinesCommand.InitializeValues(doc);

            GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
            // The progress notice goes out only on success, since an exception jumps past it. A
            // null Server skips the call.
            global::Core.WebSocketServerManager.Server?.SendProgress(GetType().Name);
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nError in {GetType().Name}: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {ex.Message}\n");
            // After the error is written to the editor and the log, it is rethrown unchanged,
            // stack trace included.
            throw;
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("CHECK_FEATURE_LINES")]
    public void ExecuteCheckFeatureLinesCommand()
    {
        // The palette instance is created lazily on first use and then reused by later runs.
        if (ProgressProcess.Instance == null)
        {
            ProgressProcess.Instance = new();
        }
        PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, ProgressProcess.Instance, false, 100, true, activateTab: true);
        // With a null Dispatcher the comparison is null == false, which is false, so ResetProgress
        // is called directly on the current thread.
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
