/*
 * TESTINGFILES asks DesktopCompanionLauncher to open its testing-files route, passing a year read
 * from the assembly's location and name. It does not call ExecuteCommand, so none of the
 * BaseCommand telemetry, listeners or error handling are involved, and Run is empty.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Configuration;
using Autodesk.Windows;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LORDETEC.Civil3D.Common;

public class TestingFilesCommand : BaseCommand
{
    public const string Parameter = "TESTINGFILES ";
    public const string Title = "Testing Files";
    public const string Content = "Open internal testing files";
    public const string ExpandedContent = "Download a testing file and open it in an installed Civil 3D version";
    public const string SmallIcon = "Icons/book-small.ico";
    public const string LargeIcon = "Icons/book-large.ico";

    public override RibbonItemSize RibbonSize => RibbonItemSize.Standard;
    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandParameter => Parameter;

    [CommandMethod("TESTINGFILES")]
    public void ExecuteTestingFilesCommand()
    {
        try
        {
            DesktopCompanionLauncher.LaunchRoute("--open-testing-files", GetCurrentCivilYear());
        }
        catch (System.IO.FileNotFoundException ex)
        {
            // Only a missing file is reported through ReportFailure; any other exception
            // propagates out of the command.
            DesktopCompanionLauncher.ReportFailure(ex.Message);
        }
    }

    protected override void Run(Document doc)
    {
    }

    private static int? GetCurrentCivilYear()
    {
        // Searches the assembly path and name, joined by a space, for a year from 2023 to 2027
        // with no digit directly before or after it; the first match wins. For example,
        // "...\C3D2025\Tool.dll" gives 2025, while "20251" gives no match. With no match, null is
        // returned.
        var match = Regex.Match($"{typeof(TestingFilesCommand).Assembly.Location} {Assembly.GetExecutingAssembly().GetName().Name}", @"(?:^|[^\d])(20(?:2[3-7]))(?:[^\d]|$)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var year)
            ? year
            : null;
    }
}
