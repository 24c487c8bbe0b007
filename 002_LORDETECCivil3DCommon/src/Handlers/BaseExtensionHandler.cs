/*
 * Base for long-running extension handlers that report to a progress meter. DoWork wraps the
 * handler in a ProcessingProgressMeter and starts it. Subclasses supply Execute and CanRun and
 * raise the started, progressed and ended events through the On... methods. Progress listeners can
 * ask to cancel, and that request is latched into _cancel for subclasses to poll.
 */
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Handlers;

public abstract class BaseExtensionHandler : IExtensionHandler, ILongProcessingObject
{
    protected const int PROGRESS_UPDATE_FREQUENCY = 15;
    protected const int LOG_FREQUENCY = 50;
    protected const int BATCH_SIZE = 100;

    protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Starts at MinValue so the first throttled update always fires.
    /// </summary>
    protected DateTime _lastProgressUpdate = DateTime.MinValue;

    protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;



    protected const string _collectProcessMessage = "Attempting to collect extensions onto the RW, Curb or EOP";
    protected const string _averageProcessMessage = "Computing extension Average";
    protected const string _extendAndComputeElevationsProcessMessage = "Extending and computing elevations";

    protected BlockLotElements _blockLotElements;
    protected bool _cancel = false;
    protected readonly SurfaceElements _projectionElements;

    /// <summary>
    /// Calls CanRun on every read rather than caching the result.
    /// </summary>
    protected bool _canRun => CanRun();

    protected BaseExtensionHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null)
    {
        _blockLotElements = blockLotElements;
        _projectionElements = projectionElements;
    }

    #region Properties

    public BlockLotElements BlockLotElements
    {
        get => _blockLotElements;
        set => _blockLotElements = value;
    }

    #endregion

    #region IProgressMeterObject
    public event LongProcessStarted ProcessingStarted;

    public event LongProcessingProgressed ProcessingProgressed;

    public event EventHandler ProcessingEnded;

    public event EventHandler CloseProgressUIRequested;

    public void DoWork()
    {
        // The meter is disposed as soon as Start returns.
        using var meter = new ProcessingProgressMeter(this);
        meter.Start();
    }
    #endregion
    #region Interface Implementation

    public void ExecuteAction()
    {
        DoWork();
    }

    public abstract void Execute();

    public abstract bool CanRun();

    /// <summary>
    /// Raises a progress event only when at least 150 ms have passed since the last one raised
    /// here. For example, calls at 0, 100 and 160 ms fire at 0 and 160, and the 100 ms message is
    /// dropped.
    /// </summary>
    protected void UpdateProgressWithThrottling(string message)
    {
        var now = DateTime.Now;
        if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
        {
            _lastProgressUpdate = now;
            OnProcessingProgressed(message);
        }
    }

    #endregion

    #region IProgressMeterObject

    public void OnProcessingStarted(string description, int loopCount, bool canStop)
    {
        ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
    }

    public void OnProcessingProgressed(string progressDescription)
    {
        var progressArgs = new LongProcessingProgressEventArgs(progressDescription);
        ProcessingProgressed?.Invoke(this, progressArgs);
        // Once a listener sets Cancel the flag stays set, because nothing in this class clears it.
        if (progressArgs.Cancel)
        {
            _cancel = true;
        }
    }

    public void OnProcessingEnded()
    {
        ProcessingEnded?.Invoke(this, EventArgs.Empty);
    }
    #endregion
}
