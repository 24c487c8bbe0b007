/*
 * Installs process-wide hooks for unhandled exceptions from three sources: the WPF dispatcher, the
 * AppDomain and unobserved tasks. Each handler follows the same sequence: it records a crash
 * breadcrumb through RecordUnhandled, writes a log line, then sends a Sentry capture. Every call
 * to Initialize subscribes a new set of handlers, so it is meant to run once.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using Sentry;

namespace LORDETEC.Civil3D.Common.ExceptionHandlers
{
    public static class SentryExceptionHandler
    {
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;

        /// <summary>
        /// A failure while subscribing is logged rather than thrown, so startup continues, possibly
        /// with only some handlers attached.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                _logger.LogMessage("[SENTRY] Setting up global exception handlers");

                // Handle WPF dispatcher exceptions
                Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher
                    ?? Dispatcher.CurrentDispatcher;

                // Without a WPF Application, the fallback is the calling thread's dispatcher, so
                // only exceptions raised on that thread's dispatcher are seen.
                if (dispatcher != null)
                {
                    // args.Handled is left untouched, so the exception still proceeds as unhandled
                    // after being reported.
                    dispatcher.UnhandledException += (sender, args) =>
                    {
                        // Reporting is wrapped in try/catch so a failure here is logged instead of
                        // escaping from inside an exception handler.
                        try
                        {
                            // The breadcrumb comes first, so it exists even if logging or the
                            // Sentry capture throws.
                            RecordUnhandled("dispatcher", args.Exception, false);
                            _logger.LogMessage($"[SENTRY] Captured dispatcher unhandled exception", args.Exception);
                            SentrySdk.CaptureException(args.Exception);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage($"[SENTRY] Error handling dispatcher exception", ex);
                        }
                    };
                }

                // Handle AppDomain unhandled exceptions
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    try
                    {
                        // ExceptionObject need not be an Exception; then ex is null and the
                        // payload gets empty strings and an hresult of 0.
                        var ex = args.ExceptionObject as Exception;
                        // Only this source passes a real IsTerminating flag; the other two always
                        // pass false.
                        RecordUnhandled("app-domain", ex, args.IsTerminating);
                        _logger.LogMessage($"[SENTRY] Captured AppDomain unhandled exception", ex);
                        SentrySdk.CaptureException(ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"[SENTRY] Error handling AppDomain exception", ex);
                    }
                };

                // Handle Task scheduler exceptions
                TaskScheduler.UnobservedTaskException += (sender, args) =>
                {
                    try
                    {
                        RecordUnhandled("unobserved-task", args.Exception, false);
                        _logger.LogMessage($"[SENTRY] Captured unobserved task exception", args.Exception);
                        SentrySdk.CaptureException(args.Exception);
                        args.SetObserved(); // Prevent the exception from crashing the process
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage($"[SENTRY] Error handling task exception", ex);
                    }
                };

                _logger.LogMessage("[SENTRY] Global exception handlers initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage($"[SENTRY] Failed to initialize global exception handlers", ex);
            }
        }

        /// <summary>
        /// A null exception yields empty strings for exceptionType, message and stackTrace and 0
        /// for hresult, so no payload value is null.
        /// </summary>
        private static void RecordUnhandled(string source, Exception exception, bool terminating)
        {
            const string eventName = "unhandled-managed-exception";
            var dataPayload = new System.Collections.Generic.Dictionary<string, object>
            {
                ["source"] = source,
                ["terminating"] = terminating,
                ["exceptionType"] = exception?.GetType().FullName ?? string.Empty,
                ["hresult"] = exception?.HResult ?? 0,
                ["message"] = exception?.Message ?? string.Empty,
                ["stackTrace"] = exception?.StackTrace ?? string.Empty
            };

            Civil3dE2EEventSink.RecordCrashBreadcrumb(eventName, dataPayload, null);
        }
    }
}
