/*
 * Tears down WPF WebView2 controls in a way that tolerates already-disposed or invalid COM state.
 * DetachAndDispose moves onto the control's dispatcher, then detaches the control from its parent
 * and points Source at about:blank. After that it navigates and stops the core, and finally calls
 * Dispose. Each step has its own try block, so a failure in one step does not skip the later ones,
 * and errors are logged rather than thrown. IsWebViewDisposed and IsInvalidComObject decide
 * liveness by touching members and treating specific exceptions as "dead".
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Loggers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LORDETEC.Civil3D.Common.Helpers;

internal static class WebView2LifecycleHelper
{
    /// <summary>
    /// Only Panel, Decorator and ContentControl logical parents are handled, and a control under
    /// any other parent type is left attached.
    /// </summary>
    internal static void DetachFromVisualTree(WebView2? webView)
    {
        if (webView is null)
        {
            return;
        }

        try
        {
            DependencyObject? parent = LogicalTreeHelper.GetParent(webView);
            if (parent is Panel panel)
            {
                // Removing a child that is not present does nothing, so repeated calls are
                // harmless.
                panel.Children.Remove(webView);
            }
            else if (parent is Decorator decorator && ReferenceEquals(decorator.Child, webView))
            {
                decorator.Child = null;
            }
            else if (parent is ContentControl contentControl && ReferenceEquals(contentControl.Content, webView))
            {
                contentControl.Content = null;
            }
        }
        catch (Exception ex)
        {
            // Always logs to the singleton logger and never rethrows.
            WebView2InitLogger.Instance.LogMessage("Error detaching WebView2 from visual tree", ex);
        }
    }

    internal static void TryCloseCoreWebView2(WebView2? webView, WebView2InitLogger? logger)
    {
        if (webView is null)
        {
            return;
        }

        try
        {
            CoreWebView2? coreWebView = webView.CoreWebView2;
            // A control that was never initialised has no core, so there is nothing to navigate or
            // stop.
            if (coreWebView is null || IsInvalidComObject(coreWebView))
            {
                return;
            }

            try
            {
                // DesktopHost sessions are torn down after external CAD/App work can invalidate
                // WebView2/CoreWebView2 COM objects. Close is best-effort while still releasing RCWs.
                coreWebView.Navigate("about:blank");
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
                // Stop is still attempted even when the navigation above failed.
                coreWebView.Stop();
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

            // WebView2 exposes no explicit Close API in WPF. Releasing the RCW is explicit when Dispose runs.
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
    /// The dispatcher is taken from the control, then from dispatcherSource, then from the
    /// application.
    /// </summary>
    internal static void DetachAndDispose(WebView2? webView, FrameworkElement? dispatcherSource, WebView2InitLogger logger)
    {
        if (webView is null)
        {
            return;
        }

        Dispatcher? dispatcher = webView.Dispatcher
            ?? dispatcherSource?.Dispatcher
            ?? Application.Current?.Dispatcher;

        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            try
            {
                // Invoke is synchronous, so teardown has finished when this returns. Only failures
                // of the Invoke call itself reach the catch, because the core method handles its
                // own errors.
                dispatcher.Invoke(DetachAndDisposeCore);
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Error invoking WebView2 dispose on dispatcher", ex);
            }

            return;
        }

        // Runs directly when already on the right thread or when no dispatcher was found at all.
        DetachAndDisposeCore();

        void DetachAndDisposeCore()
        {
            // This guard makes a second DetachAndDispose call on the same control a no-op.
            if (IsWebViewDisposed(webView))
            {
                return;
            }

            // DesktopHost opens a fresh WebView2 session per operation (desktop close, session
            // timeout, logout). Disposing without detaching leaks the previous window on reopen.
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
                // Checked again because the steps above can leave the control disposed.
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
            catch (Exception ex) when (ex is not ObjectDisposedException && ex is not NullReferenceException)
            {
                logger?.LogMessage("Error disposing WebView2 control", ex);
            }
            catch (NullReferenceException ex)
            {
                logger?.LogMessage("WebView2 Dispose skipped due to uninitialized control state", ex);
            }
        }
    }

    /// <summary>
    /// Probes by reading Source and, when present, the core's DocumentTitle, and treats the listed
    /// exceptions as disposed. A null control counts as disposed.
    /// </summary>
    internal static bool IsWebViewDisposed(WebView2? webView)
    {
        if (webView is null)
        {
            return true;
        }

        try
        {
            _ = webView.Source;
            CoreWebView2? coreWebView = webView.CoreWebView2;
            if (coreWebView is not null)
            {
                _ = coreWebView.DocumentTitle;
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
        catch (NullReferenceException)
        {
            // Uninitialized WebView2 (e.g. after partial dispose) can NRE on property access.
            // The caller's direct Dispose() still reports cleanup errors like ObjectDisposedException
            // for already-disposed controls.
            return false;
        }
    }

    /// <summary>
    /// The IsComObject result is discarded: only whether the call throws one of the listed
    /// exceptions matters. A null reference counts as invalid.
    /// </summary>
    internal static bool IsInvalidComObject(object? comObject)
    {
        if (comObject is null)
        {
            return true;
        }

        try
        {
            _ = Marshal.IsComObject(comObject);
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

    private static void LogTeardownSkipped(WebView2InitLogger? logger, string operation, Exception ex)
    {
        // For example operation "stop" with a COMException logs "WebView2 teardown (stop):
        // COMException" along with the exception details.
        logger?.LogMessage($"WebView2 teardown ({operation}): {ex.GetType().Name}", ex);
    }
}
