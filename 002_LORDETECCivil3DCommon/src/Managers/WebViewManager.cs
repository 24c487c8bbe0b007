/*
 * Keeps a process-wide registry of WebView2 view models so they can all be disposed in one pass,
 * such as at shutdown. Registration and removal work on a shared list under a lock, and the
 * disposal pass copies and clears that list under the same lock before disposing each entry
 * outside it. While a pass runs, new registrations are ignored and a second disposal call returns
 * early.
 */
namespace LORDETEC.Civil3D.Common.Managers
{
    using LORDETEC.Civil3D.Common.Loggers;
    using LORDETEC.Civil3D.Common.MVVM.ViewModels;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Manages WebView2 instances and ensures proper disposal during AutoCAD shutdown.
    /// </summary>
    public static class WebViewManager
    {
        private static readonly List<WebView2ViewModel> _activeWebViews = new List<WebView2ViewModel>();
        private static readonly object _lockObject = new();
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;
        /// <summary>
        /// Set only for the duration of DisposeAllWebViews and reset in its finally block, so
        /// registration works again after a pass finishes.
        /// </summary>
        private static bool _disposalInProgress = false;

        /// <summary>
        /// Registers a WebView2ViewModel instance for management.
        /// </summary>
        /// <param name="webViewModel">The WebView2ViewModel to register.</param>
        public static void RegisterWebView(WebView2ViewModel webViewModel)
        {
            // Registrations arriving during a disposal pass are dropped rather than added to a
            // list that is being emptied.
            if (webViewModel == null || _disposalInProgress)
                return;

            lock (_lockObject)
            {
                // Contains makes registering the same instance twice a no-op, so this method adds
                // each instance at most once.
                if (!_activeWebViews.Contains(webViewModel))
                {
                    _activeWebViews.Add(webViewModel);
                    _logger.LogMessage($"WebView registered. Active count: {_activeWebViews.Count}");
                }
            }
        }

        /// <summary>
        /// Unregisters a WebView2ViewModel instance from management.
        /// </summary>
        /// <param name="webViewModel">The WebView2ViewModel to unregister.</param>
        public static void UnregisterWebView(WebView2ViewModel webViewModel)
        {
            if (webViewModel == null)
                return;

            lock (_lockObject)
            {
                // Removing an instance that was never registered, or was already cleared by a
                // disposal pass, does nothing and logs nothing.
                if (_activeWebViews.Contains(webViewModel))
                {
                    _activeWebViews.Remove(webViewModel);
                    _logger.LogMessage($"WebView unregistered. Active count: {_activeWebViews.Count}");
                }
            }
        }

        /// <summary>
        /// Disposes all registered WebView instances.
        /// </summary>
        public static void DisposeAllWebViews()
        {
            if (_disposalInProgress)
            {
                _logger.LogMessage("Disposal already in progress, skipping redundant call");
                return;
            }

            try
            {
                _disposalInProgress = true;
                _logger.LogMessage("Disposing all WebView instances");

                List<WebView2ViewModel> webViewsToDispose;
                // Copying and clearing under the lock lets Dispose run outside it, so an
                // Unregister call made while an entry is disposed cannot change the list being
                // iterated.
                lock (_lockObject)
                {
                    // Create a copy to avoid modification during iteration
                    webViewsToDispose = new List<WebView2ViewModel>(_activeWebViews);
                    _activeWebViews.Clear();
                }

                _logger.LogMessage($"Found {webViewsToDispose.Count} WebView instances to dispose");

                foreach (var webView in webViewsToDispose)
                {
                    // Each instance is disposed in its own try block, so one failure is logged and
                    // the remaining instances are still disposed.
                    try
                    {
                        _logger.LogMessage($"Disposing WebView instance");
                        webView.Dispose();
                    }
                    catch (System.Runtime.InteropServices.InvalidComObjectException ex)
                    {
                        // COM object already released - this is acceptable during shutdown
                        _logger.LogMessage($"COM object already released, continuing", ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"Error disposing WebView instance", ex);
                    }
                }

                _logger.LogMessage("All WebView instances disposal completed");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"Critical error during WebView disposal", ex);
            }
            finally
            {
                _disposalInProgress = false;
            }
        }
    }
}
