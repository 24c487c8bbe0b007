/*
 * Adapts a parameterless action to the async task contract and offers two ways to start it.
 * OnStartOperationWithUIAsync posts the action to the current synchronization context when one
 * exists, and returns a task that completes after the posted call finishes. Without a context it
 * runs the action directly. OnStartOperationAsync always runs the action on the calling thread and
 * returns an already-completed task. In every path, an exception is shown to the user in a message
 * box and faults the returned task instead of being thrown.
 */
using LORDETEC.Civil3D.Common;
using System;
using System.Threading.Tasks;
using System.Windows; // Added for WPF MessageBox

namespace LORDETEC.Civil3D.Contracts
{
    public class AsyncTask : IAsyncTask
    {
        private readonly Action _action;

        public AsyncTask(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public Task OnStartOperationWithUIAsync()
        {
            try
            {
                var tcs = new TaskCompletionSource<bool>();

                // Captured on the calling thread. On a UI thread this is normally the dispatcher's
                // context, so Post queues the action to run later on that thread and this method
                // returns before the action runs.
                var sc = System.Threading.SynchronizationContext.Current;
                if (sc != null)
                {
                    // Execute in synchronization context
                    sc.Post(_ =>
                    {
                        try
                        {
                            if (_action != null)
                            {
                                _action();
                                tcs.SetResult(true);
                            }
                            else
                            {
                                tcs.SetException(new InvalidOperationException("Action has been disposed or is null"));
                            }
                        }
                        catch (Exception ex)
                        {
                            // An AutoCAD exception with ErrorStatus.NotApplicable is reported as a
                            // cancellation caused by switching documents mid-operation. Any other
                            // exception gets a generic error box.
                            if (ex is Autodesk.AutoCAD.Runtime.Exception acEx &&
                                acEx.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable)
                            {
                                MessageBox.Show(
                                    "The current operation has been cancelled as switching documents during processing is not supported.",
                                    "Current Operation Cancelled",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                            }
                            else
                            {
                                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            // The message box is modal, so the task completes only after the user
                            // dismisses it, and awaiting callers stay suspended until then.
                            tcs.TrySetException(ex);
                            tcs.TrySetResult(false);
                        }
                    }, null);
                }
                else
                {
                    // Fallback: Execute directly if no synchronization context
                    try
                    {
                        // Without a context the action runs synchronously, so the task is already
                        // completed on return. The document-switch case gets no special message
                        // here.
                        if (_action != null)
                        {
                            _action();
                            tcs.SetResult(true);
                        }
                        else
                        {
                            tcs.SetException(new InvalidOperationException("Action has been disposed or is null"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        tcs.TrySetException(ex);
                        tcs.TrySetResult(false);
                    }
                }

                return tcs.Task;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Reached only if setting up the task itself fails, so the caller gets a faulted
                // task rather than an exception.
                return Task.FromException(ex); // Return failed task instead of throwing
            }
        }

        public Task OnStartOperationAsync()
        {
            try
            {
                var tcs = new TaskCompletionSource<bool>();

                try
                {
                    // The action runs on the caller's thread before this method returns, so
                    // awaiting the result continues immediately.
                    if (_action != null)
                    {
                        _action();
                        tcs.SetResult(true);
                    }
                    else
                    {
                        tcs.SetException(new InvalidOperationException("Action has been disposed or is null"));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    tcs.TrySetException(ex);
                    tcs.TrySetResult(false);
                }

                return tcs.Task;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Task.FromException(ex); // Return failed task instead of throwing
            }
        }
    }
}
