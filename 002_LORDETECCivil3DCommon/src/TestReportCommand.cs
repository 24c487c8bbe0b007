/*
 * Ribbon command TESTREPORT that stores its title, runs the shared BaseCommand sequence, and then
 * shows a modal WebView2 dialog for a new TestReportViewModel at the test report modal path. It
 * follows the same pattern as BugReportCommand and uses the same bug icons.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Commands.Production;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common;

public class TestReportCommand : BaseCommand
{
    public const string Parameter = "TESTREPORT ";
    public const string Title = "Test Reporting";
    public const string Content = "Report a test run";
    public const string ExpandedContent = "Submit a manual confidence test report for the active Civil 3D file";
    public const string SmallIcon = "Icons/bug-small.ico";
    public const string LargeIcon = "Icons/bug-large.ico";

    public override RibbonItemSize RibbonSize => RibbonItemSize.Standard;
    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandParameter => Parameter;

    [CommandMethod("TESTREPORT")]
    public void ExecuteTestReportCommand()
    {
        // Set before ExecuteCommand, so the title is in place when Run opens the dialog.
        GradingStateManager.FormTitle = Title;
        ExecuteCommand();
    }

    protected override void Run(Document doc)
    {
        var viewModel = new TestReportViewModel();
        // ShowDialog blocks until the form closes, so the base run-dispatched event follows the
        // close.
        new WebView2View(viewModel, ModalManager.TestReport.Path).ShowDialog();
    }
}
