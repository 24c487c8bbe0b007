/*
 * A thread-safe FIFO of flag cleanup requests that keeps at most one request per flag id, compared
 * case-insensitively, across both queued and in-progress work. Enqueue tells the caller when it
 * must start the single worker. The worker calls TryDequeue until it returns false, and that final
 * empty dequeue marks the worker inactive. Complete releases an in-progress flag so the same flag
 * can be queued again.
 */
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    internal sealed class DeferredFlagCleanupQueue
    {
        private readonly object _syncRoot = new object();
        private readonly Queue<DeferredFlagCleanupRequest> _queue = new Queue<DeferredFlagCleanupRequest>();
        private readonly Dictionary<string, DeferredFlagCleanupRequest> _queuedByFlagId =
            new Dictionary<string, DeferredFlagCleanupRequest>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _activeFlagIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _workerActive;

        /// <summary>
        /// Returns true only when the request was added. A null request or a blank FlagId returns
        /// false with deduped false. A flag that is already queued or in progress returns false
        /// with deduped true.
        /// </summary>
        public bool Enqueue(DeferredFlagCleanupRequest request, out bool shouldScheduleWorker, out bool deduped)
        {
            shouldScheduleWorker = false;
            deduped = false;
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return false;
            }

            lock (_syncRoot)
            {
                if (_queuedByFlagId.ContainsKey(request.FlagId) || _activeFlagIds.Contains(request.FlagId))
                {
                    deduped = true;
                    return false;
                }

                _queue.Enqueue(request);
                _queuedByFlagId[request.FlagId] = request;
                // This count includes the request just added, so enqueuing onto an empty queue
                // records 1.
                request.QueueDepthOnEnqueue = _queue.Count;
                // Only the first enqueue while no worker is active gets true. Later enqueues rely
                // on that worker to drain them.
                shouldScheduleWorker = !_workerActive;
                if (shouldScheduleWorker)
                {
                    _workerActive = true;
                }
                return true;
            }
        }

        public bool TryDequeue(out DeferredFlagCleanupRequest request)
        {
            lock (_syncRoot)
            {
                if (_queue.Count == 0)
                {
                    // Clearing the flag here, under the same lock as Enqueue, means the next
                    // Enqueue schedules a new worker.
                    _workerActive = false;
                    request = null;
                    return false;
                }

                request = _queue.Dequeue();
                _queuedByFlagId.Remove(request.FlagId ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(request.FlagId))
                {
                    // The flag stays in _activeFlagIds until Complete is called. Until then, new
                    // requests for it are deduplicated.
                    _activeFlagIds.Add(request.FlagId);
                }
                return true;
            }
        }

        public int Count
        {
            get
            {
                lock (_syncRoot)
                {
                    return _queue.Count;
                }
            }
        }

        public bool IsActive(string flagId)
        {
            if (string.IsNullOrWhiteSpace(flagId))
            {
                return false;
            }

            lock (_syncRoot)
            {
                return _activeFlagIds.Contains(flagId);
            }
        }

        public void Complete(DeferredFlagCleanupRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return;
            }

            lock (_syncRoot)
            {
                _activeFlagIds.Remove(request.FlagId);
            }
        }
    }

    internal sealed class DeferredFlagCleanupRequest
    {
        public string IssueId { get; set; }
        public string LineId { get; set; }
        public string FlagId { get; set; }
        public string IssueType { get; set; }
        public string Reason { get; set; }
        public string Source { get; set; }
        public string TraceSessionId { get; set; }
        public string DrawingId { get; set; }
        public string PersistentFileId { get; set; }
        public string DocumentName { get; set; }
        public bool ViewerFocusCleanupFirst { get; set; }
        public DateTimeOffset QueuedAtUtc { get; set; }
        public int QueueDepthOnEnqueue { get; set; }
    }
}
