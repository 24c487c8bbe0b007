using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CommonAutoCAD = LORDETEC.Civil3D.Common;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Mirrors the events of one ILongProcessingObject in the host's ProgressMeter. Subscribes in
    /// the constructor and unsubscribes on disposal, so each instance serves one run and disposes
    /// itself when the run ends or a close is requested.
    /// </summary>
    public class ProcessingProgressMeter : DisposableWrapper
    {
        private readonly ILongProcessingObject _executingObject;
        private readonly static Loggers.WebView2InitLogger _logger = Loggers.WebView2InitLogger.Instance;
        private ProgressMeter _progressMeter;
        private bool _processingComplete;
        private bool _closeRequested;
        private int _currentStep;
        private int _totalSteps;
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        private System.Threading.Tasks.Task _processingTask;
        
        // Performance optimization fields
        private const int UPDATE_FREQUENCY = 10; // Update UI every N steps instead of every step
        private const int LOG_UPDATE_FREQUENCY = 50; // Log progress every N steps
        private int _pendingUpdates = 0;
        private bool _isUpdating = false;
        private bool _hasLoggedFinalProgress = false;
        private string _currentDescription = string.Empty;

        public ProcessingProgressMeter(ILongProcessingObject executingObj)
        {
            // create and show the progress UI and assigns all the event handlers
            _executingObject = executingObj;
            _logger.LogMessage("Creating ProcessingProgressBar instance using AutoCAD ProgressMeter");
            _executingObject.ProcessingStarted += new LongProcessStarted(this.ProcessingObject_ProcessingStarted);
            _executingObject.ProcessingProgressed += new LongProcessingProgressed(
                this.ProcessingObject_ProcessingProgressed);
            _executingObject.ProcessingEnded += new EventHandler(this.ProcessingObject_ProcessingEnded);
            _executingObject.CloseProgressUIRequested += new EventHandler(
                this.ProcessingObject_CloseProgressUIRequested);
        }

        #region Event Handlers

        private void ProcessingObject_ProcessingStarted(
            object sender,
            LongProcessStartedEventArgs e)
        {
            // Reset performance counters
            _pendingUpdates = 0;
            _isUpdating = false;
            // Set on the caller's thread, as the progress handler counts there, possibly before the
            // queued start below has run.
            _totalSteps = e.LoopCount;
            _currentStep = 0;

            // Always invoke on main thread for AutoCAD ProgressMeter operations
            InvokeOnMainThread(() =>
            {
                _logger.LogMessage($"ProcessingProgressBar.ProcessingStarted: {e.Description}, LoopCount: {e.LoopCount}");
                _currentDescription = e.Description;

                // Stop any existing progress meter and create a new one
                if (_progressMeter != null)
                {
                    try
                    {
                        _progressMeter.Stop();
                        _progressMeter.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error stopping previous progress meter: {ex.Message}", ex);
                    }
                }
                
                _progressMeter = new ProgressMeter();
                // A zero or negative loop count still gets a limit of 100, so the meter can start
                // with an open-ended total.
                _progressMeter.SetLimit(_totalSteps > 0 ? _totalSteps : 100);
                _progressMeter.Start(_currentDescription);
            });
        }

        private void ProcessingObject_ProcessingProgressed(
            object sender,
            LongProcessingProgressEventArgs e)
        {
            // Counters are bumped on the caller's thread before any marshaling, so the step count
            // stays exact even when the UI update is skipped or deferred.
            _currentStep++;
            _pendingUpdates++;

            // Check if this is the final step
            bool isLastStep = _currentStep >= _totalSteps && _totalSteps > 0;
            
            // Only log every Nth step to reduce log file size (but always log the last step)
            bool shouldLog = _currentStep % LOG_UPDATE_FREQUENCY == 0 || isLastStep;

            // Batch UI updates to improve performance (but always update on last step)
            bool shouldUpdateUI = _pendingUpdates >= UPDATE_FREQUENCY || isLastStep;
            
            // While a marshaled update is still pending, later steps only grow _pendingUpdates;
            // the next update replays them all in one batch.
            if ((shouldUpdateUI || isLastStep) && !_isUpdating)
            {
                _isUpdating = true;

                // Only log progress at intervals or on final step, and only once for the final step
                if ((shouldLog || isLastStep) && !_hasLoggedFinalProgress)
                {
                    _logger.LogMessage($"ProcessingProgressBar.ProcessingProgressed: Progress {_currentStep}/{_totalSteps}");
                    if (isLastStep)
                    {
                        _hasLoggedFinalProgress = true;
                    }
                }

                // Execute UI updates on main thread using ProgressMeter
                InvokeOnMainThread(() =>
                {
                    try
                    {
                        if (_progressMeter != null && !_closeRequested && !_processingComplete)
                        {
                            // Batch multiple progress updates together, without running past the limit
                            for (int i = 0; i < _pendingUpdates && (_currentStep <= _totalSteps || _totalSteps == 0); i++)
                            {
                                _progressMeter.MeterProgress();
                            }
                            
                            // On final step, ensure we've reached 100% by calling MeterProgress until limit is reached
                            if (isLastStep && _currentStep >= _totalSteps * 0.95)
                            {
                                // ProgressMeter doesn't have a direct "MeterProgressToEnd" method,
                                // so we'll call MeterProgress enough times to ensure we reach the limit
                                // This is a defensive measure to guarantee 100% is shown
                                int remainingSteps = _totalSteps - _currentStep;
                                int maxRemainingUpdates = Math.Min(remainingSteps, 100); // Cap at reasonable number to avoid performance issues
                                for (int i = 0; i < maxRemainingUpdates; i++)
                                {
                                    _progressMeter.MeterProgress();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error updating progress meter: {ex.Message}", ex);
                    }
                    finally
                    {
                        // Reset in finally so a throwing update cannot leave _isUpdating set and
                        // block every later update.
                        _pendingUpdates = 0;
                        _isUpdating = false;
                    }
                });
            }
        }

        private void ProcessingObject_ProcessingEnded(object sender, EventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // Always log the final completion, regardless of whether it was logged before
                if (!_hasLoggedFinalProgress && _totalSteps > 0)
                {
                    _logger.LogMessage($"ProcessingProgressBar.ProcessingProgressed: Final progress {_currentStep}/{_totalSteps}");
                    _hasLoggedFinalProgress = true;
                }
                
                _logger.LogMessage("ProcessingProgressBar.ProcessingEnded: Operation completed, stopping progress meter");
                // Set before Stop so any queued progress update sees the flag and leaves the meter
                // alone.
                _processingComplete = true;

                // Stop the progress meter
                if (_progressMeter != null)
                {
                    try
                    {
                        _progressMeter.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error stopping progress meter: {ex.Message}", ex);
                    }
                }

                // Disposing here unsubscribes from the processing object, so later events from it
                // are ignored.
                Dispose();
            });
        }

        private void ProcessingObject_CloseProgressUIRequested(object sender, EventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                _logger.LogMessage("ProcessingProgressBar.CloseProgressUIRequested: Close requested, stopping progress meter");
                // Set before Stop so queued progress updates skip the meter and disposal does not
                // stop it a second time.
                _closeRequested = true;

                // Stop the progress meter
                if (_progressMeter != null)
                {
                    try
                    {
                        _progressMeter.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error stopping progress meter: {ex.Message}", ex);
                    }
                }

                Dispose();
            });
        }

        /// <summary>
        /// Ensures action is executed on the main AutoCAD UI thread.
        /// Uses ApplicationThreadExecutor for proper marshaling, with direct execution as fallback.
        /// </summary>
        private void InvokeOnMainThread(Action action)
        {
            try
            {
                // Use ApplicationThreadExecutor which properly marshals to the main thread
                Helpers.ApplicationThreadExecutor.ExecuteAsync(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error invoking progress meter action: {ex.Message}", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error invoking action on main thread: {ex.Message}", ex);
                // As a last resort, try direct execution (may fail if not on main thread)
                try
                {
                    action();
                }
                catch (Exception ex2)
                {
                    _logger.LogMessage($"Fallback direct execution also failed: {ex2.Message}", ex2);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Start the progress UI and executes the long run operation
        /// </summary>
        public void Start()
        {
            _logger.LogMessage("ProcessingProgressBar.Start: Starting progress UI");
            
            try
            {
                // Reset state
                _processingComplete = false;
                _closeRequested = false;
                _currentStep = 0;
                _pendingUpdates = 0;
                _isUpdating = false;
                _hasLoggedFinalProgress = false;

                // Execute the processing object
                if (_executingObject.CanRun())
                {
                    _executingObject.Execute();
                    _logger.LogMessage("ProcessingProgressBar.Start: Operation completed successfully");
                }
                else
                {
                    _logger.LogMessage("ProcessingProgressBar: Processing object cannot run, skipping");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Failed to execute ProcessingProgressBar operation: {ex.Message}", ex);
                // Marks the run as closed so disposal skips Stop; the exception is rethrown to the
                // caller after cleanup.
                _closeRequested = true;
                Dispose();
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Unsubscribes using new delegate instances, which removes the handlers because delegate
        /// equality compares target and method.
        /// </summary>
        protected override void DeleteUnmanagedObject()
        {
            try
            {
                // Clean up event subscriptions
                if (_executingObject != null)
                {
                    _executingObject.ProcessingStarted -= new LongProcessStarted(this.ProcessingObject_ProcessingStarted);
                    _executingObject.ProcessingProgressed -= new LongProcessingProgressed(this.ProcessingObject_ProcessingProgressed);
                    _executingObject.ProcessingEnded -= new EventHandler(this.ProcessingObject_ProcessingEnded);
                    _executingObject.CloseProgressUIRequested -= new EventHandler(this.ProcessingObject_CloseProgressUIRequested);
                }

                // Stop and dispose the progress meter
                if (_progressMeter != null)
                {
                    try
                    {
                        // Stop was already called by the end or close handler in those cases.
                        if (!_processingComplete && !_closeRequested)
                        {
                            _progressMeter.Stop();
                        }
                        _progressMeter.Dispose();
                        _progressMeter = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error disposing progress meter: {ex.Message}", ex);
                    }
                }

                _logger.LogMessage("ProcessingProgressBar disposed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error during ProcessingProgressBar disposal: {ex.Message}", ex);
            }
        }
    }
}
