/*
 * Base class for split handlers that take edges from a BlockLotElements set and report progress
 * through events. DoWork and ExecuteAction open a ProcessingProgressMeter on this object and start
 * it. Subclasses supply Execute and CanRun, and call the OnProcessing methods to raise this
 * object's started, progressed and ended events. When a ProgressProcessed listener asks to cancel,
 * the request is kept in _cancel and read back through ShouldCancel, which subclasses can poll.
 * GetEdgesToSplit and GetEdgesToSplitWith build the lists of edges to cut and edges to cut with.
 * Lot lines always go in; road edges and property lines are added only when their flags are set,
 * merged by entity handle so shared linework is not added twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Extensions;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

using Utils;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public abstract class BaseSplitHandler : ISplitHandler, ILongProcessingObject
    {
        protected const int PROGRESS_UPDATE_FREQUENCY = 10;
        protected const int LOG_FREQUENCY = 50;
        /// <summary>
        /// This is the minimum gap between progress events sent by UpdateProgressWithThrottling. A
        /// call that arrives sooner is dropped, not queued.
        /// </summary>
        protected static readonly TimeSpan MIN_PROGRESS_UPDATE_INTERVAL = TimeSpan.FromMilliseconds(150);

        protected BlockLotElements _blockLotElements;
        protected readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// OnProcessingProgressed sets this when a listener sets Cancel on the event args. This
        /// class never clears it, so once set it stays set.
        /// </summary>
        protected bool _cancel = false;
        protected readonly bool _addToDb;
        protected readonly bool _includeRoadEdgeSplits;
        protected readonly bool _includeLotLinePropertyLineSplits;
        /// <summary>
        /// This starts at MinValue so that the first throttled update always passes the interval
        /// check.
        /// </summary>
        protected DateTime _lastProgressUpdate = DateTime.MinValue;

        protected const string _computingMessage = "Computing";
        protected const string _constructingMessage = "Constructing";
        protected const string _processMessage = "points at crossing objects";
        public abstract SplitProcessType SplitProcessType { get; }
        public abstract void Execute();

        public abstract bool CanRun();

        /// <summary>
        /// Subclasses can override this to add their own stop conditions. The base version only
        /// reports the listener's cancel request.
        /// </summary>
        protected virtual bool ShouldCancel => _cancel;

        protected BaseSplitHandler(BlockLotElements blockLotElements, bool addToDb, bool includeRoadEdgeSplits = true, bool includeLotLinePropertyLineSplits = false)
        {
            _blockLotElements = blockLotElements;
            _addToDb = addToDb;
            _includeRoadEdgeSplits = includeRoadEdgeSplits;
            _includeLotLinePropertyLineSplits = includeLotLinePropertyLineSplits;
        }

        /// <summary>
        /// This calls CanRun again on every read; the result is not cached.
        /// </summary>
        protected bool _canRun => CanRun();
        public BlockLotElements BlockLotElements
        {
            get => _blockLotElements;
            set => _blockLotElements = value;
        }

        #region IUpdateProgress, IUpdateProgressStatus Implementation

        public void DoWork()
        {
            // The meter is disposed as soon as Start returns, so DoWork does not return until
            // Start has finished.
            using (var dlg = new ProcessingProgressMeter(this))
            {
                dlg.Start();
            }
        }

        public void ExecuteAction()
        {
            DoWork();
        }

        public event LongProcessStarted ProcessingStarted;

        public event LongProcessingProgressed ProcessingProgressed;

        public event EventHandler ProcessingEnded;

        public event EventHandler CloseProgressUIRequested;

        #endregion IUpdateProgress, IUpdateProgressStatus Implementation

        protected void UpdateProgressWithThrottling(string message)
        {
            // This uses local wall-clock time. For example, with the 150 ms gap, calls at 0, 100
            // and 160 ms send only the first and the third message.
            var now = DateTime.Now;
            if (now - _lastProgressUpdate >= MIN_PROGRESS_UPDATE_INTERVAL)
            {
                _lastProgressUpdate = now;
                OnProcessingProgressed(message);
            }
        }

        /// <summary>
        /// Gets the split policy used when splitting edges. Override to provide a custom policy.
        /// </summary>
        protected virtual ISplitPolicy GetSplitPolicy()
        {
            // The default is the shared GradingSplitPolicy instance.
            return global::Utils.CurveUtils.GradingSplitPolicy.Instance;
        }

        protected virtual List<GeometryWrapperBase> GetEdgesToSplit()
        {
            // Lot lines are copied into a new list so that later appends do not change the
            // BlockLotElements collection. If LotLines is null, the list starts empty.
            var edgesToSplit = new List<GeometryWrapperBase>(_blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>());

            // Property lines join the targets only when enabled. They are checked by handle
            // against the lot lines already in the list.
            if (_includeLotLinePropertyLineSplits && _blockLotElements.PropertyLines?.Item1 != null)
            {
                AppendUniqueEdges(edgesToSplit, _blockLotElements.PropertyLines.Value.Item1);
            }

            return edgesToSplit;
        }



        /// <summary>
        /// Gets the edges that should be used for splitting (intersection polygons).
        /// </summary>
        protected virtual List<GeometryWrapperBase> GetEdgesToSplitWith()
        {
            var edgesToSplitWith = new List<GeometryWrapperBase>();

            // Lot lines are added as they are, including any duplicates among them; only the
            // collections added after them are checked by handle. Because lot lines are both
            // targets and cutters, each lot line can be split by the others.
            if (_blockLotElements.LotLines?.Item1 != null)
            {
                edgesToSplitWith.AddRange(_blockLotElements.LotLines.Value.Item1);
            }

            // Edge of pavement and right-of-way are added by default. Passing
            // includeRoadEdgeSplits as false limits the cutters to lot lines, plus property lines
            // when enabled.
            if (_includeRoadEdgeSplits)
            {
                if (_blockLotElements.EdgeOfPavements?.Item1 != null)
                {
                    AppendUniqueEdges(edgesToSplitWith, _blockLotElements.EdgeOfPavements.Value.Item1);
                }

                if (_blockLotElements.RightOfAways?.Item1 != null)
                {
                    AppendUniqueEdges(edgesToSplitWith, _blockLotElements.RightOfAways.Value.Item1);
                }
            }

            if (_includeLotLinePropertyLineSplits && _blockLotElements.PropertyLines?.Item1 != null)
            {
                AppendUniqueEdges(edgesToSplitWith, _blockLotElements.PropertyLines.Value.Item1);
            }

            return edgesToSplitWith;
        }

        /// <summary>
        /// Appends edges from source into target, skipping edges that already exist in target
        /// (by Autocad entity handle). This prevents duplicate edges when the same linework
        /// appears in more than one collection.
        /// </summary>
        private static void AppendUniqueEdges(List<GeometryWrapperBase> target, List<GeometryWrapperBase> source)
        {
            if (source == null || source.Count == 0)
                return;

            // The handle set is rebuilt from the target list on every call. Null entries and empty
            // handles are left out of it.
            var existingHandles = new HashSet<string>(
                target.Select(e => e?.ObjectId.Handle.ToString()).Where(h => !string.IsNullOrEmpty(h)));

            foreach (var e in source)
            {
                var handle = e?.ObjectId.Handle.ToString();
                // Null source entries and entries with an empty handle string are dropped. A
                // handle that repeats within the source is kept only the first time.
                if (string.IsNullOrEmpty(handle) || existingHandles.Contains(handle))
                    continue;

                existingHandles.Add(handle);
                target.Add(e);
            }
        }

        #region ILongProcessingObject Implementations

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            // Events are raised only when there are subscribers; with no listener these calls do
            // nothing.
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            var args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);
            // Listeners cancel by setting Cancel on the shared args instance, which is checked
            // after all handlers have run.
            if (args.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        #endregion ILongProcessingObject Implementations
    }
}
