/*
 * Ribbon command that opens the bug report form. BUGREPORT sets the form title and runs the shared
 * BaseCommand sequence; Run then shows a WebView2 dialog bound to a new BugReportViewModel at the
 * bug report modal path.
 */
using System.Net.Http;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Commands.Production;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common;

public class BugReportCommand : BaseCommand
{
    /// <summary>
    /// The trailing space ends the command when sent and is trimmed for telemetry names;
    /// CommandMethod registers the name without it.
    /// </summary>
    public const string Parameter = "BUGREPORT ";
    public const string Title = "Bug Reporting";
    public const string Content = "Report a bug or issue";
    public const string ExpandedContent = "Submit a bug report or feature request for LORDETEC Civil 3D";
    public const string SmallIcon = "Icons/bug-small.ico";
    public const string LargeIcon = "Icons/bug-large.ico";

    public override RibbonItemSize RibbonSize => RibbonItemSize.Standard;
    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandParameter => Parameter;

    [CommandMethod("BUGREPORT")]
    public void ExecuteBugReportCommand()
    {
        // #1 Starting window
        GradingStateManager.FormTitle = Title;
        // The title is stored before ExecuteCommand, so it is already in GradingStateManager when
        // the shared sequence and Run execute.
        ExecuteCommand();
    }

    protected override void Run(Document doc)
    {
        var viewModel = new BugReportViewModel();
        // ShowDialog blocks until the form closes, so BaseCommand records the run-dispatched event
        // only after that.
        new WebView2View(viewModel, ModalManager.BugReport.Path).ShowDialog();
    }
}
