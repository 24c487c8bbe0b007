/*
 * Holds per-flag cleanup requests for a single background worker and deduplicates them by FlagId,
 * ignoring case. A flag counts as taken from Enqueue until Complete: first in the queue map, then
 * in the active set after TryDequeue. Enqueue tells the caller to schedule a worker only when none
 * is running. TryDequeue clears that state when it finds the queue empty, so the worker loops on
 * TryDequeue until it returns false and calls Complete for each request.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// Queue/worker hafızasını ViewModel dışına taşıyan küçük senkron state sınıfı.
    /// </summary>
    internal sealed class DeferredFlagCleanupQueue
    {
        private readonly object _syncRoot = new object();
        private readonly Queue<DeferredFlagCleanupRequest> _queue = new Queue<DeferredFlagCleanupRequest>();
        private readonly Dictionary<string, DeferredFlagCleanupRequest> _queuedByFlagId =
            new Dictionary<string, DeferredFlagCleanupRequest>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _activeFlagIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private bool _workerActive;

        public bool Enqueue(DeferredFlagCleanupRequest request, out bool shouldScheduleWorker, out bool deduped)
        {
            shouldScheduleWorker = false;
            deduped = false;

            // Requests without a FlagId are rejected with deduped left false, which tells them
            // apart from duplicates.
            if (request == null || string.IsNullOrWhiteSpace(request.FlagId))
            {
                return false;
            }

            lock (_syncRoot)
            {
                // A request for a flag that is already queued or still being processed is dropped,
                // not merged. For example, 'F1' is rejected while 'f1' is active.
                if (_queuedByFlagId.ContainsKey(request.FlagId) || _activeFlagIds.Contains(request.FlagId))
                {
                    deduped = true;
                    return false;
                }

                _queue.Enqueue(request);
                _queuedByFlagId[request.FlagId] = request;
                // The depth includes this request, so the first request into an empty queue
                // records 1.
                request.QueueDepthOnEnqueue = _queue.Count;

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
                // _workerActive is cleared under the same lock that Enqueue uses. A request
                // arriving right after this check therefore sees no worker and schedules a new
                // one.
                if (_queue.Count == 0)
                {
                    _workerActive = false;
                    request = null;
                    return false;
                }

                request = _queue.Dequeue();
                _queuedByFlagId.Remove(request.FlagId ?? string.Empty);

                if (!string.IsNullOrWhiteSpace(request.FlagId))
                {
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

        /// <summary>
        /// Must be called for each dequeued request, or its flag stays active and every later
        /// request for that flag is deduped.
        /// </summary>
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
