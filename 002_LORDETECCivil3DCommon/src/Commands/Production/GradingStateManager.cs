using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Wrappers;

namespace Commands.Production;

/// <summary>
/// Process-wide state shared by all open drawings; the per-drawing values are keyed by
/// Document.Name.
/// </summary>
internal static class GradingStateManager
{
    private static string? _lastLotId;

    /// <summary>
    /// Gets or sets the EntirePanelClosed value.
    /// </summary>
    internal static bool EntirePanelClosed { get; set; } = false;

    internal static string FormTitle { get; set; } = string.Empty;


    /// <summary>
    /// Stores the current Form form parameter per file, this way the user can switch between different drawings and the form parameter will be remembered in case they change it in the form.
    /// </summary>
    internal static Dictionary<string, string> FormParametersByFile { get; set; } = new Dictionary<string, string>();
    internal static Dictionary<string, string> FormTitlesByFile { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets the current form form parameter for the specified document.
    /// </summary>
    /// <param name="doc">The AutoCAD document.</param>
    /// <returns>The form form parameter for the document, or "2DLINEWORK" if not set.</returns>
    internal static string? GetFormParameter(Document doc)
    {
        // A null document gets the same default as a drawing with no stored parameter.
        if (doc == null)
        {
            return "2DLINEWORK"; // Default
        }

        string docName = doc.Name;
        return FormParametersByFile.TryGetValue(docName, out var parameter) ? parameter : "2DLINEWORK"; // Default to 2DLINEWORK if not set
    }

    /// <summary>
    /// Sets the current form form parameter for the specified document.
    /// </summary>
    /// <param name="doc">The AutoCAD document.</param>
    /// <param name="parameter">The form form parameter to set.</param>
    internal static void SetFormParameter(Document doc, string? parameter)
    {
        if (doc == null) return;
        string docName = doc.Name;
        // A null parameter is stored as given, and GetFormParameter then returns null rather than
        // the default for that drawing.
        FormParametersByFile[docName] = parameter!;
    }


    internal static LORDETEC.Civil3D.Common.Core.GlobalSettings? GradingConstraints { get; set; } = null;

    /// <summary>
    /// Gets or sets the GradingFeatureLines2DWorkInstance.
    /// </summary>
    internal static Core.GradingFeatureLines2DWork? GradingFeatureLines2DWorkInstance { get; set; } = null;

    /// <summary>
    /// Shared ViewModel for the 2D Wizard review workspace, kept independently of the Review panel.
    /// </summary>
    internal static GradingFeatureLinesReviewViewModel? Wizard2DReviewViewModel { get; set; } = null;

    /// <summary>
    /// Header name of the report tab the user last had active in the Wizard's report workspace.
    /// </summary>
    internal static string? LastWizardReportTabName { get; set; } = null;

    internal static GradingFeatureLines3DWork? GradingFeatureLines3DWorkInstance { get; set; } = null;


    /// <summary>
    /// Has no initializer, so it is null until something assigns it.
    /// </summary>
    internal static List<ObjectId> FeatureLineIds { get; set; }

    internal static List<List<double>> DrainagePoints { get; set; } = new List<List<double>>();
    internal static Dictionary<string, List<ObjectId>> SetbackFeatureline { get; set; } = new Dictionary<string, List<ObjectId>>();
    internal static Dictionary<string, List<ObjectId>> CurbsFeatureline { get; set; } = new Dictionary<string, List<ObjectId>>();
    internal static Dictionary<string, List<ObjectId>> SwalesFeatureline { get; set; } = new Dictionary<string, List<ObjectId>>();
    internal static Dictionary<string, List<ObjectId>> SetbackLabels { get; set; } = new Dictionary<string, List<ObjectId>>();
    internal static Dictionary<string, List<ObjectId>> WallLabels { get; set; } = new Dictionary<string, List<ObjectId>>();

    /// <summary>
    /// Removes the groups that hold no feature lines or whose feature lines are all null, invalid or erased.
    /// </summary>
    internal static void PruneErasedFeatureLineGroups(Dictionary<string, List<ObjectId>> groups)
    {
        // Keys are collected first because removing entries while enumerating the dictionary would
        // throw.
        var emptyGroupKeys = groups
            .Where(group => group.Value == null || group.Value.Count == 0 || group.Value.All(id => id.IsNull || !id.IsValid || id.IsErased))
            .Select(group => group.Key)
            .ToList();

        foreach (var key in emptyGroupKeys)
        {
            groups.Remove(key);
        }
    }

    /// <summary>
    /// Map of rendered Surface Elevation label ObjectIds to the positions they were placed at.
    /// </summary>
    internal static Dictionary<ObjectId, HashSet<Point2dWrapper>> SurfaceElevationLabelPoints { get; } = new();

    /// <summary>
    /// Feature lines that have already been reconciled against survey points, so a repeat pass
    /// does not update them again.
    /// </summary>
    internal static HashSet<ObjectId> ReconciledFeatureLineIds { get; } = new();

    /// <summary>
    /// Feature lines whose Surface Elevation lookups a repeat reconcile pass can still retry.
    /// </summary>
    internal static HashSet<ObjectId> UnresolvedElevationFeatureLineIds { get; } = new();

    // Set of processed lots
    private static HashSet<string> _processedLots = new HashSet<string>();

    /// <summary>
    /// Snapshot of the in-memory Block/Lot "already processed" history, so a caller that
    /// temporarily rewinds the tracker can restore it afterwards.
    /// </summary>
    internal static (string? LastLotId, HashSet<string> ProcessedLots) CaptureBlockLotHistory()
        => (_lastLotId, new HashSet<string>(_processedLots));

    /// <summary>
    /// Copies the given set, so later changes to the tracker do not alter the caller's snapshot; a
    /// null set restores an empty history.
    /// </summary>
    internal static void RestoreBlockLotHistory(string? lastLotId, HashSet<string>? processedLots)
    {
        _lastLotId = lastLotId;
        _processedLots = new HashSet<string>(processedLots ?? new HashSet<string>());
    }

    /// <summary>
    /// Records the block lot ID as the last processed lot.
    /// </summary>
    /// <param name="lotId">The lot ID to record.</param>
    /// <returns>True if this is a unique lot, false if it's a duplicate.</returns>
    internal static bool SetBlockLotId(string lotId)
    {

        // The lot becomes the last lot in both branches; only the return value tells whether it
        // was new. For example, recording "B1-L2" twice gives true, then false.
        if (!_processedLots.Contains(lotId))
        {
            _lastLotId = lotId;
            _processedLots.Add(lotId);
            return true;
        }

        _lastLotId = lotId;
        return false;
    }
}
