/*
 * Tears down a WPF WebView2 control in a set order. DetachAndDispose moves onto the control's
 * dispatcher thread and returns early if the control already looks disposed. It then removes the
 * control from its logical parent, points Source at about:blank, asks the CoreWebView2 to navigate
 * blank and stop, and finally calls Dispose. IsWebViewDisposed probes the control by reading its
 * properties and treats the exceptions that disposed or released objects throw as meaning
 * disposed. Each step catches and logs its own failures, so a broken step does not stop the later
 * ones.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Shared WebView2/WPF visual-tree teardown.
    /// </summary>
    internal static class WebView2LifecycleHelper
    {
        /// <summary>
        /// Removes the control from its logical parent (panel, decorator or content control).
        /// </summary>
        internal static void DetachFromVisualTree(WebView2 webView)
        {
            if (webView == null)
            {
                return;
            }

            try
            {
                // LogicalTreeHelper returns the logical parent. Only three parent kinds are
                // handled: Panel, Decorator and ContentControl. Any other parent, or no parent,
                // leaves the control where it is.
                var parent = System.Windows.LogicalTreeHelper.GetParent(webView);
                if (parent is Panel panel)
                {
                    panel.Children.Remove(webView);
                    return;
                }

                // The Child comparison makes sure the decorator really holds this control, so a
                // decorator with a different child keeps that child.
                if (parent is Decorator decorator && decorator.Child == webView)
                {
                    decorator.Child = null;
                    return;
                }

                if (parent is ContentControl contentControl && Equals(contentControl.Content, webView))
                {
                    contentControl.Content = null;
                }
            }
            catch (Exception ex)
            {
                // This method takes no logger parameter, so failures go to the singleton logger.
                WebView2InitLogger.Instance.LogMessage("Error detaching WebView2 from visual tree", ex);
            }
        }

        /// <summary>
        /// Navigates to about:blank and calls CoreWebView2.Stop() so the HTML document unloads
        /// before the control is removed.
        /// </summary>
        internal static void TryCloseCoreWebView2(WebView2 webView, WebView2InitLogger logger)
        {
            if (webView == null)
            {
                return;
            }

            try
            {
                // A control whose CoreWebView2 was never created returns null here. That case and
                // an already released COM wrapper both end the method without touching the
                // browser.
                CoreWebView2 core = webView.CoreWebView2;
                if (core == null || IsInvalidComObject(core))
                {
                    return;
                }

                // Navigate and Stop are wrapped separately, so a disposed or released browser
                // failing on Navigate is logged and Stop is still attempted.
                try
                {
                    core.Navigate("about:blank");
                }
                catch (ObjectDisposedException ex)
                {
                    LogTeardownSkipped(logger, "navigate to about:blank", ex);
                }
                catch (InvalidComObjectException ex)
                {
                    LogTeardownSkipped(logger, "navigate to about:blank", ex);
                }
                catch (COMException ex)
                {
                    LogTeardownSkipped(logger, "navigate to about:blank", ex);
                }

                try
                {
                    core.Stop();
                }
                catch (ObjectDisposedException ex)
                {
                    LogTeardownSkipped(logger, "stop", ex);
                }
                catch (InvalidComObjectException ex)
                {
                    LogTeardownSkipped(logger, "stop", ex);
                }
                catch (COMException ex)
                {
                    LogTeardownSkipped(logger, "stop", ex);
                }
            }
            catch (ObjectDisposedException)
            {
                logger?.LogMessage("WebView2 already disposed while closing CoreWebView2");
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Error closing CoreWebView2", ex);
            }
        }

        /// <summary>
        /// Runs the full teardown on the UI thread. The dispatcher comes from the control, then
        /// from dispatcherSource, then from the current Application. If none is found, the teardown
        /// runs on the calling thread.
        /// </summary>
        internal static void DetachAndDispose(WebView2 webView, FrameworkElement dispatcherSource, WebView2InitLogger logger)
        {
            if (webView == null)
            {
                return;
            }

            Dispatcher dispatcher =
                webView.Dispatcher ??
                dispatcherSource?.Dispatcher ??
                Application.Current?.Dispatcher;

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                try
                {
                    // Re-enters this method synchronously on the dispatcher thread, where
                    // CheckAccess succeeds and the teardown proceeds. Exceptions from the
                    // marshalled call are logged, not rethrown.
                    dispatcher.Invoke(() => DetachAndDispose(webView, dispatcherSource, logger));
                }
                catch (Exception ex)
                {
                    logger?.LogMessage("Error invoking WebView2 dispose on dispatcher", ex);
                }

                return;
            }

            if (IsWebViewDisposed(webView))
            {
                return;
            }

            // Detaching comes first, so the control leaves the layout before its browser is shut
            // down.
            DetachFromVisualTree(webView);

            try
            {
                webView.Source = new Uri("about:blank");
            }
            catch (ObjectDisposedException ex)
            {
                LogTeardownSkipped(logger, "clear Source", ex);
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Error clearing WebView2 Source during dispose", ex);
            }

            TryCloseCoreWebView2(webView, logger);

            try
            {
                // Checked again so that Dispose is skipped if the steps above left the control
                // reporting as disposed.
                if (!IsWebViewDisposed(webView))
                {
                    webView.Dispose();
                    logger?.LogMessage("WebView2 control disposed successfully");
                }
            }
            catch (ObjectDisposedException)
            {
                logger?.LogMessage("WebView2 was already disposed");
            }
            catch (InvalidOperationException ex)
            {
                logger?.LogMessage("WebView2 already disposed or invalid", ex);
            }
            catch (Exception ex)
            {
                // A NullReferenceException is logged as an uninitialized-control case. The return
                // only ends the method, which has nothing left to do.
                if (ex is NullReferenceException)
                {
                    logger?.LogMessage("WebView2 Dispose skipped due to uninitialized control state", ex);
                    return;
                }

                logger?.LogMessage("Error disposing WebView2 control", ex);
            }
        }

        /// <summary>
        /// Returns true for null, or when reading Source or (if present) CoreWebView2.DocumentTitle
        /// throws one of the four listed exception types. A NullReferenceException counts as not
        /// disposed, and any other exception propagates to the caller.
        /// </summary>
        internal static bool IsWebViewDisposed(WebView2 webView)
        {
            if (webView == null)
            {
                return true;
            }

            try
            {
                _ = webView.Source;
                CoreWebView2 core = webView.CoreWebView2;
                if (core != null)
                {
                    _ = core.DocumentTitle;
                }

                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (COMException)
            {
                return true;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (Exception ex)
            {
                if (ex is NullReferenceException)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Null counts as invalid. Marshal.IsComObject is called only for its exceptions: a
        /// released wrapper that throws InvalidComObjectException or ObjectDisposedException yields
        /// true. Its boolean result is ignored, so a non-COM object also yields false.
        /// </summary>
        internal static bool IsInvalidComObject(object comObject)
        {
            if (comObject == null)
            {
                return true;
            }

            try
            {
                Marshal.IsComObject(comObject);
                return false;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }

        /// <summary>
        /// Produces a line naming the step and the exception type, for example "WebView2 teardown
        /// (stop): COMException". With a null logger nothing is written.
        /// </summary>
        private static void LogTeardownSkipped(WebView2InitLogger logger, string operation, Exception ex)
        {
            logger?.LogMessage($"WebView2 teardown ({operation}): {ex.GetType().Name}", ex);
        }
    }
}
