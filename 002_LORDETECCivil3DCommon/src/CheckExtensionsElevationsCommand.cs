/*
 * Registers the CHECK_EXTENSIONS_ELEVATIONS command and connects it to the shared command
 * framework. The registered method first makes sure a ProgressProcess instance exists, shows the
 * progress palette and resets its progress, and then hands control to the inherited
 * ExecuteCommand. Run(Document) sets the static GradingStateManager form title, builds a
 * CheckExtensionsElevationsGradingCommand for the document and calls its InitializeValues. It logs
 * the start and the end, and sends a progress notice over the WebSocket server when one is
 * running.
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

public class CheckExtensionsElevationsCommand : BaseCommand
{
    /// <summary>
    /// The trailing space is part of CommandParameter and ends the command when sent; CommandMethod
    /// registers the name without it, so keep both in step.
    /// </summary>
    public const string Parameter = "CHECK_EXTENSIONS_ELEVATIONS ";
    public const string Title = "Check Extensions & Elevations";
    public const string Content = "Check extensions and elevations in lot lines";
    public const string ExpandedContent = "Execute extensions and elevation validation checks (3D)";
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
        // Only Autodesk.AutoCAD.Runtime.Exception is caught, because of the Exception alias at the
        // top. Any other exception type skips the editor message and the log line.
        try
        {
            GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");

            // FormTitle is static shared state, so it is set before the grading command is built
            // and is already in place while InitializeValues runs.
            GradingStateManager.FormTitle = Title;
            var checkExtensionsElevationsCommand = new CheckExtensionsElevationsGradingCommand(doc);
            checkExtensionsElevationsCommand.InitializeValues(doc);

            GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
            // This line is reached only when InitializeValues returns normally. With no server
            // running, the null-conditional skips the send.
            global::Core.WebSocketServerManager.Server?.SendProgress(GetType().Name);
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nError in {GetType().Name}: {ex.Message}\n");
            GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {ex.Message}\n");
            // A bare throw keeps the original stack trace, so the failure still reaches the caller
            // after it has been reported.
            throw;
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("CHECK_EXTENSIONS_ELEVATIONS")]
    public void ExecuteCheckExtensionsElevationsCommand()
    {
        if (ProgressProcess.Instance == null)
        {
            ProgressProcess.Instance = new();
        }
        PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, ProgressProcess.Instance, false, 100, true, activateTab: true);
        // If Dispatcher is null, CheckAccess() yields null, and null == false is false. Control
        // then falls to the else branch and ResetProgress runs on the current thread.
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
