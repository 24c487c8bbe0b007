/*
 * Base for feature line handlers. It holds the lot elements, the shared logger and the cancel
 * flag, and raises the start, progress and end events. DoWork passes the handler to a
 * ProcessingProgressMeter and calls its Start. Subclasses report progress through the throttled
 * helper, and a listener that sets Cancel on a progress event turns on _cancel, which subclass
 * loops check.
 */
using LORDETEC.Civil3D.Common.Handlers.Interface;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using System;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public abstract class BaseFeatureLineHandler
        : IFeatureLineHandler, ILongProcessingObject
    {
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// AddPiPointsToFeatureLinesHandler reports progress every 20 processed edges and writes
        /// buffered debug text every 50 skips or errors.
        /// </summary>
        protected const int PROGRESS_UPDATE_FREQUENCY = 20;
        protected const int LOG_FREQUENCY = 50;

        /// <summary>
        /// MinValue makes the first throttled update always pass.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL =
            TimeSpan.FromMilliseconds(150);

        protected readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;

        protected BlockLotElements _blockLotElements;
        protected bool _cancel;

        public abstract FeatureLineProcessType FeatureLineProcessType { get; }

        public abstract void Execute();
        public abstract bool CanRun();

        /// <summary>
        /// Evaluated on every read, so it reflects the current BlockLotElements.
        /// </summary>
        protected bool _canRun => CanRun();

        public BlockLotElements BlockLotElements
        {
            get => _blockLotElements;
            set => _blockLotElements = value;
        }

        protected BaseFeatureLineHandler(
            BlockLotElements blockLotElements = null)
        {
            _blockLotElements = blockLotElements;
        }

        public void DoWork()
        {
            // The meter is disposed as soon as Start returns.
            using (var processingProgressMeter =
                new ProcessingProgressMeter(this))
            {
                processingProgressMeter.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        protected void UpdateProgressWithThrottling(string message)
        {
            var now = DateTime.Now;
            // Drops updates less than 150 ms after the last one sent; calls at 0, 100 and 160 ms
            // send the first and third. A dropped update reaches no listener, so it cannot carry a
            // cancel request.
            if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
            {
                _lastProgressUpdate = now;
                OnProcessingProgressed(message);
            }
        }

        public void OnProcessingStarted(
            string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(
                this,
                new LongProcessStartedEventArgs(
                    description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var eventArgs =
                new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);

            // Cancel can only turn _cancel on; nothing here clears it, so a cancelled handler
            // stays cancelled.
            if (eventArgs.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }
    }
}
