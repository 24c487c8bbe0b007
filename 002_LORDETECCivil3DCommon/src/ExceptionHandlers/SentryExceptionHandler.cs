/*
 * Subscribes handlers to three global sources of unhandled exceptions: the WPF dispatcher, the
 * AppDomain and unobserved Task exceptions. Each handler does the same three steps in order: it
 * records a crash breadcrumb through RecordUnhandled, writes to the logger, then sends the
 * exception to Sentry. Each handler catches and logs its own failures, so reporting never throws
 * out of an exception event. Initialize should run once, since every call adds another
 * subscription to all three events and each exception would then be reported again per call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using Sentry;

namespace LORDETEC.Civil3D.Common.ExceptionHandlers;

/// <summary>
/// Catches unhandled exceptions globally and routes them to Sentry.
/// </summary>
public static class SentryExceptionHandler
{
    private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;

    public static void Initialize()
    {
        try
        {
            _logger.LogMessage("[SENTRY] Setting up global exception handlers");

            // 1. Catch UI thread exceptions (WPF Dispatcher)
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (dispatcher != null)
            {
                // args.Handled is never set, so after reporting, the exception still goes on to
                // the dispatcher's default handling.
                dispatcher.UnhandledException += (sender, args) =>
                {
                    try
                    {
                        RecordUnhandled("dispatcher", args.Exception, false);
                        _logger.LogMessage("[SENTRY] Captured dispatcher unhandled exception", args.Exception);
                        SentrySdk.CaptureException(args.Exception);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("[SENTRY] Error handling dispatcher exception", ex);
                    }
                };
            }

            // 2. Catch non-UI thread exceptions (AppDomain)
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                try
                {
                    // ExceptionObject is typed as object. A thrown value that is not an Exception
                    // is ignored here, with no breadcrumb, log entry or Sentry event.
                    if (args.ExceptionObject is Exception ex)
                    {
                        // IsTerminating is passed through so the breadcrumb shows whether the
                        // process is about to end.
                        RecordUnhandled("app-domain", ex, args.IsTerminating);
                        _logger.LogMessage("[SENTRY] Captured AppDomain unhandled exception", ex);
                        SentrySdk.CaptureException(ex);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("[SENTRY] Error handling AppDomain exception", ex);
                }
            };

            // 3. Catch unobserved Task exceptions
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                try
                {
                    RecordUnhandled("unobserved-task", args.Exception, false);
                    _logger.LogMessage("[SENTRY] Captured unobserved task exception", args.Exception);
                    SentrySdk.CaptureException(args.Exception);
                    // Marks the exception as observed so the runtime's unobserved-exception policy
                    // does not escalate it. It is reached only if the capture above did not throw.
                    args.SetObserved();
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("[SENTRY] Error handling task exception", ex);
                }
            };

            _logger.LogMessage("[SENTRY] Global exception handlers initialized successfully");
        }
        catch (Exception ex)
        {
            // If a subscription fails partway, the handlers already added stay in place.
            _logger.LogMessage("[SENTRY] Failed to initialize global exception handlers", ex);
        }
    }

    /// <summary>
    /// Records the exception's type, HResult, message and stack as a
    /// "crash_breadcrumb" before it is passed to Sentry.
    /// </summary>
    private static void RecordUnhandled(string source, Exception? exception, bool terminating)
    {
        // A null exception produces empty strings and an hresult of 0 instead of throwing. An
        // exception with no stack trace records an empty stackTrace.
        Civil3dE2EEventSink.RecordCrashBreadcrumb("unhandled-managed-exception", new Dictionary<string, object?>
        {
            ["source"] = source,
            ["terminating"] = terminating,
            ["exceptionType"] = exception?.GetType().FullName ?? string.Empty,
            ["hresult"] = exception?.HResult ?? 0,
            ["message"] = exception?.Message ?? string.Empty,
            ["stackTrace"] = exception?.StackTrace ?? string.Empty
        });
    }
}
