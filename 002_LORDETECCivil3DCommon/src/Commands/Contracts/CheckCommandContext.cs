using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands.Contracts;

/// <summary>
/// Container class for the various dependencies and data needed to run a Civil3D validation command.
/// Any outside dependencies are bundled into this context and passed to the command check methods.
/// </summary>
public class CheckCommandContext
{
    /// <summary>
    /// Every member is a settable property with no defaults; whoever builds the context must fill
    /// what the command reads, since unset ones stay null.
    /// </summary>
    public Document Document { get; set; }
    public List<SettingModel> Settings { get; set; }
    public LabelManager LabelManager { get; set; }
    public LayerManager LayerManager { get; set; }
    public GradingFeatureLineFilesOperations FileOperations { get; set; }
    public BlockLotElements BlockLotElements { get; set; }

    /// <summary>
    /// Typed as object, so readers must cast to the type they expect.
    /// </summary>
    public object GeometryProcessor { get; set; }
    public string SelectedSurfaceHandleId { get; set; }

    public Dictionary<string, List<GeometryWrapperBase>> BlockLotObjectsDict { get; set; }

    /// <summary>
    /// Keys and value types are not fixed here; readers and writers of a key must agree on the
    /// stored type.
    /// </summary>
    public Dictionary<string, object> Attributes { get; set; }

    public GradingFeatureLinesLogger Logger { get; set; }

    public Editor Editor { get; set; }

    public SiteManager SiteManager { get; set; }
    public FlagManager FlagManager { get; set; }

    public List<GeometryWrapperBase> ProjectionElements { get; set; }

    public object PersistentFileIdService { get; set; }

    public object GradingFeatureLinesReviewManager { get; set; }
}
