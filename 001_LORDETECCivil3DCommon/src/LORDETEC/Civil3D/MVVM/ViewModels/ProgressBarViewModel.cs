using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the progress bar page that displays civil object creation progress
    /// and manages communication between the ILongProcessingObject and the WebView2 control
    /// </summary>
    public class ProgressBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Step counters are updated only by the start and progress handlers. _totalSteps comes
        /// from LoopCount and _currentStep counts progress events since the last start.
        /// </summary>
        private readonly ILongProcessingObject _processingObject;
        private int _currentStep;
        private int _totalSteps;
        /// <summary>
        /// Set by a cancel message from the page and consumed by the next progress event.
        /// </summary>
        private bool _isCancelRequested;
        private CoreWebView2 _webView;         // Store the CoreWebView2 instance once it's available
        private WebView2 _webViewControl;      // Store reference to the WebView2 control
        /// <summary>
        /// Set once by Cleanup and never cleared, so an instance is not usable after cleanup.
        /// </summary>
        private bool _isDisposing;             // Flag to prevent operations during disposal
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance; // Web messaging logger

        // Raised when navigation is completed
        public event EventHandler NavigationCompleted;
        
        // Message queue for pending messages
        private Queue<object> _pendingMessages = new Queue<object>();

        /// <summary>
        /// Constructor that takes the processing object and subscribes to its events
        /// </summary>
        /// <param name="processingObject">The ILongProcessingObject being monitored</param>
        public ProgressBarViewModel(ILongProcessingObject processingObject)
        {
            // A null processing object makes the subscriptions below throw, so construction fails.
            _processingObject = processingObject;
            
            // Subscribe to the processing object's events
            _processingObject.ProcessingStarted += ProcessingObject_ProcessingStarted;
            _processingObject.ProcessingProgressed += ProcessingObject_ProcessingProgressed;
            _processingObject.ProcessingEnded += ProcessingObject_ProcessingEnded;
            _processingObject.CloseProgressUIRequested += ProcessingObject_CloseProgressUIRequested;
            
            _logger.LogMessage("ProgressBarViewModel initialized successfully");
        }
        
        /// <summary>
        /// Handles the ProcessingStarted event from the ILongProcessingObject
        /// </summary>
        private void ProcessingObject_ProcessingStarted(object sender, LongProcessStartedEventArgs e)
        {
            // Store total steps for progress calculation
            _totalSteps = e.LoopCount;
            // The count restarts on every start event, so one instance can be reused for several
            // runs of the processing object.
            _currentStep = 0;
            
            // Send the initial progress update to the UI with all parameters including description
            SendMessageToWebView(new
            {
                type = "started",
                description = e.Description, // This is where we pass the passed-in description
                totalSteps = e.LoopCount,
                canCancel = e.CanStop,
                currentStep = 0
            });
            
            _logger.LogMessage($"ProcessingStarted: {e.Description}, LoopCount: {e.LoopCount}, CanStop: {e.CanStop}");
        }
        
        /// <summary>
        /// Handles the ProcessingProgressed event from the ILongProcessingObject
        /// </summary>
        private void ProcessingObject_ProcessingProgressed(object sender, LongProcessingProgressEventArgs e)
        {
            // Update the current step counter
            _currentStep++;
            
            // Calculate progress percentage
            int percentComplete = _totalSteps > 0 ? (int)((double)_currentStep / _totalSteps * 100) : 0;
            if (percentComplete < 0) percentComplete = 0;
            // This clamp is needed because _currentStep is never bounded by _totalSteps. If more
            // progress events arrive than LoopCount announced, the raw value would go past 100
            // (for example, 9 of 8 gives 112).
            if (percentComplete > 100) percentComplete = 100;
            
            // Only send progress description updates
            SendMessageToWebView(new
            {
                type = "progress",
                description = e.ProgressDescription, // This description is the interim one from the logic class
                percentComplete = percentComplete
            });
            
            _logger.LogMessage($"ProcessingProgressed: {e.ProgressDescription}, Percent: {percentComplete}%");
            
            // Check if cancellation was requested
            if (_isCancelRequested)
            {
                // Cancellation only reaches the operation through the args of the next progress
                // event. If no further progress event is raised after the user clicks cancel, the
                // request is never delivered.
                e.Cancel = true;
                // Clearing the flag means one click cancels one step. A later step runs normally
                // unless the user asks again.
                _isCancelRequested = false; // Reset the flag
            }
        }
        
        /// <summary>
        /// Handles the ProcessingEnded event from the ILongProcessingObject
        /// </summary>
        private void ProcessingObject_ProcessingEnded(object sender, EventArgs e)
        {
            // Send the final progress update at 100%
            SendMessageToWebView(new
            {
                type = "completed",
                percentComplete = 100
            });
            
            _logger.LogMessage("ProcessingEnded: Operation completed");
        }
        
        /// <summary>
        /// Handles the CloseProgressUIRequested event from the ILongProcessingObject
        /// </summary>
        private void ProcessingObject_CloseProgressUIRequested(object sender, EventArgs e)
        {
            // This event is raised when the object requests the UI to be closed
        }
        
        /// <summary>
        /// Sends a message to the WebView, queuing it while the WebView is not available
        /// </summary>
        private void SendMessageToWebView(object message)
        {
            // Once Cleanup has started, new messages are dropped rather than queued, so late
            // events from the processing object have no effect.
            if (_isDisposing)
            {
                _logger.LogMessage("Not sending message - ViewModel is being disposed");
                return;
            }
            
            try
            {
                // Serialize the message to JSON
                string messageJson = JsonConvert.SerializeObject(message);
                
                // Post directly to CoreWebView2 if it is available
                if (_webView != null)
                {
                    _logger.LogMessage($"Sending message to WebView: {messageJson}");
                    try 
                    {
                        _webView.PostWebMessageAsJson(messageJson);
                        // A successful post returns here, so a message is never both sent and
                        // queued.
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"WebView.PostWebMessageAsJson threw exception: {ex.Message}", ex);
                    }
                }

                // Queue the message for later - will be sent when WebView is available
                _pendingMessages.Enqueue(message);
                _logger.LogMessage($"Queued message for later delivery: WebView is null (Queue size: {_pendingMessages.Count})");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in SendMessageToWebView: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Sends any pending messages that were queued
        /// </summary>
        private void SendPendingMessages()
        {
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
            
            int count = _pendingMessages.Count;
            if (count == 0) return;
            
            _logger.LogMessage($"Sending {count} pending messages");
            
            // The loop is bounded by the count taken before draining. A message re-queued after a
            // failed post is therefore not retried again in the same pass, which would otherwise
            // loop without end while posting keeps failing.
            for (int i = 0; i < count && _pendingMessages.Count > 0; i++)
            {
                try
                {
                    // Dequeue happens before posting. A message is only kept if the catch below
                    // re-queues it.
                    var message = _pendingMessages.Dequeue();
                    string messageJson = JsonConvert.SerializeObject(message);
                    _logger.LogMessage($"Sending queued message: {messageJson}");
                    
                    try
                    {
                        _webView.PostWebMessageAsJson(messageJson);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error in PostWebMessageAsJson: {ex.Message}", ex);
                        // Re-queue the message at the end if there was an error
                        if (!_isDisposing)
                        {
                            // A failed message goes to the back of the queue. After a retry it can
                            // arrive after messages that were queued later, so the page may see it
                            // out of order.
                            _pendingMessages.Enqueue(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage($"Error processing queued message: {ex.Message}", ex);
                }
            }
        }
        
        // Method for external code to signal that navigation is complete
        public void OnNavigationCompleted()
        {
            _logger.LogMessage("ProgressBarViewModel.OnNavigationCompleted: Navigation completed, raising event");
            
            // Raise the NavigationCompleted event
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Override the ProcessWebMessageFromHost method to handle messages from the UI
        /// </summary>
        public override void ProcessWebMessageFromHost(string message)
        {
            // Messages from the page are ignored once Cleanup has started, so a late cancel click
            // changes nothing.
            if (_isDisposing)
            {
                _logger.LogMessage("Skipping web message processing - ViewModel is being disposed");
                return;
            }
            
            try
            {
                _logger.LogMessage($"Received web message: {message}");
                
                // Parse the JSON message
                dynamic parsedMessage = JsonConvert.DeserializeObject<object>(message);
                // A message without a "type" property makes this dynamic access throw. The outer
                // catch logs it, and the message is otherwise ignored.
                string messageType = parsedMessage.type.ToString();

                switch (messageType)
                {
                    case "cancelRequest":
                        // User clicked cancel, will be handled by polling the _isCancelRequested flag
                        _logger.LogMessage("Cancel request received from UI");
                        // Only set here. It is read and cleared solely in the progress handler.
                        _isCancelRequested = true;
                        break;

                    case "operationComplete":
                        // UI ack'd that operation is complete
                        _logger.LogMessage("Operation complete confirmation from UI");
                        // We don't need to do anything specific here as we've already sent the final progress update
                        break;
                        
                    // Unknown types are logged and otherwise ignored, so the page may send
                    // messages this class does not handle.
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
        /// This method is required by the base class, but we don't actually need to do anything in the progress view model
        /// </summary>
        public override void OnSave(object obj, ViewModelBase viewModel, WebView2 webViewControl)
        {
            // Not used in this implementation - progress view cannot save anything
            _logger.LogMessage("OnSave called on ProgressBarViewModel (no action)");
        }

        /// <summary>
        /// Called when navigation to this page completes - handles getting the WebView2 ready
        /// </summary>
        public void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _logger.LogMessage($"ProgressBarViewModel.OnNavigationCompleted: Navigation completed with success={e.IsSuccess}");
            
            // NavigationCompleted is raised only for a successful navigation. A failed navigation
            // is logged with its web error status and raises nothing.
            if (e.IsSuccess)
            {
                // Explicitly inform that navigation is complete and WebView2 is ready
                OnNavigationCompleted();
            }
            else
            {
                _logger.LogMessage($"ProgressBarViewModel.OnNavigationCompleted: Navigation failed with error code {e.WebErrorStatus}");
            }
        }

        /// <summary>
        /// Sets the WebView2 control reference and captures the CoreWebView2 when available
        /// </summary>
        /// <param name="webViewControl">The WebView2 control to use for communication</param>
        public void SetWebView2(WebView2 webViewControl)
        {
            try
            {
                if (webViewControl == null)
                {
                    _logger.LogMessage("Cannot set WebView2 - provided control is null");
                    return;
                }
                
                _webViewControl = webViewControl;
                _logger.LogMessage("WebView2 control reference stored in ViewModel");

                // The control may already have initialized its CoreWebView2 before this call. In
                // that case the queue is drained at once; otherwise draining waits for the
                // initialization event.
                if (_webViewControl.CoreWebView2 != null)
                {
                    _webView = _webViewControl.CoreWebView2;
                    _logger.LogMessage("CoreWebView2 instance captured successfully");
                    
                    // Send any pending messages
                    SendPendingMessages();
                }
                else
                {
                    _logger.LogMessage("CoreWebView2 not yet initialized, setting up initialization event handler");
                    
                    // Add handler for CoreWebView2InitializationCompleted to capture the instance when ready
                    try
                    {
                        // The handler is removed again in Cleanup, so the control does not keep
                        // this view model alive.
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
        /// Handles the CoreWebView2InitializationCompleted event when WebView2 completes initialization
        /// </summary>
        private void HandleCoreWebView2Initialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                _logger.LogMessage("CoreWebView2InitializationCompleted event fired");
                
                // On failed initialization, _webView stays null, so every later message keeps
                // being queued.
                if (!e.IsSuccess)
                {
                    _logger.LogMessage($"CoreWebView2 initialization failed: {e.InitializationException?.Message ?? "Unknown error"}");
                    return;
                }
                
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
                
                // From this point, new messages are posted directly instead of queued.
                _webView = _webViewControl.CoreWebView2;
                _logger.LogMessage("CoreWebView2 instance successfully captured during initialization");
                
                // Send any pending messages now that we have a valid WebView2 instance
                SendPendingMessages();
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Error in HandleCoreWebView2Initialized: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Clean up event handlers and references when done
        /// </summary>
        public void Cleanup()
        {
            _logger.LogMessage("Cleaning up ProgressBarViewModel resources");
            
            // Set disposing flag to prevent message operations during cleanup
            _isDisposing = true;
            
            try
            {
                // Send any pending messages before cleanup if possible
                if (_webView != null && _pendingMessages.Count > 0)
                {
                    _logger.LogMessage($"Attempting to send {_pendingMessages.Count} final messages before cleanup");
                    try 
                    {
                        // Just send a final completion message if anything remains
                        SendMessageToWebView(new
                        {
                            type = "completed",
                            percentComplete = 100
                        });
                        
                        // Try to send any remaining queued messages
                        SendPendingMessages();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error sending final messages: {ex.Message}");
                    }
                }
                
                // Detach from WebView2 control events
                if (_webViewControl != null)
                {
                    try
                    {
                        // Removing a handler that was never added does nothing, so this is valid
                        // whichever branch SetWebView2 took.
                        _webViewControl.CoreWebView2InitializationCompleted -= HandleCoreWebView2Initialized;
                        _logger.LogMessage("Successfully removed CoreWebView2InitializationCompleted handler");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error removing CoreWebView2InitializationCompleted handler: {ex.Message}");
                    }
                }
                
                // Detach from processing object events
                if (_processingObject != null)
                {
                    // Detaching stops the processing object from calling into this instance after
                    // cleanup and from keeping it reachable.
                    _processingObject.ProcessingStarted -= ProcessingObject_ProcessingStarted;
                    _processingObject.ProcessingProgressed -= ProcessingObject_ProcessingProgressed;
                    _processingObject.ProcessingEnded -= ProcessingObject_ProcessingEnded;
                    _processingObject.CloseProgressUIRequested -= ProcessingObject_CloseProgressUIRequested;
                }
                
                // Clear pending messages
                _pendingMessages.Clear();
                
                // Release references
                _webView = null;
                // After this, a new SetWebView2 call is needed before messages are posted again.
                _webViewControl = null;
                
                _logger.LogMessage("ProgressBarViewModel cleanup completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error during ProgressBarViewModel cleanup", ex);
            }
        }
    }
}
