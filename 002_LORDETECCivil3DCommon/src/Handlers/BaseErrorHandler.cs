using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Shared base for the handlers: holds the geometry list, raises the long-process events and tracks
/// the cancel flag that those events can set.
/// </summary>
public abstract class BaseErrorHandler : IGeometryErrorHandler, IErrorHandler, ILongProcessingObject
{
    public abstract ProcessType ProcessType { get; }

    #region Abstract Methods

    public abstract void Execute();

    public abstract bool CanRun();

    #endregion

    #region Properties

    /// <summary>
    /// Evaluated on every read, so it reflects the current GeometryBase after a reassignment
    /// through the setter.
    /// </summary>
    protected bool _canRun => CanRun();

    // Geometry
    public List<GeometryWrapperBase> GeometryBase
    {
        get => _geometryBase;
        set => _geometryBase = value;
    }

    #endregion

    #region Action Constants

    protected const int PROGRESS_UPDATE_FREQUENCY = 15; // Update progress every N edges
    protected const int LOG_FREQUENCY = 100; // Log detailed attribute info every N edges

    // Faster throttling for status messages
    protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds( 150 );

    // Batch size for processing nodes
    protected const int NODE_BATCH_SIZE = 250;

    /// <summary>
    /// Starts at MinValue so the first throttled update always goes through.
    /// </summary>
    protected DateTime _lastProgressUpdate = DateTime.MinValue;

    #endregion

    #region Navigation Logic

    /// <summary>
    /// Drops any message arriving within 150 ms of the last one sent, so some messages are never
    /// shown, including a final one.
    /// </summary>
    protected void UpdateProgressWithThrottling( string message )
    {
        var now = DateTime.Now;
        if ( now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL )
        {
            _lastProgressUpdate = now;
            OnProcessingProgressed( message );
        }
    }

    #endregion

    #region Edge Error Handling

    /// <summary>
    /// Checks if the edge has valid FeatureLine elevation data
    /// </summary>
    protected static bool HasFeatureLineElevations( EdgeWrapperBase edge )
    {
        // Needs an active top transaction to open the feature line; without one the edge counts as
        // having no heights.
        if ( !edge.FeatureLineObjectId.HasValue ) return false;

        var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
        if ( tr == null ) return false;

        try
        {
            var featureLine = FeatureLineUtils.GetFeatureLineForRead( tr, edge.FeatureLineObjectId.Value );
            if ( featureLine == null ) return false;

            // Check if both start and end heights are valid (non-zero)
            var startElevation = featureLine.MaxElevation;
            var endElevation = featureLine.MaxElevation;

            // Heights are treated as present only when positive, so a line lying wholly at or
            // below zero reads as having none.
            return ( startElevation > 0 || endElevation > 0 );
        }
        catch ( Exception )
        {
            return false;
        }
    }

    /// <summary>
    /// Labels the curve on the given layer, logs the message, and returns the label handle text
    /// through s.
    /// </summary>
    protected void HandleHighlightEdgeError(
        ObjectId curveId,
        string layerName,
        Color layerColor,
        string message,
        out string s,
        ProcessType processType )
    {
        _labelManager.AddCurveLabelWithLayer(
            curveId,
            layerName,
            layerColor,
            out var curveLabelId,
            associatedEdgeId: curveId,
            attributeType: processType );

        GradingFeatureLinesLogger.Debug( $"\n{message}\n" );
        s = curveLabelId.Handle.ToString();
    }

