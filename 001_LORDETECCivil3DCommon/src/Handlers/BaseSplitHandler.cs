/*
 * Supplies the shared machinery for split handlers: the block/lot element set and option flags
 * captured at construction, the lists of edges to split and edges to split with, and progress and
 * cancellation plumbing. Subclasses implement Execute, CanRun and SplitProcessType, and may
 * override the policy and edge-list hooks. DoWork hands this object to a ProcessingProgressMeter.
 * Subclasses report progress through OnProcessingProgressed or its throttled wrapper, and a
 * subscriber that sets Cancel on the event arguments turns on the shared _cancel flag read by
 * ShouldCancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Types;
using Utils;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// base class to be returned from the factory
    /// </summary>
    public abstract class BaseSplitHandler : ISplitHandler, ILongProcessingObject
    {
        #region protected fields
        // Progress update throttling constant (minimum time between progress updates)
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);
        protected const int PROGRESS_UPDATE_FREQUENCY = 10; // Update progress every N elements
        protected const int LOG_FREQUENCY = 50; // Log every N successful splits
        protected BlockLotElements _blockLotElements;
        /// <summary>
        /// Set only by OnProcessingProgressed when a subscriber requests cancellation; this class
        /// never clears it, so once set it stays set.
        /// </summary>
        protected bool _cancel = false;
        protected readonly bool _addToDb;
        protected readonly bool _includeRoadEdgeSplits;
        protected readonly bool _includeLotLinePropertyLineSplits;
        protected const string _computingMessage = "Computing";
        protected const string _constructingMessage = "Constructing";
        protected const string _processMessage = "points at crossing objects";
        /// <summary>
        /// Starting at DateTime.MinValue makes the first throttled update always fire.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;

        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        #endregion
        #region public fields

        // Events
        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        public abstract SplitProcessType SplitProcessType { get; }
        #endregion

        #region public Methods
        public abstract void Execute();
        public abstract bool CanRun();
        #endregion

        #region protected Method
        protected BaseSplitHandler(
            BlockLotElements blockLotElements,
            bool addToDb,
            bool includeRoadEdgeSplits = true,
            bool includeLotLinePropertyLineSplits = false)
        {
            _blockLotElements = blockLotElements;
            _addToDb = addToDb;
            _includeRoadEdgeSplits = includeRoadEdgeSplits;
            _includeLotLinePropertyLineSplits = includeLotLinePropertyLineSplits;
        }

        /// <summary>
        /// Applies split policy (tolerance and filtering). Override to return handler-specific policy and tolerance.
        /// </summary>
        protected virtual LORDETEC.Civil3D.Common.Contracts.ISplitPolicy GetSplitPolicy()
        {
            return global::Utils.CurveUtils.GradingSplitPolicy.Instance;
        }

        /// <summary>
        /// Provides target edges for splitting. Override to add/remove layers.
        /// </summary>
        protected virtual List<GeometryWrapperBase> GetEdgesToSplit()
        {
            // Lot lines are copied into a new list, so appending property lines leaves the source
            // collection unchanged; a missing lot-line tuple yields an empty starting list.
            var result = new List<GeometryWrapperBase>(_blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>());
            if (_includeLotLinePropertyLineSplits && _blockLotElements.PropertyLines?.Item1 != null)
            {
                AppendUniqueEdges(result, _blockLotElements.PropertyLines.Value.Item1);
            }
            return result;
        }

        /// <summary>
        /// Provides split-with source lines. Override to add/remove split sources.
        /// </summary>
        protected virtual List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            var list = new List<GeometryWrapperBase>();

            // Lot lines go in with AddRange and are not deduplicated against each other; only the
            // later sources pass through the handle check.
            if (_blockLotElements.LotLines?.Item1 != null)
            {
                list.AddRange(_blockLotElements.LotLines.Value.Item1);
            }

            // Pavement edges and right-of-way lines are both gated by the one road-edge flag,
            // which defaults to true.
            if (_includeRoadEdgeSplits)
            {
                if (_blockLotElements.EdgeOfPavements?.Item1 != null)
                {
                    AppendUniqueEdges(list, _blockLotElements.EdgeOfPavements.Value.Item1);
                }

                // Include all right-of-way elements
                if (_blockLotElements.RightOfAways?.Item1 != null)
                {
                    AppendUniqueEdges(list, _blockLotElements.RightOfAways.Value.Item1);
                }
            }

            // Include all property lines if enabled
            if (_includeLotLinePropertyLineSplits && _blockLotElements.PropertyLines?.Item1 != null)
            {
                AppendUniqueEdges(list, _blockLotElements.PropertyLines.Value.Item1);
            }

            return list;
        }

        /// <summary>
        /// Merges source into target in order, skipping null edges, empty handle strings and any
        /// handle already in target or seen earlier in source. Example: target handles {A, B} and
        /// source {B, C, C, null} leave target as {A, B, C}.
        /// </summary>
        private static void AppendUniqueEdges(List<GeometryWrapperBase> target, List<GeometryWrapperBase> source)
        {
            if (source == null || source.Count == 0)
                return;

            // The set is rebuilt from target on every call, so each call costs time proportional
            // to both lists.
            var seen = new HashSet<string>(
                target.Select(e => e?.ObjectId.Handle.ToString())
                      .Where(h => !string.IsNullOrEmpty(h)));

            foreach (var edge in source)
            {
                var handle = edge?.ObjectId.Handle.ToString();
                if (string.IsNullOrEmpty(handle) || seen.Contains(handle))
                    continue;

                seen.Add(handle);
                target.Add(edge);
            }
        }

        public void DoWork()
        {
            // The meter is created with this handler and disposed as soon as Start returns.
            using (var meter = new ProcessingProgressMeter(this))
            {
                meter.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        /// <summary>
        /// Drops calls that arrive less than 150 ms after the last one that fired; suppressed
        /// messages are discarded, not queued. Example: calls at 0, 100 and 160 ms fire, skip,
        /// fire, because 160 minus 0 reaches the interval.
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

        // Whether work should be cancelled
        protected virtual bool ShouldCancel => _cancel;

        /// <summary>
        /// Calls CanRun on every read, so it reflects current state rather than a cached result.
        /// </summary>
        protected bool _canRun => CanRun();

        #endregion

        #region ILongProcessingObject Implementation
        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        /// <summary>
        /// Subscribers run synchronously and the same args object is checked afterwards, so any
        /// subscriber that sets Cancel makes the handler cancel.
        /// </summary>
        public void OnProcessingProgressed(string progressDescription)
        {
            var eventArgs = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, eventArgs);

            // Check if cancellation was requested
            if (eventArgs.Cancel)
            {
                // Cancel only ever turns on here; a later update with Cancel false does not clear
                // it.
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Setting this swaps the element set that the edge-list hooks read on their next call.
        /// </summary>
        public BlockLotElements BlockLotElements
        {
            get => _blockLotElements;
            set => _blockLotElements = value;
        }
    }
}
