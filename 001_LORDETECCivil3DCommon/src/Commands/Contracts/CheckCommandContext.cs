/*
 * Bundles everything a check command passes between its steps: the active document and editor,
 * settings, managers, logger, the block/lot geometry and a selected surface handle. It has no
 * constructor or initializers, so every property starts at its default until a caller assigns it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands.Contracts;

public class CheckCommandContext
{
    public Document? Document { get; set; }
    public List<SettingModel> Settings { get; set; }
    public LabelManager? LabelManager { get; set; }
    public LayerManager? LayerManager { get; set; }
    public GradingFeatureLineFilesOperations? FileOperations { get; set; }
    public BlockLotElements BlockLotElements { get; set; }
    /// <summary>
    /// Typed as object, so callers must cast it to whatever processor type they put in.
    /// </summary>
    public object? GeometryProcessor { get; set; }
    public string? SelectedSurfaceHandleId { get; set; }

    /// <summary>
    /// Groups geometry wrappers under a string key. The class does not fill or check this
    /// dictionary.
    /// </summary>
    public Dictionary<string, List<GeometryWrapperBase>> BlockLotObjectsDict { get; set; }
    public Dictionary<string, object>? Attributes { get; set; }
    public GradingFeatureLinesLogger? Logger { get; set; }
    public Editor? Editor { get; set; }
    public SiteManager? SiteManager { get; set; }
    public FlagManager? FlagManager { get; set; }
    public List<GeometryWrapperBase> ProjectionElements { get; set; }

    /// <summary>
    /// This and GradingFeatureLinesReviewManager are also plain object slots that callers must
    /// cast.
    /// </summary>
    public object? PersistentFileIdService { get; set; }
    public object? GradingFeatureLinesReviewManager { get; set; }
}