    /// <summary>
    /// Determines the exact point where an edge's elevation or extension calculation failed.
    /// This helps create precise markers directly at the troubled node location.
    /// </summary>
    protected Point3dWrapper GetFailedNodePoint( EdgeWrapperBase edge )
    {
        try
        {
            // First try to determine specific node failure from ElevationResult
            if ( edge.Attributes.ElevationResult.ActionResultType == ActionResultType.Invalid )
            {
                // Check if this is a missing StartNode or EndNode error
                var startIsMissing = edge.StartNode.IsNaked && !edge.StartNode.IsMissed &&
                                     !edge.StartNode.IsOverlapping && !edge.StartNode.IsCollinearContinuation;
                var endIsMissing = edge.EndNode.IsNaked && !edge.EndNode.IsMissed && !edge.EndNode.IsOverlapping &&
                                   !edge.EndNode.IsCollinearContinuation;

                if ( startIsMissing && !endIsMissing )
                {
                    // StartNode is missing elevation
                    return edge.StartNode.OriginalPosition;
                }

                if ( endIsMissing && !startIsMissing )
                {
                    // EndNode is missing elevation
                    return edge.EndNode.OriginalPosition;
                }

                if ( startIsMissing && endIsMissing )
                {
                    // Both nodes have issues - check the list of elevations to be more precise
                    var elevations = edge.Attributes.ElevationResult.Value as List<EdgeElevation>;
                    if ( elevations != null && elevations.Count >= 2 )
                    {
                        var startElevation = elevations[ 0 ];
                        var endElevation = elevations[ 1 ];

                        if ( startElevation.ActionResultType == ActionResultType.Invalid &&
                             endElevation.ActionResultType != ActionResultType.Invalid )
                        {
                            return edge.StartNode.OriginalPosition;
                        }

                        if ( endElevation.ActionResultType == ActionResultType.Invalid &&
                             startElevation.ActionResultType != ActionResultType.Invalid )
                        {
                            return edge.EndNode.OriginalPosition;
                        }
                        // Both failed - fall back to StartNode as default
                        return edge.StartNode.OriginalPosition;
                    }
                    // Fall back to StartNode as default when both are missing
                    return edge.StartNode.OriginalPosition;
                }
            }

            // If not a node elevation problem, check if it's an extension issue
            if ( edge.Attributes.ExtendResult.ActionResultType == ActionResultType.Invalid )
            {
                // Same layout as the height list: entry 0 for the start end, entry 1 for the end
                // end.
                var extensions = edge.Attributes.ExtendResult.Value as List<EdgeExtension>;
                if ( extensions != null && extensions.Count >= 2 )
                {
                    // For extension failures, typically extending at least one end
                    var startExt = extensions[ 0 ];
                    var endExt = extensions[ 1 ];

                    // Check which end couldn't be extended
                    if ( startExt.ActionResultType == ActionResultType.Invalid &&
                         endExt.ActionResultType != ActionResultType.Invalid )
                    {
                        return edge.StartNode.OriginalPosition;
                    }

                    if ( endExt.ActionResultType == ActionResultType.Invalid &&
                         startExt.ActionResultType != ActionResultType.Invalid )
                    {
                        return edge.EndNode.OriginalPosition;
                    }

                    if ( startExt.ActionResultType == ActionResultType.Invalid &&
                         endExt.ActionResultType == ActionResultType.Invalid )
                    {
                        // Both failed - use StartNode as default
                        return edge.StartNode.OriginalPosition;
                    }
                }

                // Default to StartNode for extension failures
            }

            // Fallback - default to StartNode or EndNode if available
            return edge.StartNode?.OriginalPosition ?? edge.EndNode?.OriginalPosition;
        }
        catch ( Exception ex )
        {
            // Any exception while inspecting results is only logged, and the fallback position is
            // still returned.
            GradingFeatureLinesLogger.Debug( $"\nError determining failed node point: {ex.Message}\n" );

            // Default to StartNode position
            return edge.StartNode?.OriginalPosition ?? edge.EndNode?.OriginalPosition;
        }
    }

    #endregion

    #region Events

    public event LongProcessStarted ProcessingStarted;
    public event LongProcessingProgressed ProcessingProgressed;
    public event EventHandler ProcessingEnded;
    public event EventHandler CloseProgressUIRequested;

    public void OnProcessingStarted( string description, int loopCount, bool canStop )
    {
        ProcessingStarted?.Invoke( this, new LongProcessStartedEventArgs( description, loopCount, canStop ) );
    }

    public void OnProcessingProgressed( string progressDescription )
    {
        var progressEventArgs = new LongProcessingProgressEventArgs( progressDescription );
        ProcessingProgressed?.Invoke( this, progressEventArgs );
        // A listener sets Cancel on the args to request a stop; the flag is only ever set, never
        // cleared here.
        if ( progressEventArgs.Cancel ) _cancel = true;
    }

    public void OnProcessingEnded() { ProcessingEnded?.Invoke( this, EventArgs.Empty ); }

    #endregion

    #region Variables

    protected LayerManager _layerManager;
    protected LabelManager _labelManager;
    protected Editor _editor;
    protected List<GeometryWrapperBase> _geometryBase;
    protected bool _cancel;
    protected readonly bool _displayFlags;

    #endregion

    #region Constructor

    protected BaseErrorHandler(
        Editor editor,
        LayerManager layerManager,
        LabelManager labelManager,
        List<GeometryWrapperBase> geometryBase,
        bool displayFlags )
    {
        _layerManager = layerManager;
        _labelManager = labelManager;
        _geometryBase = geometryBase;
        _editor = editor;
        _displayFlags = displayFlags;
    }

    #endregion

    #region Action Methods

    protected string _addingMessage = "Checking for {0} errors";

    public void DoWork()
    {
        // The meter drives the run; it is disposed when DoWork returns.
        using var meter = new ProcessingProgressMeter( this );
        meter.Start();
    }

    // Implement the interface methods
    public void ExecuteAction()
    {
        DoWork();
    }

    #endregion
}
