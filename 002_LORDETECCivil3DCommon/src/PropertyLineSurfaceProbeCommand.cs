/*
 * This debug command asks for a property-line curve and then a TIN surface, and passes both ids,
 * together with the document and the editor, to PropertyLineSurfaceProbeService.Run. Each prompt
 * helper returns ObjectId.Null when the user cancels or picks the wrong thing. Run stops quietly
 * at the first null, so the service is called only when both ids are set. The surface helper also
 * reopens the picked object in a transaction to confirm that it really is a TinSurface.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using Autodesk.Civil.DatabaseServices;
using Polyline3d = Autodesk.AutoCAD.DatabaseServices.Polyline3d;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common;

public class PropertyLineSurfaceProbeCommand : BaseCommand
{
    /// <summary>
    /// This constant has no trailing space. It is also passed directly to CommandMethod, so the
    /// registered name and the parameter are identical.
    /// </summary>
    public const string Parameter = "DRT_PROPERTYLINESURFACEPROBE";
    public const string Title = "Property Line Surface Probe";
    public const string Content = "Debug: create property-line feature line and test surface vs algorithm elevation paths.";
    public const string ExpandedContent = "Select a property-line curve (polyline, 3D polyline, line, or existing feature line) and a TIN surface. Reports surface-only sampling, Civil AssignElevationsFromSurface, PiPointsPopulator, and PropertyLineElevationSampler results.";

    public override string CommandTitle => Title;
    public override string CommandContent => Content;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandLargeIcon => string.Empty;
    public override string CommandSmallIcon => string.Empty;
    public override string CommandParameter => Parameter;

    /// <summary>
    /// An empty list is returned, since the command defines no settings.
    /// </summary>
    protected override System.Collections.Generic.List<SettingModel> InitializeSettings()
    {
        return new System.Collections.Generic.List<SettingModel>();
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod(Parameter)]
    public void ExecutePropertyLineSurfaceProbeCommand()
    {
        ExecuteCommand();
    }

    protected override void Run(Document doc)
    {
        var ed = doc.Editor;

        GradingFeatureLinesLogger.Debug("\n[Property Line Surface Probe] Pick property-line geometry, then a TIN surface.\n");

        // The curve is asked for first. A Null result ends the command before the surface prompt
        // appears.
        var curveId = PromptForCurve(ed);
        if (curveId.IsNull)
        {
            return;
        }

        var surfaceId = PromptForTinSurface(ed);
        if (surfaceId.IsNull)
        {
            return;
        }

        // Both ids are known to be non-null here. The service does the actual sampling and
        // reporting.
        PropertyLineSurfaceProbeService.Run(doc, curveId, surfaceId, ed);
    }

    private static ObjectId PromptForCurve(Editor ed)
    {
        var peo = new PromptEntityOptions("\nSelect property-line curve (polyline, 3D polyline, line, or feature line): ");
        peo.SetRejectMessage("\nEntity must be a curve, polyline, or Civil feature line.");
        // SetRejectMessage comes first because AddAllowedClass needs it. With exactMatch false,
        // each entry also admits its subclasses.
        peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);
        peo.AddAllowedClass(typeof(Polyline), false);
        peo.AddAllowedClass(typeof(Polyline3d), false);
        peo.AddAllowedClass(typeof(FeatureLine), false);

        var per = ed.GetEntity(peo);
        // On cancel the helper returns ObjectId.Null, which Run tests with IsNull. Only the debug
        // log records the cancellation.
        if (per.Status != PromptStatus.OK)
        {
            GradingFeatureLinesLogger.Debug("\nCurve selection cancelled.\n");
            return ObjectId.Null;
        }

        return per.ObjectId;
    }

    private static ObjectId PromptForTinSurface(Editor ed)
    {
        var peo = new PromptEntityOptions("\nSelect TIN surface: ");
        peo.SetRejectMessage("\nEntity must be a Civil TIN surface.");
        // Only TinSurface and its subclasses can be picked here.
        peo.AddAllowedClass(typeof(TinSurface), false);

        var per = ed.GetEntity(peo);
        if (per.Status != PromptStatus.OK)
        {
            GradingFeatureLinesLogger.Debug("\nSurface selection cancelled.\n");
            return ObjectId.Null;
        }

        // The pick is reopened for read to check its runtime type. The transaction is committed on
        // both paths and nothing in it is changed.
        using (var tr = ed.Document.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(per.ObjectId, OpenMode.ForRead) is TinSurface)
            {
                tr.Commit();
                return per.ObjectId;
            }

            tr.Commit();
        }

        // Reached only when the opened object is not a TinSurface. Returning Null tells Run to
        // stop without calling the service.
        GradingFeatureLinesLogger.Debug("\nSelected object is not a TIN surface.\n");
        return ObjectId.Null;
    }
}
