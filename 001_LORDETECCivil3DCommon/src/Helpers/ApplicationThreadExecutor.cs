/*
 * Runs a caller's work on the UI thread inside AutoCAD's application context and reports the
 * outcome through a task. ExecuteAsync finds a UI dispatcher and moves onto that thread if needed.
 * It then runs the work directly when already in application context, or asks the document manager
 * to run it there. ExecuteAction calls the work and copies the result, fault or cancellation of
 * the work's own task into a shared TaskCompletionSource, so the returned task tracks when the
 * work finishes, not when it starts.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using WpfThreadingApplication = System.Windows.Application;
using WpfThreadingDispatcher = System.Windows.Threading.Dispatcher;
using WpfThreadingDispatcherObject = System.Windows.Threading.DispatcherObject;
using WpfThreadingDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfThreadingDispatcherOperationCallback = System.Windows.Threading.DispatcherOperationCallback;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Runs an asynchronous operation in an AutoCAD application context.
    /// The operation is started from the UI thread; the returned task completes
    /// when the operation's own task completes.
    /// </summary>
    public static class ApplicationThreadExecutor
    {
        /// <summary>
        /// False when no dispatcher is found, as well as when the current thread is not the
        /// dispatcher's thread.
        /// </summary>
        public static bool HasUiThreadAccess
        {
            get
            {
                WpfThreadingDispatcher? dispatcher = GetUiDispatcher();
                return dispatcher is not null && dispatcher.CheckAccess();
            }
        }

        public static Task ExecuteAsync(Action action)
        {
            if (action is null) { throw new ArgumentNullException(nameof(action)); }

            // Wraps the synchronous action as work that returns an already completed task, so both
            // overloads share one path; an exception from the action becomes a faulted task
            // through ExecuteAction's catch.
            return ExecuteAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public static Task ExecuteAsync(Func<Task> action)
        {
            if (action is null) { throw new ArgumentNullException(nameof(action)); }

            // RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
            // thread calls TrySet*, such as the UI thread or the continuation at the end of
            // ExecuteAction.
            var completionSource = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Callers may be on a background thread. Enter the UI thread first, then
                // call ExecuteInApplicationContext only from that UI-thread context.
                WpfThreadingDispatcher? dispatcher = GetUiDispatcher();
                var start = new Action(() =>
                {
                    if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.IsApplicationContext)
                    {
                        ExecuteAction(action, completionSource);
                    }
                    else
                    {
                        ExecuteInApplicationContext(action, completionSource);
                    }
                });
                // When no dispatcher exists, or the caller already owns it, start runs
                // synchronously on the calling thread.
                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    // Background priority queues the start behind higher-priority UI work such as
                    // input and rendering.
                    dispatcher.BeginInvoke(start, WpfThreadingDispatcherPriority.Background);
                }
                else
                {
                    start();
                }
            }
            catch (Exception ex)
            {
                // Covers failures raised while finding the dispatcher, while queueing, or while
                // running start inline.
                completionSource.TrySetException(ex);
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Prefers the dispatcher of the ribbon, which is a WPF DispatcherObject, then falls back
        /// to the WPF application's dispatcher; null when neither exists.
        /// </summary>
        private static WpfThreadingDispatcher? GetUiDispatcher() =>
            ((WpfThreadingDispatcherObject?)ComponentManager.Ribbon)?.Dispatcher
            ?? WpfThreadingApplication.Current?.Dispatcher;

        private static void ExecuteInApplicationContext(Func<Task> action, TaskCompletionSource<bool> completionSource)
        {
            // The callback ignores its state argument, so null is passed for it.
            AcadApplication.DocumentManager.ExecuteInApplicationContext(
                (ExecuteInApplicationContextCallback)(_ => ExecuteAction(action, completionSource)),
                null);
        }

        private static void ExecuteAction(Func<Task> action, TaskCompletionSource<bool> completionSource)
        {
            try
            {
                // A null task is treated as immediate success, not as an error.
                Task? task = action();
                if (task is null)
                {
                    completionSource.TrySetResult(true);
                    return;
                }

                // Runs on the default (thread pool) scheduler so completion does not need the UI
                // thread to be free.
                task.ContinueWith(continuation =>
                {
                    if (continuation.IsCanceled)
                    {
                        completionSource.TrySetCanceled();
                    }
                    else if (continuation.IsFaulted)
                    {
                        // Unwraps the AggregateException so awaiting callers see the original
                        // exception type; the aggregate itself is the fallback when there is no
                        // inner exception.
                        completionSource.TrySetException(continuation.Exception?.InnerException
                            ?? continuation.Exception);
                    }
                    else
                    {
                        completionSource.TrySetResult(true);
                    }
                }, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                completionSource.TrySetException(ex);
            }
        }
    }
}
