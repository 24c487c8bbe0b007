/*
 * Runs a synchronous or asynchronous action on the AutoCAD UI thread and returns a task that
 * finishes when the action, including any task it returns, has finished. The UI dispatcher comes
 * from the ribbon or, failing that, the WPF application. Callers on another thread are queued onto
 * that dispatcher. Once on the UI thread, the action runs directly if the document manager is
 * already in application context, and otherwise through ExecuteInApplicationContext. Every
 * outcome, whether success, fault or cancellation, is passed back through one
 * TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public static class ApplicationThreadExecutor
    {
        public static bool HasUiThreadAccess
        {
            get
            {
                var dispatcher = GetUiDispatcher();
                // Yields false when no dispatcher is found, because null compared with true is
                // false.
                return dispatcher?.CheckAccess() == true;
            }
        }

        public static Task ExecuteAsync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // Wraps the action as one that returns a completed task, so an exception it throws
            // ends up in the returned task instead of reaching the caller.
            return ExecuteAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public static Task ExecuteAsync(Func<Task> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // RunContinuationsAsynchronously stops code awaiting the returned task from running
            // inline inside TrySetResult, for example inside the dispatcher callback.
            var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                var dispatcher = GetUiDispatcher();
                Action executeOnUiThread = () =>
                {
                    if (Application.DocumentManager.IsApplicationContext)
                    {
                        ExecuteAction(action, completionSource);
                        return;
                    }

                    ExecuteInApplicationContext(action, completionSource);
                };

                // With no dispatcher, or when already on its thread, the action runs on the
                // calling thread.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(executeOnUiThread, DispatcherPriority.Background);
                }
                else
                {
                    executeOnUiThread();
                }
            }
            catch (Exception ex)
            {
                // Turns a synchronous failure here, such as one from reading the dispatcher or
                // queuing the callback, into a faulted task instead of a thrown exception.
                completionSource.TrySetException(ex);
            }

            return completionSource.Task;
        }

        private static System.Windows.Threading.Dispatcher GetUiDispatcher()
        {
            return ComponentManager.Ribbon?.Dispatcher
                   ?? System.Windows.Application.Current?.Dispatcher;
        }

        private static void ExecuteInApplicationContext(
            Func<Task> action,
            TaskCompletionSource<bool> completionSource)
        {
            Application.DocumentManager.ExecuteInApplicationContext(_ =>
            {
                ExecuteAction(action, completionSource);
            }, null);
        }

        private static void ExecuteAction(
            Func<Task> action,
            TaskCompletionSource<bool> completionSource)
        {
            try
            {
                var task = action();
                if (task == null)
                {
                    completionSource.TrySetResult(true);
                    return;
                }

                // The continuation runs on the thread pool, so completing the result never waits
                // for the UI thread.
                task.ContinueWith(continuation =>
                {
                    if (continuation.IsCanceled)
                    {
                        completionSource.TrySetCanceled();
                        return;
                    }

                    if (continuation.IsFaulted)
                    {
                        // Unwraps the AggregateException and passes on its first inner exception.
                        completionSource.TrySetException(
                            continuation.Exception?.InnerException ?? continuation.Exception!);
                        return;
                    }

                    completionSource.TrySetResult(true);
                }, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                completionSource.TrySetException(ex);
            }
        }
    }
}
