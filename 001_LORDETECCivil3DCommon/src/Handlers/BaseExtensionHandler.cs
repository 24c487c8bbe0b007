using System;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base class for extension handlers, providing common functionality and infrastructure
    /// </summary>
    public abstract class BaseExtensionHandler : IExtensionHandler, ILongProcessingObject
    {
        // Constants for performance tuning
        protected const int PROGRESS_UPDATE_FREQUENCY = 15;
        /// <summary>
        /// One log flush per this many errors, matching the split pass's error flush.
        /// </summary>
        protected const int LOG_FREQUENCY = 50;
        protected const int BATCH_SIZE = 100;
        /// <summary>
        /// Throttled progress is sent at most about seven times a second, so a tight loop does not
        /// flood the UI.
        /// </summary>
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);

        // Common process messages
        protected const string _collectProcessMessage = "Attempting to collect extensions onto the RW, Curb or EOP";
        protected const string _averageProcessMessage = "Computing extension Average";
        protected const string _extendAndComputeElevationsProcessMessage = "Extending and computing elevations";

        // Properties
        protected BlockLotElements _blockLotElements;
        protected bool _cancel;
        protected readonly SurfaceElements _projectionElements;
        /// <summary>
        /// MinValue makes the first throttled update always pass.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;

        // Logging
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Gets or sets the block lot elements to be processed
        /// </summary>
        public BlockLotElements BlockLotElements
        {
            get => _blockLotElements;
            set => _blockLotElements = value;
        }

        /// <summary>
        /// Checks if the handler can run based on the current state
        /// </summary>
        public abstract bool CanRun();

        /// <summary>
        /// Executes the handler's main operation
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// Determines if the handler can execute (non-abstract implementation of CanRun)
        /// </summary>
        protected bool _canRun => CanRun();

        /// <summary>
        /// Constructor initializes common components
        /// </summary>
        protected BaseExtensionHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null)
        {
            _blockLotElements = blockLotElements;
            _projectionElements = projectionElements;
        }

        #region ILongProcessingObject Implementation

        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// The meter takes over this object's events for the duration of the job and is disposed
        /// once Start returns.
        /// </summary>
        public void DoWork()
        {
            using(var meter = new ProcessingProgressMeter(this))
            {
                meter.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        /// <summary>
        /// Updates progress with throttling to avoid excessive UI updates
        /// </summary>
        protected void UpdateProgressWithThrottling(string message)
        {
            var now = DateTime.Now;

            // Only update if enough time has passed since last update
            if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
            {
                _lastProgressUpdate = now;
                OnProcessingProgressed(message);
            }
        }

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(
                this,
                new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var progressArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, progressArgs);

            // Any listener can ask to cancel through the event args; the flag is only set to true
            // here and is never reset, so the handler stays cancelled from then on.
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
}
