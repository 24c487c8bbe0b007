/*
 * Runs asynchronous work items one at a time for each key, while different keys run independently.
 * EnqueueAsync adds an entry to the key's queue under one shared lock. It starts a
 * ProcessQueueAsync loop only when no loop is already marked as running for that key. The loop
 * takes entries in FIFO order, awaits the processor for each one, and removes the key's state once
 * the queue is empty. Each caller gets a task that completes true when its item was processed,
 * false when a later replacing enqueue dropped it, or faults with the processor's exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Helpers.Core
{
    public sealed class PerObjectSerializedWorkQueue<TKey, TWorkItem>
    {
        private readonly object _syncRoot = new();
        private readonly Func<TWorkItem, Task> _processor;
        private readonly Dictionary<TKey, QueueState> _states;

        public PerObjectSerializedWorkQueue(Func<TWorkItem, Task> processor, IEqualityComparer<TKey> comparer = null)
        {
            _processor = processor ?? throw new ArgumentNullException(nameof(processor));
            _states = new Dictionary<TKey, QueueState>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public Task<bool> EnqueueAsync(TKey key, TWorkItem workItem, bool replacePending = false)
        {
            var workEntry = new WorkEntry(workItem);
            var startProcessing = false;

            lock (_syncRoot)
            {
                if (!_states.TryGetValue(key, out var state))
                {
                    state = new QueueState();
                    _states[key] = state;
                }

                // Only entries not yet started are dropped; the item being processed was already
                // dequeued and is unaffected. For example, if a is running and b and c are
                // pending, enqueuing d with replacePending completes b and c with false and leaves
                // only d.
                if (replacePending && state.PendingWork.Count > 0)
                {
                    while (state.PendingWork.Count > 0)
                    {
                        state.PendingWork.Dequeue().TrySetResult(false);
                    }
                }

                state.PendingWork.Enqueue(workEntry);

                // Because this flag is checked and set inside the lock, at most one processing
                // loop starts per key.
                if (!state.IsProcessing)
                {
                    state.IsProcessing = true;
                    startProcessing = true;
                }
            }

            if (startProcessing)
            {
                // The task is not awaited; the loop catches processor exceptions per entry and
                // hands them to that entry's task. The loop runs synchronously up to its first
                // incomplete await, so the first processor call begins on the caller's thread.
                _ = ProcessQueueAsync(key);
            }

            return workEntry.Task;
        }

        private async Task ProcessQueueAsync(TKey key)
        {
            while (true)
            {
                WorkEntry entry;

                lock (_syncRoot)
                {
                    if (!_states.TryGetValue(key, out var state))
                    {
                        break;
                    }

                    if (state.PendingWork.Count == 0)
                    {
                        // Removal happens under the same lock that EnqueueAsync uses. A concurrent
                        // enqueue therefore either lands before this check and gets dequeued, or
                        // creates fresh state and starts a new loop.
                        _states.Remove(key);
                        break;
                    }

                    entry = state.PendingWork.Dequeue();
                }

                try
                {
                    await _processor(entry.WorkItem).ConfigureAwait(false);
                    entry.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    entry.TrySetException(ex);
                }
            }
        }

        private sealed class QueueState
        {
            public Queue<WorkEntry> PendingWork { get; } = new();
            public bool IsProcessing { get; set; }
        }

        private sealed class WorkEntry
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps callers' continuations from running inline
            /// inside the loop, where they would delay the next item.
            /// </summary>
            private readonly TaskCompletionSource<bool> _completionSource =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            public WorkEntry(TWorkItem workItem)
            {
                WorkItem = workItem;
            }

            public TWorkItem WorkItem { get; }
            public Task<bool> Task => _completionSource.Task;

            public void TrySetException(Exception ex)
            {
                _completionSource.TrySetException(ex);
            }

            public void TrySetResult(bool processed)
            {
                _completionSource.TrySetResult(processed);
            }
        }
    }
}
