/*
 * Relays a long-running operation's events to a page hosted in WebView2 as JSON web messages, and
 * passes a cancel request from the page back to the operation. Messages are serialized and posted
 * through CoreWebView2 once it is available. Until then the message objects wait in a queue that
 * is flushed when SetWebView2 finds an initialized control or its initialization event later
 * succeeds. A cancelRequest message from the page only sets a flag, and the next progress event
 * hands it to the operation through its event args. Cleanup makes a last flush attempt, then sets
 * the disposing flag that stops all later sending and message handling, detaches every handler and
 * drops both WebView references.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using System.ComponentModel;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace LORDETEC.Civil3D.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the progress bar dialog that displays progress of long-running operations
    /// </summary>
    public class ProgressBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so every instance of this view model writes to the same logger.
        /// </summary>
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;
        /// <summary>
        /// Its four events are subscribed in the constructor and unsubscribed only in Cleanup.
        /// </summary>
        private readonly ILongProcessingObject _processingObject;
        /// <summary>
        /// Counts progress events since the last ProcessingStarted; the percentage is this count
        /// divided by _totalSteps.
        /// </summary>
        private int _currentStep;
        private int _totalSteps;
        /// <summary>
        /// Set by a cancelRequest web message and consumed by the next progress event, which clears
        /// it again.
        /// </summary>
        private bool _isCancelRequested = false;
        /// <summary>
        /// Stays null until SetWebView2 or the initialization handler captures it; while it is
        /// null, outgoing messages are queued.
        /// </summary>
        private CoreWebView2? _webView;
        /// <summary>
        /// Kept so Cleanup can detach the initialization handler from the same control it was
        /// attached to.
        /// </summary>
        private WebView2? _webViewControl;
        /// <summary>
        /// Holds the unserialized message objects; each one is serialized again when the queue is
        /// flushed.
        /// </summary>
        private Queue<object> _pendingMessages = new Queue<object>();
        /// <summary>
        /// Once true it is never reset, so after Cleanup every send, flush and incoming web message
        /// is skipped.
        /// </summary>
        private bool _isDisposing = false;

        /// <summary>
        /// Event that gets raised when WebView2 navigation is completed
        /// </summary>
        public event EventHandler? NavigationCompleted;

        /// <summary>
        /// Constructor for the ProgressBarViewModel
        /// </summary>
        /// <param name="processingObject">The object that implements ILongProcessingObject to track</param>
        public ProgressBarViewModel(ILongProcessingObject processingObject)
        {
            // processingObject must not be null, because the subscriptions below dereference it
            // straight away.
            _processingObject = processingObject;
            
            // Subscribe to processing events
            _processingObject.ProcessingStarted += ProcessingObject_ProcessingStarted;
            _processingObject.ProcessingProgressed += ProcessingObject_ProcessingProgressed;
            _processingObject.ProcessingEnded += ProcessingObject_ProcessingEnded;
            // These subscriptions keep this view model reachable from the processing object until
            // Cleanup removes them.
            _processingObject.CloseProgressUIRequested += ProcessingObject_CloseProgressUIRequested;

            // Log initialization
            _logger.LogMessage("ProgressBarViewModel initialized successfully");
        }

        /// <summary>
        /// Each start resets the counter, so a reused processing object begins every run at 0
        /// percent.
        /// </summary>
        private void ProcessingObject_ProcessingStarted(object sender, LongProcessStartedEventArgs e)
        {
            // Store values for progress calculation
            _totalSteps = e.LoopCount;
            // If LoopCount is 0 or negative, later progress events always report 0 percent because
            // of the _totalSteps > 0 guard.
            _currentStep = 0;
            
            // Send message to UI
            SendMessageToWebView(new { 
                type = "started", 
                displayText = e.Description,
                loopCount = e.LoopCount,
                canStop = e.CanStop,
                percent = 0
            });
            
            _logger.LogMessage($"ProcessingStarted: {e.Description}, LoopCount: {e.LoopCount}, CanStop: {e.CanStop}");
        }

        /// <summary>
        /// Example with LoopCount 3: the first event gives 1/3*100 = 33.33, which the int cast
        /// truncates to 33, then 66, then 100.
        /// </summary>
        private void ProcessingObject_ProcessingProgressed(object sender, LongProcessingProgressEventArgs e)
        {
            // Increment progress counter
            _currentStep++;
            
            // Calculate percentage (0-100)
            int percent = _totalSteps > 0 ? (int)((_currentStep / (double)_totalSteps) * 100) : 0;
            
            // Clamp between 0 and 100
            if (percent < 0) percent = 0;
            // Needed when more progress events arrive than LoopCount announced: with 4 steps, a
            // fifth event computes 125 and is clamped to 100.
            if (percent > 100) percent = 100;
            
            // Update the display
            SendMessageToWebView(new {
                type = "progress",
                displayText = e.ProgressDescription,
                percent = percent
            });
            
            _logger.LogMessage($"ProcessingProgressed: {e.ProgressDescription}, Percent: {percent}%");
            
            // Check if cancellation was requested from UI
            if (_isCancelRequested)
            {
                // The request goes back to the raiser through the event args; clearing the flag
                // means one cancelRequest affects only this single progress event. If no further
                // progress event arrives, the request has no effect.
                e.Cancel = true;
                _isCancelRequested = false;
            }
        }

        /// <summary>
        /// Reports 100 percent whatever the step count reached.
        /// </summary>
        private void ProcessingObject_ProcessingEnded(object sender, EventArgs e)
        {
            // Send completion message
            SendMessageToWebView(new { 
                type = "completed",
                percent = 100
            });
            
            _logger.LogMessage("ProcessingEnded: Operation completed");
        }

        private void ProcessingObject_CloseProgressUIRequested(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Serializes the message and posts it if CoreWebView2 is captured; otherwise, or if
        /// posting throws, the original object is queued for SendPendingMessages.
        /// </summary>
        private void SendMessageToWebView(object message)
        {
            // After Cleanup a message is dropped rather than queued.
            if (_isDisposing)
            {
                _logger.LogMessage("Not sending message - ViewModel is being disposed");
                return;
            }
            
            try
            {
                // Serialization runs before the WebView check, so a message that cannot be
                // serialized is logged by the outer catch and is neither posted nor queued.
                var jsonMessage = JsonConvert.SerializeObject(message);
                
                if (_webView != null)
                {
                    _logger.LogMessage($"Sending message to WebView: {jsonMessage}");
                    try
                    {
                        // The page receives this JSON as an already parsed object in its WebView2
                        // message listener.
                        _webView.PostWebMessageAsJson(jsonMessage);
                    }
                    catch (Exception ex)
                    {
                        // The failed message goes to the back of the queue, so messages posted
                        // after it can reach the page first.
                        _logger.LogMessage($"WebView.PostWebMessageAsJson threw exception: {ex.Message}", ex);
                        
                        // Queue the message for later delivery if posting failed
                        _pendingMessages.Enqueue(message);
                        _logger.LogMessage($"Queued message for later delivery: WebView is null (Queue size: {_pendingMessages.Count})");
                    }
                }
                else
                {
                    // Queue the message for later delivery
                    _pendingMessages.Enqueue(message);
                    _logger.LogMessage($"Queued message for later delivery: WebView is null (Queue size: {_pendingMessages.Count})");
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in SendMessageToWebView: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sends pending messages to WebView2 once it's initialized
        /// </summary>
        private void SendPendingMessages()
        {
            // The disposing check also stops the final flush inside Cleanup once the flag is set.
            if (_isDisposing)
            {
                _logger.LogMessage("Not sending pending messages - ViewModel is being disposed");
                return;
            }
            
            if (_webView == null)
            {
                _logger.LogMessage("Cannot send pending messages: WebView is null");
                return;
            }
                
            // The loop is bounded by this snapshot, so messages re-queued during the pass wait for
            // the next flush and a post that keeps failing cannot loop forever. Example: with 3
            // queued and the second post failing, the pass ends with just that one message left.
            int count = _pendingMessages.Count;
            if (count == 0)
                return;
                
            _logger.LogMessage($"Sending {count} pending messages");
            
            for (int i = 0; i < count && _pendingMessages.Count > 0; i++)
            {
                try
                {
                    var message = _pendingMessages.Dequeue();
                    var jsonMessage = JsonConvert.SerializeObject(message);
                    
                    _logger.LogMessage($"Sending queued message: {jsonMessage}");
                    try
                    {
                        _webView.PostWebMessageAsJson(jsonMessage);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error in PostWebMessageAsJson: {ex.Message}", ex);
                        
                        // Re-queue the message unless disposing
                        if (!_isDisposing)
                        {
                            // A re-queued message goes to the tail, behind any messages still
                            // waiting.
                            _pendingMessages.Enqueue(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in Dequeue or serialization lands here, and that message is
                    // dropped.
                    _logger.LogMessage($"Error processing queued message: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Called when WebView2 navigation is completed
        /// </summary>
        public void OnNavigationCompleted()
        {
            // Raises NavigationCompleted; the typed overload below calls this only after a
            // successful navigation.
            _logger.LogMessage("ProgressBarViewModel.OnNavigationCompleted: Navigation completed, raising event");
            
            // Raise the NavigationCompleted event to notify subscribers
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Processes messages received from the web UI
        /// </summary>
        public override void ProcessWebMessageFromHost(string message)
        {
            if (_isDisposing)
            {
                _logger.LogMessage("Skipping web message processing - ViewModel is being disposed");
                return;
            }
            
            try
            {
                _logger.LogMessage($"Received web message: {message}");
                
                // Expects a JSON object with a type property. A missing property or non-object
                // JSON makes the next line throw, and the outer catch logs it.
                var payload = JsonConvert.DeserializeObject<dynamic>(message);
                string messageType = payload.type.ToString();
                
                switch (messageType)
                {
                    case "cancelRequest":
                        _logger.LogMessage("Cancel request received from UI");
                        // Nothing else happens here; the operation only sees the request at its
                        // next progress event.
                        _isCancelRequested = true;
                        break;
                        
                    // Only logged; no state changes.
                    case "operationComplete":
                        _logger.LogMessage("Operation complete confirmation from UI");
                        break;
                        
                    default:
                        _logger.LogMessage($"Received unknown message type: {messageType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error processing web message: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Implements the base-class hook with no effect for the progress dialog.
        /// </summary>
        public override void OnSave(object obj, ViewModelBase viewModel, WebView2 webViewControl)
        {
            _logger.LogMessage("OnSave called on ProgressBarViewModel (no action)");
        }

        /// <summary>
        /// Called when WebView2 navigation has completed
        /// </summary>
        public void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Matches the signature of CoreWebView2's NavigationCompleted event. A failed
            // navigation is only logged, so NavigationCompleted subscribers are never told about
            // it.
            _logger.LogMessage($"ProgressBarViewModel.OnNavigationCompleted: Navigation completed with success={e.IsSuccess}");
            
            // If navigation was successful, call the parameterless version
            if (e.IsSuccess)
            {
                OnNavigationCompleted();
            }
            else
            {
                _logger.LogMessage($"ProgressBarViewModel.OnNavigationCompleted: Navigation failed with error code {e.WebErrorStatus}");
            }
        }

        /// <summary>
        /// Set the WebView2 control reference for MVVM
        /// </summary>
        public void SetWebView2(WebView2 webViewControl)
        {
            try
            {
                // A null control leaves any previously stored control and CoreWebView2 unchanged.
                if (webViewControl == null)
                {
                    _logger.LogMessage("Cannot set WebView2 - provided control is null");
                    return;
                }
                
                _webViewControl = webViewControl;
                _logger.LogMessage("WebView2 control reference stored in ViewModel");
                
                // Directly use CoreWebView2 if it's already initialized
                if (_webViewControl.CoreWebView2 != null)
                {
                    // The control is already initialized, so the queue can be flushed right away
                    // instead of waiting for the initialization event.
                    _webView = _webViewControl.CoreWebView2;
                    _logger.LogMessage("CoreWebView2 instance captured successfully");
                    
                    // Send any pending messages that were queued before initialization was complete
                    SendPendingMessages();
                }
                else
                {
                    // Otherwise, wait for initialization to complete
                    _logger.LogMessage("CoreWebView2 not yet initialized, setting up initialization event handler");
                    
                    try
                    {
                        // Until this handler runs, _webView stays null and SendMessageToWebView
                        // keeps queueing.
                        _webViewControl.CoreWebView2InitializationCompleted += HandleCoreWebView2Initialized;
                        _logger.LogMessage("Successfully added CoreWebView2InitializationCompleted handler");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error setting up CoreWebView2InitializationCompleted handler: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in SetWebView2: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Handles the CoreWebView2InitializationCompleted event
        /// </summary>
        private void HandleCoreWebView2Initialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                _logger.LogMessage("CoreWebView2InitializationCompleted event fired");
                
                // On failure _webView stays null, so messages keep queueing until Cleanup clears
                // them.
                if (!e.IsSuccess)
                {
                    _logger.LogMessage($"CoreWebView2 initialization failed: {e.InitializationException?.Message ?? "Unknown error"}");
                    return;
                }
                
                // Covers the event firing after Cleanup has already cleared the control reference.
                if (_webViewControl == null)
                {
                    _logger.LogMessage("WebView2 control is null when initialization completed");
                    return;
                }
                
                if (_webViewControl.CoreWebView2 == null)
                {
                    _logger.LogMessage("CoreWebView2 is null despite successful initialization");
                    return;
                }
                
                _webView = _webViewControl.CoreWebView2;
                _logger.LogMessage("CoreWebView2 instance successfully captured during initialization");
                
                // Send any pending messages that were queued before initialization was complete
                SendPendingMessages();
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in HandleCoreWebView2Initialized: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Clean up resources used by this ViewModel
        /// </summary>
        public void Cleanup()
        {
            // The flush must run before _isDisposing is set, because SendMessageToWebView and
            // SendPendingMessages return early once it is true.
            _logger.LogMessage("Cleaning up ProgressBarViewModel resources");
            
            try
            {
                // Try to send any final message to the UI if the WebView is still available
                if (_webView != null && _pendingMessages.Count > 0)
                {
                    _logger.LogMessage($"Attempting to send {_pendingMessages.Count} final messages before cleanup");
                    try
                    {
                        // This runs only when messages are still queued. Since _webView is set,
                        // this completion message is posted immediately, ahead of the older queued
                        // messages that the next call flushes.
                        SendMessageToWebView(new { 
                            type = "completed",
                            percent = 100
                        });
                        
                        SendPendingMessages();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error sending final messages: {ex.Message}");
                    }
                }
                
                // Set flag to indicate ViewModel is being disposed
                _isDisposing = true;
                
                // Remove event handlers for WebView2 initialization
                if (_webViewControl != null)
                {
                    try
                    {
                        // Removing a handler that was never attached leaves the event unchanged,
                        // so this is harmless when the control was already initialized in
                        // SetWebView2.
                        _webViewControl.CoreWebView2InitializationCompleted -= HandleCoreWebView2Initialized;
                        _logger.LogMessage("Successfully removed CoreWebView2InitializationCompleted handler");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error removing CoreWebView2InitializationCompleted handler: {ex.Message}");
                    }
                }
                
                // Remove event handlers for processing object
                if (_processingObject != null)
                {
                    // Detaching these handlers stops the processing object from calling into this
                    // view model and from keeping it reachable.
                    _processingObject.ProcessingStarted -= ProcessingObject_ProcessingStarted;
                    _processingObject.ProcessingProgressed -= ProcessingObject_ProcessingProgressed;
                    _processingObject.ProcessingEnded -= ProcessingObject_ProcessingEnded;
                    _processingObject.CloseProgressUIRequested -= ProcessingObject_CloseProgressUIRequested;
                }
                
                // Clear the message queue
                _pendingMessages.Clear();
                
                // Clear references (don't call Dispose - that's the browser control's job)
                _webView = null;
                // Only references are dropped; the control itself is not disposed here.
                _webViewControl = null;
                
                _logger.LogMessage("ProgressBarViewModel cleanup completed successfully");
            }
            catch (Exception ex)
            {
                // Setting the flag here as well means a failure partway through cleanup still
                // stops all further sending and message handling.
                _isDisposing = true;
                _logger.LogMessage("Error during ProgressBarViewModel cleanup", ex);
            }
        }
    }
}
