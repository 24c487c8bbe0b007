using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using System;

namespace LORDETEC.Civil3D.Common.Handlers;

/// <summary>
/// Base class for handling feature line operations and long-running processing tasks
/// Implements common functionality for progress tracking, logging, and performance
/// optimization to avoid UI update bottlenecks during intensive operations
/// </summary>
public abstract class BaseFeatureLineHandler : IFeatureLineHandler, ILongProcessingObject
{
    /// <summary>
    /// Minimum gap between progress events sent to the UI.
    /// </summary>
    protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Tracks the timestamp of the last UI progress update to manage display refresh frequency
    /// Prevents UI lag by throttling updates to a maximum of once per 150 milliseconds
    /// </summary>
    protected DateTime _lastProgressUpdate = DateTime.MinValue;

    #region Constants

    /// <summary>
    /// Controls how frequently progress updates are sent during loops
    /// Updates every 20 iterations to balance responsiveness with performance
    /// </summary>
    protected const int PROGRESS_UPDATE_FREQUENCY = 20;

    /// <summary>
    /// Controls how frequently diagnostic messages are logged
    /// Limits logging to every 50 iterations to prevent log file bloat
    /// </summary>
    protected const int LOG_FREQUENCY = 50;

    #endregion

    #region Fields

    protected BlockLotElements _blockLotElements;
    protected bool _cancel;

    #endregion

    #region Properties

    public abstract FeatureLineProcessType FeatureLineProcessType { get; }

    public abstract void Execute();
    
    /// <summary>
    /// Determines if the handler can execute its primary function
    /// Must be implemented by derived classes to check for required preconditions
    /// Used to prevent execution when prerequisites are not met
    /// </summary>
    /// <returns>True if the handler can execute, false otherwise</returns>
    public abstract bool CanRun();
    /// <summary>
    /// Evaluated on every read, so it reflects the current BlockLotElements rather than the state
    /// at construction.
    /// </summary>
    protected bool _canRun => CanRun();

    /// <summary>
    /// Gets or sets the BlockLotElements collection for processing
    /// Must be set before calling Execute()
    /// </summary>
    public BlockLotElements BlockLotElements
    {
        get => _blockLotElements;
        set => _blockLotElements = value;
    }

    // Progress reporting events
    public event LongProcessStarted ProcessingStarted;
    public event LongProcessingProgressed ProcessingProgressed;
    public event EventHandler ProcessingEnded;
    public event EventHandler CloseProgressUIRequested;

    protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of BaseFeatureLineHandler
    /// Stores the elements to process
    /// </summary>
    /// <param name="blockLotElements">Collection of elements to process</param>
    protected BaseFeatureLineHandler(BlockLotElements blockLotElements = null)  => 
        _blockLotElements = blockLotElements;

    #endregion

    #region Public Methods

    /// <summary>
    /// Executes the main work of the handler
    /// Manages progress reporting lifecycle and controls visual indicators
    /// </summary>
    public void DoWork()
    {
        // Disposing the meter at the end of this method ends the progress session for this
        // handler.
        using var progressMeter = new ProcessingProgressMeter(this);
        progressMeter.Start();
    }
    public void ExecuteAction()
    {
        DoWork();
    }
    #endregion

    #region Protected Methods

    /// <summary>
    /// Updates progress display with throttling to prevent UI lag
    /// Only sends updates to UI if minimum interval has elapsed since last update
    /// Ensures smooth progress reporting without overwhelming the display system
    /// </summary>
    /// <param name="message">Progress message to display</param>
    protected void UpdateProgressWithThrottling(string message)
    {
        var now = DateTime.Now;
        // The first call always passes because the last update starts at DateTime.MinValue; calls
        // inside the 150 ms window are dropped rather than queued.
        if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
        {
            _lastProgressUpdate = now;
            OnProcessingProgressed(message);
        }
    }

    #endregion

    #region Event Trigger Methods

    public void OnProcessingStarted(string description, int loopCount, bool canStop)
    {
        // Invoke the event to start progress display
        ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
    }

    public void OnProcessingProgressed(string progressDescription)
    {
        // Create event args to allow cancellation detection
        var args = new LongProcessingProgressEventArgs(progressDescription);
        // A subscriber can set Cancel on the shared args to request a stop.
        ProcessingProgressed?.Invoke(this, args);
        
        // Check if user requested cancellation through progress UI
        if (args.Cancel)
        {
            // Cancellation is one-way; nothing here resets it to false, so the handler stays
            // cancelled for later runs.
            _cancel = true;
        }
    }

    public void OnProcessingEnded()
    {
        ProcessingEnded?.Invoke(this, EventArgs.Empty);
    }

    #endregion

}
