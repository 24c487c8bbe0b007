using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Base class for node adjacency handlers providing common functionality.
/// </summary>
public abstract class BaseNodeAdjacencyHandler : INodeAdjacencyHandler, ILongProcessingObject
{
    /// <summary>
    /// The progress update frequency as a constant.
    /// </summary>
    protected const int PROGRESS_UPDATE_FREQUENCY = 20;
    /// <summary>
    /// Intended batch size for flushing log text; the handlers above use the literal 50 instead of
    /// this constant.
    /// </summary>
    protected const int LOG_FREQUENCY = 50;

    /// <summary>
    /// The computing process descriptor.
    /// </summary>
    protected const string _computingMessage = "Computing";
    
    /// <summary>
    /// The processing process descriptor.
    /// </summary>
    protected const string _processingMessage = "Processing";

    /// <summary>
    /// Timer for throttling control updates.
    /// </summary>
    protected DateTime _lastProgressUpdate = DateTime.MinValue;

    /// <summary>
    /// At most one progress event is sent per 150 ms; messages that arrive sooner are dropped, not
    /// queued.
    /// </summary>
    protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// The data context.
    /// </summary>
    protected BlockLotElements _blockLotElements;
    
    /// <summary>
    /// The cancellation flag.
    /// </summary>
    protected bool _cancel = false;

    protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <inheritdoc />
    public abstract GraphActionType GraphActionType { get; }


    /// <inheritdoc />
    public abstract void Execute();


    /// <inheritdoc />
    public abstract bool CanRun();


    /// <summary>
    /// Helper property that returns whether the handler can run.
    /// </summary>
    protected bool _canRun => CanRun();


    /// <inheritdoc />
    public BlockLotElements BlockLotElements
    {
        get { return _blockLotElements; }
        set { _blockLotElements = value; }
    }

    public GraphWrapper GraphNetwork { get; protected set; }

    /// <summary>
    /// Occurs when a long process has started.
    /// </summary>
    public event LongProcessStarted? ProcessingStarted;

    /// <summary>
    /// Occurs when a long process has progressed.
    /// </summary>
    public event LongProcessingProgressed? ProcessingProgressed;

    /// <summary>
    /// Occurs when a long process has ended.
    /// </summary>
    public event EventHandler? ProcessingEnded;

    /// <summary>
    /// Occurs when the UI should close its modal progress window.
    /// </summary>
    public event EventHandler? CloseProgressUIRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseNodeAdjacencyHandler"/> class.
    /// </summary>
    /// <param name="blockLotElements">The block lot element structure.</param>
    protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements)
    {
        _blockLotElements = blockLotElements;
    }

    protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements, GraphWrapper graphNetwork)
    {
        _blockLotElements = blockLotElements;
        GraphNetwork = graphNetwork;
    }

    /// <summary>
    /// Public entry point: performs the handler's work and reports progress events.
    /// </summary>
    public void DoWork()
    {
        // The progress meter drives the work through this handler's events. Disposing it right
        // after Start means Start must finish the whole run before the block ends.
        using (ProcessingProgressMeter progressMeter = new ProcessingProgressMeter(this))
        {
            progressMeter.Start();
        }
    }


    public void ExecuteAction()
    {
        DoWork();
    }

    /// <summary>
    /// Ensures progress messages don't flood the UI by throttling updates.
    /// </summary>
    protected void UpdateProgressWithThrottling(string message)
    {
        var now = DateTime.Now;
        // _lastProgressUpdate starts at MinValue, so the first call always gets through.
        if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
        {
            _lastProgressUpdate = now;
            OnProcessingProgressed(message);
        }
    }


    /// <summary>
    /// Gets the typed geometry list from the BlockLotElements structure with backward compatibility.
    /// </summary>
    /// <returns>The typed geometry list, or an empty list if not available.</returns>
    protected List<GeometryWrapperBase> GetGeometryList()
    {
        // Item1 is read without a null check on _blockLotElements, so a null context throws here;
        // only a missing LotLines or Item1 gives an empty list.
        return _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
    }


    /// <summary>
    /// Triggers the ProcessingStarted event.
    /// </summary>
    /// <param name="description">Description of the process</param>
    /// <param name="loopCount">Total number of items to process</param>
    /// <param name="canStop">Whether the process can be cancelled by the user</param>
    public void OnProcessingStarted(string description, int loopCount, bool canStop)
    {
        ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
    }


    /// <summary>
    /// Triggers the ProcessingProgressed event.
    /// </summary>
    /// <param name="progressDescription">Description of current progress</param>
    public void OnProcessingProgressed(string progressDescription)
    {
        var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
        ProcessingProgressed?.Invoke(this, eventArgs);
        // Cancellation comes only from a listener setting Cancel on the progress event args, so it
        // is noticed only on throttled updates that actually fire.
        if (eventArgs.Cancel)
        {
            _cancel = true;
        }
    }


    /// <summary>
    /// Triggers the ProcessingEnded event.
    /// </summary>
    public void OnProcessingEnded()
    {
        ProcessingEnded?.Invoke(this, EventArgs.Empty);
    }
}
