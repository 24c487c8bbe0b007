/*
 * Ribbon command CURVEEXTENDER that runs the shared BaseCommand startup and then hands control to
 * CurveExtender.Execute. It opts out of the base settings list, so _settings is null for this
 * command.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.MVVM.Components;

namespace LORDETEC.Civil3D.Common;

public class CurveExtenderCommand : BaseCommand
{
    public const string Parameter = "CURVEEXTENDER ";
    public const string Title = "Curve extender";
    public const string Content = "This is a tool to extend curve by distance";
    public const string ExpandedContent = "This is a tool to extend curve by distance";
    public const string SmallIcon = "Icons/command_smallicon.ico";
    public const string LargeIcon = "Icons/command_largeicon.ico";

    public override string CommandTitle => Title;
    public override string CommandContent => "This is a tool to extend curve by distance";
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandExpandedContent => "This is a tool to extend curve by distance";
    public override string CommandParameter => Parameter;

    /// <summary>
    /// Returning null leaves _settings null instead of holding the nine default entries from
    /// BaseCommand.
    /// </summary>
    protected override List<SettingModel> InitializeSettings()
    {
        return null;
    }

    [CommandMethod("CURVEEXTENDER")]
    public void ExecuteCurveExtenderCommand()
    {
        // Goes through ExecuteCommand, so the base telemetry, listeners and error reporting also
        // apply to the curve tool.
        ExecuteCommand();
    }

    protected override void Run(Document doc)
    {
        // The doc argument is not passed on; a new CurveExtender is created for each run.
        var curveExtender = new CurveExtender();
        curveExtender.Execute();
    }
}
