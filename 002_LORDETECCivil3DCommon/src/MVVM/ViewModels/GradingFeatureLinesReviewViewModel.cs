/*
 * Manages one review session of grading feature-line issues: it connects CAD edge, label and
 * command events to an issue state manager, a flag manager and a WebView2 review panel. The
 * constructor sets everything up in order. It captures the UI dispatcher and a document trace key,
 * restores issue-length tolerances, and resolves the next check command. It then gathers the
 * lot-line and right-of-way geometry and subscribes to events. Last, it starts a periodic cleanup
 * timer. Autofocus, publishing and autofix state live in many fields, each guarded by its own
 * lock, semaphore or volatile flag, because events can arrive from CAD callbacks, timers and the
 * UI thread. Repeated events for the same key are dropped by a timestamp throttle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// A shared singleton logger, so log output from every review instance goes to the same
        /// sink.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly IssueStateManager _issueStateManager = new IssueStateManager();
        private readonly FlagManager _flagManager = new FlagManager();
        /// <summary>
        /// These four semaphores each start at 1 with a maximum of 1, so each one lets only a
        /// single holder in at a time and works as an async-capable mutex for its own concern.
        /// </summary>
        private readonly SemaphoreSlim _reviewEventSemaphore = new(1, 1);
        private readonly SemaphoreSlim _flagCleanupSemaphore = new(1, 1);
        private readonly SemaphoreSlim _jsonUpdateSemaphore = new(1, 1);
        private readonly SemaphoreSlim _windowCloseCleanupSemaphore = new(1, 1);
        private readonly ReviewStatePublisher _statePublisher = new();
        private readonly DeferredFlagCleanupQueue _deferredFlagCleanupCoordinator = new();
        private bool _holdAutofocusAfterUndoRedo;
        /// <summary>
        /// Resolved node results for each flag id; the key comparison ignores case, so "ab" and
        /// "AB" share one entry.
        /// </summary>
        private readonly Dictionary<string, List<ResolvedNodeResult>> _resolvedNodeResultsByFlagId =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ObjectId, EdgeWrapperBase> _xrefEdgesErasedByAutofix = new();
        private readonly object _webViewPublishGateLock = new();
        private readonly object _autofixPublishBatchLock = new();
        private readonly object _statePublishDebounceLock = new();
        private readonly object _autofixSessionLock = new();
        /// <summary>
        /// Cache filled by FlaggedNakedTip; once a flag id has a tip here, later calls return it
        /// without looking at the node result again.
        /// </summary>
        private readonly Dictionary<string, Point3dWrapper> _flaggedNakedTipByFlagId =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly AutofocusCoordinator _autofocusCoordinator = new();
        /// <summary>
        /// Records who currently holds WebView publishing suppression, kept beside the depth
        /// counter in _webViewPublishSuppressionDepth.
        /// </summary>
        private readonly Stack<PublishGateOwnerInfo> _webViewPublishSuppressionOwners = new();
        private int _reviewEventDispatchCounter;
        private int _pendingReviewInteractionCount;
        private long _reviewCadWorkSequence;
        private int _autofixRequestGate;
        private int _focusFlowCounter;
        private int _autofixDiagnosticSequence;
        private long _reviewMessageSequence;
        private Task _statePublishTask = Task.CompletedTask;
        private CancellationTokenSource? _statePublishDebounceCancellation;
        private int _autofixPublishBatchDepth;
        private string? _autofixPublishBatchReason;
        private string _autofixPublishBatchTraceSessionId = string.Empty;
        private bool _autofixSessionIsBusy;
        private string _autofixSessionPhase = "idle";
        private string? _autofixSessionIssueId;
        private string? _autofixSessionRequestId;
        private string? _autofixSessionNextIssueId;
        private DateTimeOffset _autofixSessionUpdatedAtUtc = DateTimeOffset.UtcNow;
        private int _webViewPublishSuppressionDepth;
        private bool _deferredWebViewPublishPending;
        private string _deferredWebViewPublishOperation = string.Empty;
        private string _deferredWebViewPublishTraceSessionId = string.Empty;
        private bool _isUpdatingFromEvent = false;
        private readonly HashSet<string> _restoringEdgeHandles = new(StringComparer.Ordinal);
        private bool _eventsSubscribed = false;
        private bool _manualCadCommandEventsSubscribed = false;
        private Autodesk.AutoCAD.ApplicationServices.Document? _manualCadCommandEventDocument;
        private int _manualCadViewInteractionSequence;
        private int _manualCadCommandReconcileSequence;
        private readonly object _manualCadActiveCommandTraceLock = new();
        private bool _manualCadActiveCommandTraceRunning;
        private string _manualCadActiveCommandName = string.Empty;
        private DateTimeOffset _manualCadActiveCommandStartedAtUtc = DateTimeOffset.MinValue;
        private HashSet<ObjectId> _manualCadActiveCommandCandidateIds = new();
        private HashSet<string> _manualCadActiveCommandTouchedHandles = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<ObjectId> _manualCadActiveDirtyCandidateIds = new();
        private int _manualCadActiveOpenedForModifyCount;
        private int _manualCadActiveModifiedCount;
        private int _manualCadActiveErasedCount;
        private int _manualCadActiveCandidateEventCount;
        private bool _manualCadActiveIdleReconcileSubscribed;
        private DateTimeOffset _manualCadActiveLastDirtyAtUtc = DateTimeOffset.MinValue;
        private const int ManualCadActiveReconcileQuietMs = 150;
        private bool _autoFocusEnabled = false;
        private bool _hosted = false;
        private int _deferredAutofocusToken = 0; // Token to invalidate old autofocus operations
        private long _lastAutofixActivityTicks = 0; // 0 = never marked (see GetMsSinceLastAutofixActivity)
        private const int AutofixChainQuietMs = 250;
        private const int TrimExtendAutofocusDelayMs = 150;
        private const int AutofixQuietWaitPollMs = 50;
        private readonly object _pendingTrimExtendAutofocusLock = new object();
        private string? _pendingTrimExtendAutofocusAnchor = null;
        private string? _pendingTrimExtendAutofocusTraceSessionId = null;
        private readonly object _pendingTrimExtendViewerRefreshLock = new();
        private string? _pendingTrimExtendViewerRefreshReason;
        private string? _pendingTrimExtendViewerRefreshTraceSessionId;
        private readonly object _pendingViewerRefreshDispatcherOperationLock = new();
        private System.Windows.Threading.DispatcherOperation? _pendingViewerRefreshDispatcherOperation;
        private string? _pendingViewerRefreshDispatcherTraceSessionId;
        private string? _pendingViewerRefreshDispatcherReason;
        private int _pendingViewerRefreshDispatcherToken;
        private Action? _pendingViewerRefreshDispatcherCompletion;
        /// <summary>
        /// Volatile so that threads which don't take a lock still read the latest value of these
        /// lifecycle flags.
        /// </summary>
        private volatile bool _isCleaningUp = false;
        private volatile bool _disposed = false;
        public bool IsDisposed => _disposed; // Public property to check disposal state

        /// <summary>
        /// Returns the cached naked tip for a flag, or builds one from a PointDistanceError's naked
        /// node original position and caches it. A null or empty flag id, or a result that isn't a
        /// PointDistanceError with a position, returns null and caches nothing, so a later call
        /// with a usable result can still fill the cache.
        /// </summary>
        private Point3dWrapper? FlaggedNakedTip(string flagId, OperationResult? nodeResult)
        {
            if (string.IsNullOrEmpty(flagId))
            {
                return null;
            }

            if (_flaggedNakedTipByFlagId.TryGetValue(flagId, out var cachedTip))
            {
                return cachedTip;
            }

            // The pattern match also handles a null nodeResult or a null Value, because both give
            // null here instead of throwing.
            var originalPosition = nodeResult?.Value is global::Dtos.PointDistanceError pointDistanceError
                ? pointDistanceError.NakedNode?.OriginalPosition
                : null;
            if (originalPosition == null)
            {
                return null;
            }

            // The coordinates are copied into a new wrapper, so the cached tip does not change if
            // the error object's position object is later modified.
            var nakedTip = new Point3dWrapper(originalPosition.X, originalPosition.Y, originalPosition.Z);
            _flaggedNakedTipByFlagId[flagId] = nakedTip;
            return nakedTip;
        }

        #region Auto-Focus And Async Fix Operations

        // Auto-Focus State
        private bool _isHighlighted = false;
        /// <summary>
        /// Volatile because autofix work and event handlers read these flags from different threads
        /// without a lock.
        /// </summary>
        private volatile bool _trimExtendAutofixInProgress = false;
        private volatile bool _bulkAutofixInProgress = false;

        /// <summary>
        /// A compile-time constant; while it is false, any code that runs only when it is true
        /// never runs.
        /// </summary>
        private const bool SuppressTrimExtendAutofocusForIsolation = false;

        // Prevents race conditions between trim/extend operations and bulk autofix
        private readonly SemaphoreSlim _trimExtendAutofixSemaphore = new(1, 1);

        private string? _activeAutofixTraceSessionId;
        private string? _pendingAutofixAutofocusAnchor = null;

        // Issue focusing state management
        private string? _currentFocusedIssueId = null;

        // UI-selected override for the issue order (webview), used instead of the projected order when available.
        private readonly object _uiIssueOrderLock = new();
        /// <summary>
        /// The UI issue order and the fields after it are read and written under _uiIssueOrderLock,
        /// as ApplyAutoFocusEnabledSideEffects does when it reads the first entry.
        /// </summary>
        private List<string> _uiIssueOrder = new();
        private List<string> _previousUiIssueOrder = new();  // Track previous order for detecting removed-first transitions
        private string? _uiSortOption = null;  // Track current webview sort option (MillerColumn, TopToBottom, LeftToRight)
        private string _lastUiIssueOrderSignature = string.Empty;
        private bool _receivedUiIssueOrderForAutofocus = false;  // Track if we've received the first UI issue order notification

        /// <summary>
        /// Maps from a key to the time it was last seen, of the shape ShouldThrottleEvent takes as
        /// its tracker.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentFlagRestorations = new();
        private readonly Dictionary<string, DateTime> _lastLabelDeletedEvents = new();
        private readonly Dictionary<string, DateTime> _lastLabelRestoredEvents = new();
        /// <summary>
        /// Fires every CLEANUP_INTERVAL (10 minutes) once the constructor starts it;
        /// MAX_RESOLVED_ISSUE_AGE is two hours.
        /// </summary>
        private readonly System.Timers.Timer _cleanupTimer;
        private readonly TimeSpan CLEANUP_INTERVAL = TimeSpan.FromMinutes(10);
        private readonly TimeSpan MAX_RESOLVED_ISSUE_AGE = TimeSpan.FromHours(2);
        private List<GeometryWrapperBase> _gradingLotLines = new();
        /// <summary>
        /// Not readonly, unlike most injected state; the constructor stores the caller's dictionary
        /// itself rather than a copy.
        /// </summary>
        private Dictionary<string, List<GeometryWrapperBase>> _blockLotElements;
        private readonly string? _buttonLabel;
        private WebView2? _webView;
        private readonly ProcessType _currentProcessType;
        private readonly string _nextButtonLabel;
        private readonly string _dynamicTitle;
        private readonly string _nextCommandName;
        private readonly string _nextCommandParameter;
        private readonly string _documentTraceKey;
        private ObjectId _focusedFlagObjectId = ObjectId.Null;
        private string _projectName = string.Empty;
        private readonly LabelManager? _labelManager;
        /// <summary>
        /// The dispatcher captured when the object is built, so later work can be sent back to that
        /// UI thread even if it runs elsewhere.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _owningUiDispatcher;
        /// <summary>
        /// Static, so this counter is shared by every instance of the view model rather than kept
        /// per review.
        /// </summary>
        private static int _pendingDrawingRefreshToken;
        private const int BulkAutofixProgressIntervalMs = 250;
        private const string LOTLINETYPE = "lotLinesType";

        /// <summary>
        /// Specifies whether override_error commands should be enabled.
        /// Default is false for safety.
        /// </summary>
        private bool _enableCommandOverride = false;

        /// <summary>
        /// The setter stores the value before running side effects, so
        /// ApplyAutoFocusEnabledSideEffects sees the new state. It raises no property-changed
        /// notification. Setting true again re-runs the side effects even when the value was
        /// already true, while setting false only logs and keeps the current focused issue.
        /// </summary>
        public bool AutoFocusEnabled
        {
            get => _autoFocusEnabled;
            set
            {
                _autoFocusEnabled = value;

                if (value)
                {
                    ApplyAutoFocusEnabledSideEffects(nameof(AutoFocusEnabled));
                }
                else
                {
                    // Don't clear focus state when simply disabling - keep it for re-enabling
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                        "AutoFocus disabled",
                        new Dictionary<string, object>
                        {
                            ["CurrentFocusedIssue"] = _currentFocusedIssueId ?? "none",
                            ["AutoFocusEnabled"] = _autoFocusEnabled
                        });
                }
            }
        }

        /// <summary>
        /// Runs its checks in a fixed order. First it stops if autofocus is off or deferred focus
        /// work should be skipped. Next it defers while WebView publishing is suppressed, then
        /// keeps an existing focused issue. After that it schedules focus on the first issue in the
        /// UI order. If no UI order has arrived yet, it logs and waits, so with an empty order no
        /// issue is chosen.
        /// </summary>
        private void ApplyAutoFocusEnabledSideEffects(string logReason)
        {
            // AutoFocusEnabled can be set by WebView2 ViewModel construction. Do not
            // call into WebView2/DOM work from within that constructor or while a
            // background autofix worker still owns the CoreWebView2 environment.
            if (!_autoFocusEnabled || ShouldSkipDeferredFocusWork())
            {
                return;
            }

            if (IsWebViewPublishSuppressed())
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                    "AutoFocus enabled side effects deferred during suppressed publish window",
                    new Dictionary<string, object>
                    {
                        ["Reason"] = logReason,
                        ["BatchActive"] = IsAutofixPublishBatchActive(),
                        ["TrimExtendInProgress"] = _trimExtendAutofixInProgress,
                        ["SuppressionDepth"] = Volatile.Read(ref _webViewPublishSuppressionDepth)
                    });
                return;
            }

            if (!string.IsNullOrEmpty(_currentFocusedIssueId))
            {
                 _logger.LogOperation("SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                    "AutoFocus enabled but keeping current focus",
                    new Dictionary<string, object>
                    {
                        ["CurrentFocusedIssue"] = _currentFocusedIssueId,
                        ["AutoFocusEnabled"] = _autoFocusEnabled,
                        ["Reason"] = logReason
                    });
                return;
            }

            // If we don't have an issue focused, try to focus the first UI issue
            string? firstIssue;
            // The first issue is read under the lock, and the scheduling happens after the lock is
            // released, so the lock is never held across the scheduling call.
            lock (_uiIssueOrderLock)
            {
                firstIssue = _uiIssueOrder?.FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(firstIssue))
            {
                // Returns right after scheduling, so the waiting message below is logged only when
                // the UI order is empty.
                ScheduleUiOrderAutofocus(firstIssue, logReason);
                return;
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.AutoFocusEnabled",
                "Waiting for authoritative UI issue order before initial autofocus",
                new Dictionary<string, object>
                {
                    ["Reason"] = logReason,
                    ["AutoFocusEnabled"] = _autoFocusEnabled
                });
        }

        /// <summary>
        /// Changes are logged and announced through OnPropertyChanged only when the value actually
        /// differs; assigning the current value does nothing.
        /// </summary>
        public bool EnableCommandOverride
        {
            get => _enableCommandOverride;
            set
            {
                if (_enableCommandOverride != value)
                {
                    var previousValue = _enableCommandOverride;
                    _enableCommandOverride = value;
                    _logger.LogOperation("SimplifiedGradingReviewViewModel.EnableCommandOverride",
                        "Command override setting changed",
                        new Dictionary<string, object>
                        {
                            ["NewValue"] = value,
                            ["PreviousValue"] = previousValue
                        });
                    OnPropertyChanged(nameof(EnableCommandOverride));
                }
            }
        }

        /// <summary>
        /// True when the constructor gathered at least one lot-line or right-of-way geometry. It
        /// raises no change notification, so bindings see a new value only if they read it again.
        /// </summary>
        public bool CanExecute
        {
            get => _gradingLotLines.Any();
        }
        #endregion

        #region Constructor and Initialization

        /// <summary>
        /// Setup order matters: the dispatcher, the guard suppression and the document trace key
        /// come first. Next come tolerance restoration and the next-command values. Then the
        /// geometry is gathered, and only after that are events subscribed and the timer started,
        /// so that handlers never run against half-built state.
        /// </summary>
        public GradingFeatureLinesReviewViewModel(
            Dictionary<string, List<GeometryWrapperBase>> blockLotElements,
            ProcessType currentProcessType,
            string projectName,
            LabelManager? labelManager = null)
        {
            _blockLotElements = blockLotElements;
            _projectName = projectName ?? string.Empty;
            _currentProcessType = currentProcessType;
            _labelManager = labelManager;
            // Falls back to the current thread's dispatcher when there is no WPF Application
            // object, so the field is always set.
            _owningUiDispatcher = System.Windows.Application.Current?.Dispatcher
                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Called before any other setup, ahead of the document access that might fail.
            ReviewRolloverGuard.Suppress();

            try
            {
                // Failures here are logged and replaced by an empty key so construction goes on;
                // critical exceptions are excluded by the filter and still propagate.
                _documentTraceKey = DocumentManager.ActiveDocument?.Name ?? string.Empty;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _documentTraceKey = string.Empty;
                _logger.LogError("GradingFeatureLinesReviewViewModel.Constructor",
                    "Could not capture document trace key", ex, null);
            }

            try
            {
                var activeDocument = DocumentManager.ActiveDocument;
                if (activeDocument != null)
                {
                    // Runs only when a document is active; a non-critical failure is logged and
                    // the default tolerances are left in place.
                    new GradingFeatureLineFilesOperations(activeDocument).RestoreToleranceValuesFromMetadata();
                }
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogError("GradingFeatureLinesReviewViewModel.Constructor",
                    "Could not restore issue-length tolerances from JSON metadata", ex, null);
            }

            _nextCommandName = ComputeNextCommandName();
            _nextButtonLabel = GetNextCheckButtonLabel();
            _dynamicTitle = GetDynamicTitle();

            // The lookup upper-cases the command name, so it matches only if CommandInstances uses
            // upper-case keys. An empty name or a missing entry leaves the parameter as an empty
            // string rather than null.
            if (!string.IsNullOrEmpty(_nextCommandName)
                && CommandInstances.TryGetValue(_nextCommandName.ToUpper(), out var nextCommand))
            {
                _nextCommandParameter = nextCommand.CommandParameter;
            }
            else
            {
                _nextCommandParameter = string.Empty;
            }

            // Lot lines are added before right-of-way lines, so _gradingLotLines keeps that order.
            // If both keys are missing the list stays empty and CanExecute returns false.
            if (blockLotElements.TryGetValue(LayerManager.LOTLINE_JSON_NAME, out var lotLines))
            {
                _gradingLotLines.AddRange(lotLines);
            }

            if (blockLotElements.TryGetValue(LayerManager.RIGHT_OF_WAY_JSON_NAME, out var rightOfWayLines))
            {
                _gradingLotLines.AddRange(rightOfWayLines);
            }

            // Edge event setup runs before issue-state subscription and monitor subscription, and
            // SubscribeToEdgeEvents also attaches the manual CAD command handlers.
            SetupEdgeEvents();
            _issueStateManager.IssueStateChanged += OnIssueStateChanged;
            SubscribeToEdgeEvents();

            // AutoReset makes the timer fire repeatedly, every 600000 ms, rather than once.
            // Without a synchronizing object, System.Timers.Timer raises Elapsed on a thread-pool
            // thread, not on the UI thread.
            _cleanupTimer = new System.Timers.Timer(CLEANUP_INTERVAL.TotalMilliseconds);
            _cleanupTimer.Elapsed += OnCleanupTimer;
            _cleanupTimer.AutoReset = true;
            _cleanupTimer.Start();
        }

        #endregion
        #region Enhanced Event Handlers with Debouncing

        /// <summary>
        /// Redundancy check: Prevents rapid-fire duplicate events for the same flag
        /// </summary>
        private bool ShouldThrottleEvent(Dictionary<string, DateTime> eventTracker, string eventKey, string eventName)
        {
            try
            {
                // A null or empty key is logged as an error and always throttled, so it never
                // reaches the tracker.
                if (string.IsNullOrEmpty(eventKey))
                {
                    _logger.LogError("SimplifiedGradingReviewViewModel.ShouldThrottleEvent",
                        "CRITICAL: Event key is null or empty",
                        null,
                        new Dictionary<string, object>
                        {
                            ["EventName"] = eventName,
                            ["EventKey"] = eventKey ?? "null"
                        });
                    return true; // Throttle invalid events
                }

                lock (eventTracker)
                {
                    var now = DateTime.Now;

                    // Check if this event was processed recently
                    if (eventTracker.TryGetValue(eventKey, out var lastEventTime))
                    {
                        var timeSinceLastEvent = now - lastEventTime;
                        if (timeSinceLastEvent < EVENT_THROTTLE_WINDOW)
                        {
                            _logger.LogOperation("SimplifiedGradingReviewViewModel.ShouldThrottleEvent",
                                "Event throttled due to recent occurrence",
                                new Dictionary<string, object>
                                {
                                    ["EventName"] = eventName,
                                    ["EventKey"] = eventKey,
                                    ["TimeSinceLastEvent"] = timeSinceLastEvent.TotalMilliseconds,
                                    ["ThrottleWindowMs"] = EVENT_THROTTLE_WINDOW.TotalMilliseconds
                                });
                            return true; // Throttle this event
                        }
                    }

                    // Update the event tracker
                    eventTracker[eventKey] = now;

                    // Cleanup old entries periodically
                    if (eventTracker.Count > 100) // Arbitrary cleanup threshold
                    {
                        var cutoffTime = now.Subtract(TimeSpan.FromMinutes(1));
                        var keysToRemove = eventTracker
                            .Where(kvp => kvp.Value < cutoffTime)
                            .Select(kvp => kvp.Key)
                            .ToList();

                        foreach (var key in keysToRemove)
                        {
                            eventTracker.Remove(key);
                        }
                    }

                    return false; // Allow this event
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.ShouldThrottleEvent",
                    "Error in event throttling logic",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["EventName"] = eventName,
                        ["EventKey"] = eventKey ?? "null"
                    });
                return false; // Allow event if throttling logic fails
            }
        }
        #endregion

        /// <summary>
        /// Enhanced edge event handling with throttling and focus-aware debouncing
        /// </summary>
        private void SubscribeToEdgeEvents()
        {
            if (_eventsSubscribed)
            {
                return;
            }

            EdgeEventMonitor.EdgeModified += OnEdgeModified;
            EdgeEventMonitor.EdgeDeleted += OnEdgeDeleted;
            EdgeEventMonitor.EdgeRestored += OnEdgeRestored;
            XrefAutofixUndoJournal.CurveRestored += OnXrefCurveRestored;
            LabelObjectEventMonitor.LabelDeleted += OnLabelDeleted;
            LabelObjectEventMonitor.LabelRestored += OnLabelRestored;
            SubscribeToManualCadCommandEvents();
            _eventsSubscribed = true;

            _logger.LogOperation("SimplifiedGradingReviewViewModel.SubscribeToEdgeEvents",
                "Subscribed to edge and label events", null);
        }

        /// <summary>
        /// Detaches every handler without first checking _eventsSubscribed. For ordinary events,
        /// removing a handler that is not attached has no effect, so calling this twice changes
        /// nothing beyond another log entry. Exceptions are logged and not rethrown.
        /// </summary>
        private void UnsubscribeFromEdgeEvents()
        {
            try
            {
                var wasSubscribed = _eventsSubscribed;

                EdgeEventMonitor.EdgeModified -= OnEdgeModified;
                EdgeEventMonitor.EdgeDeleted -= OnEdgeDeleted;
                EdgeEventMonitor.EdgeRestored -= OnEdgeRestored;
                XrefAutofixUndoJournal.CurveRestored -= OnXrefCurveRestored;
                LabelObjectEventMonitor.LabelDeleted -= OnLabelDeleted;
                LabelObjectEventMonitor.LabelRestored -= OnLabelRestored;
                UnsubscribeFromManualCadCommandEvents();

                _eventsSubscribed = false;

                _logger.LogOperation("SimplifiedGradingReviewViewModel.UnsubscribeFromEdgeEvents",
                    "Successfully unsubscribed from edge and label events",
                    new Dictionary<string, object>
                    {
                        ["WasSubscribed"] = wasSubscribed,
                        ["Disposed"] = _disposed
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedGradingReviewViewModel.UnsubscribeFromEdgeEvents",
                    "Error during event unsubscription", ex,
                    new Dictionary<string, object>
                    {
                        ["WasSubscribed"] = _eventsSubscribed,
                        ["Disposed"] = _disposed
                    });
            }
        }

        #region Manual CAD Command Reconciliation

        /// <summary>
        /// Attaches to only one document: the project's active document, or AutoCAD's MDI active
        /// document if that is null. Cancelled and failed commands share one handler. With no
        /// document the subscribed flag stays false, so a later call can try again.
        /// </summary>
        private void SubscribeToManualCadCommandEvents()
        {
            if (_manualCadCommandEventsSubscribed)
            {
                return;
            }

            var document = DocumentManager.ActiveDocument ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                _logger.LogOperation("SimplifiedGradingReviewViewModel.SubscribeToManualCadCommandEvents",
                    "Skipped manual CAD command subscription because no active document is available",
                    null);
                return;
            }

            document.CommandWillStart += OnManualCadEditCommandWillStart;
            document.CommandEnded += OnManualCadEditCommandEnded;
            document.CommandCancelled += OnManualCadEditCommandCancelledOrFailed;
            document.CommandFailed += OnManualCadEditCommandCancelledOrFailed;
            // The document whose events were hooked is kept in this field, separate from whichever
            // document is active later.
            _manualCadCommandEventDocument = document;
            _manualCadCommandEventsSubscribed = true;

            _logger.LogOperation("SimplifiedGradingReviewViewModel.SubscribeToManualCadCommandEvents",
                "Subscribed to manual CAD edit command events",
                new Dictionary<string, object>
                {
                    ["DocumentName"] = document.Name ?? string.Empty
                });

            // Records a trace event right away (flushImmediately) with how many items in
            // _gradingLotLines are edges and how many issues are active at subscription time; the
            // command-name lists are fixed text in the payload.
            RecordAutofixUiTraceEvent(
                null,
                "manual_cad_command_monitor_subscribed",
                "manual_edge_monitor",
                null,
                outcome: "subscribed",
                payload: new Dictionary<string, object>
                {
                    ["document_name"] = document.Name ?? string.Empty,
                    ["candidate_command_names"] = "TRIM,EXTEND,ERASE",
                    ["view_navigation_command_names"] = "ZOOM,PAN,3DORBIT,ORBIT,DVIEW,VPOINT,VIEW,NAVVCUBE",
                    ["grading_edge_count"] = _gradingLotLines?.OfType<EdgeWrapperBase>().Count() ?? 0,
                    ["active_issue_count"] = _issueStateManager.GetActiveIssues().Count,
                    ["active_command_database_trace"] = true
                },
                flushImmediately: true);
        }
        #endregion
    }
}
