/*
 * Supplies the shared plumbing for node adjacency handlers: subclasses implement Execute and
 * CanRun, while this base raises progress events, throttles progress messages and turns a
 * subscriber's cancel request into the _cancel flag that subclasses poll. DoWork wraps the run in
 * a ProcessingProgressMeter built around this handler and disposes it once Start returns, and
 * ExecuteAction simply forwards to DoWork. The block lot elements and the optional graph are held
 * here for subclasses to read.
 */
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Provides base functionality for Node adjacency handling implementations.
    /// </summary>
    public abstract class BaseNodeAdjacencyHandler : INodeAdjacencyHandler
    {
        protected const int PROGRESS_UPDATE_FREQUENCY = 20;
        protected const int LOG_FREQUENCY = 50;

        /// <summary>
        /// Minimum time interval between progress updates to reduce UI flickering.
        /// </summary>
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// Timestamp of the last progress update to prevent excessive UI refreshing.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;

        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        protected BlockLotElements _blockLotElements;
        protected bool _cancel;

        protected const string _computingMessage = "Computing";
        protected const string _processingMessage = "Processing";

        public abstract GraphActionType GraphActionType { get; }

        public BlockLotElements BlockLotElements 
        { 
            get => _blockLotElements;
            set => _blockLotElements = value;
        }

        public GraphWrapper GraphNetwork { get; protected set; }

        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements)
        {
            _blockLotElements = blockLotElements;
        }

        protected BaseNodeAdjacencyHandler(BlockLotElements blockLotElements, GraphWrapper graphNetwork)
        {
            _blockLotElements = blockLotElements;
            GraphNetwork = graphNetwork;
        }

        public void DoWork()
        {
            using (ProcessingProgressMeter meter = new ProcessingProgressMeter(this))
            {
                meter.Start();
            }
        }

        public abstract void Execute();

        public void ExecuteAction()
        {
            DoWork();
        }

        public abstract bool CanRun();
        /// <summary>
        /// Evaluated anew on every read, so each check re-runs the subclass's CanRun.
        /// </summary>
        protected bool _canRun => CanRun();

        /// <summary>
        /// Throttles progress updates to prevent excessive UI refreshing.
        /// </summary>
        protected void UpdateProgressWithThrottling(string message)
        {
            var now = DateTime.Now;
            // Messages arriving inside the 150 ms window are dropped, not queued: calls at 0, 100
            // and 200 ms raise events at 0 and 200 ms only.
            if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
            {
                _lastProgressUpdate = now;
                OnProcessingProgressed(message);
            }
        }

        /// <summary>
        /// Gets the geometry list from block lot elements.
        /// </summary>
        protected List<GeometryWrapperBase> GetGeometryList()
        {
            // Falls back to a fresh empty list when LotLines or its first item is null, so callers
            // can iterate without null checks; that empty list is not stored.
            return _blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
        }

        #region Event Handling

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);
            // Subscribers request a stop by setting Cancel on the shared args; once copied into
            // _cancel, nothing in this class sets it back to false, so the request holds for the
            // rest of the handler's life.
            if (eventArgs.Cancel)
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
