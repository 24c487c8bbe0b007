/*
 * Coalesces review-state publish requests so that bursts collapse into one disk write and/or UI
 * refresh. Enqueue merges a request into the pending flags and strings and returns true only when
 * the caller should start a worker. The worker drains with TryTakeNext, which clears the worker
 * flag once nothing is pending. A batch caller can hold requests and collect the merged result
 * with TakePendingForBatch.
 */
#nullable disable
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    internal sealed class ReviewStatePublisher
    {
        private readonly object _syncRoot = new object();

        private bool _workerActive;
        private bool _pendingDisk;
        private bool _pendingUi;
        private string _pendingReason;
        private string _pendingUiOperation;
        private string _pendingTraceSessionId;

        public bool Enqueue(ReviewStatePublishRequest request, bool holdForBatch)
        {
            if (request == null || !request.HasWork) return false;

            lock (_syncRoot)
            {
                MergeNoLock(request);

                // Held requests, and requests arriving while a worker runs, stay merged. The
                // running worker's next TryTakeNext or TakePendingForBatch picks them up.
                if (holdForBatch || _workerActive)
                {
                    return false;
                }

                _workerActive = true;
                return true;
            }
        }

        public bool TryTakeNext(out ReviewStatePublishRequest request)
        {
            lock (_syncRoot)
            {
                if (!_pendingDisk && !_pendingUi)
                {
                    _workerActive = false;
                    request = null;
                    return false;
                }

                request = TakeNoLock();
                return true;
            }
        }

        /// <summary>
        /// Always returns a request, with HasWork false when nothing was pending, and leaves the
        /// worker flag untouched.
        /// </summary>
        public ReviewStatePublishRequest TakePendingForBatch()
        {
            lock (_syncRoot)
            {
                return TakeNoLock();
            }
        }

        /// <summary>
        /// Reads only the given request, not the pending state, so no lock is taken. A null request
        /// gives false flags and empty strings.
        /// </summary>
        public Dictionary<string, object> BuildTraceMetadata(ReviewStatePublishRequest request)
        {
            return new Dictionary<string, object>
            {
                { "persist_json", request != null && request.PersistJson },
                { "refresh_ui", request != null && request.RefreshUi },
                { "reason", request == null ? string.Empty : (request.Reason ?? string.Empty) },
                { "ui_operation", request == null ? string.Empty : (request.UiOperation ?? string.Empty) }
            };
        }

        /// <summary>
        /// Flags are ORed together and the newest non-blank strings win. A PersistJson request with
        /// Reason edit followed by a RefreshUi request with a blank Reason yields both flags and
        /// Reason edit.
        /// </summary>
        private void MergeNoLock(ReviewStatePublishRequest request)
        {
            if (request.PersistJson) _pendingDisk = true;
            if (request.RefreshUi) _pendingUi = true;

            if (!string.IsNullOrWhiteSpace(request.Reason)) _pendingReason = request.Reason;
            if (!string.IsNullOrWhiteSpace(request.UiOperation)) _pendingUiOperation = request.UiOperation;
            if (!string.IsNullOrWhiteSpace(request.TraceSessionId)) _pendingTraceSessionId = request.TraceSessionId;
        }

        private ReviewStatePublishRequest TakeNoLock()
        {
            var request = new ReviewStatePublishRequest
            {
                PersistJson = _pendingDisk,
                RefreshUi = _pendingUi,
                Reason = _pendingReason,
                UiOperation = _pendingUiOperation,
                TraceSessionId = _pendingTraceSessionId
            };

            // Resetting right after the copy hands out each merged batch exactly once.
            _pendingDisk = false;
            _pendingUi = false;
            _pendingReason = null;
            _pendingUiOperation = null;
            _pendingTraceSessionId = null;

            return request;
        }
    }

    internal sealed class ReviewStatePublishRequest
    {
        public bool PersistJson { get; set; }
        public bool RefreshUi { get; set; }
        public string Reason { get; set; }
        public string UiOperation { get; set; }
        public string TraceSessionId { get; set; }

        public bool HasWork
        {
            get { return PersistJson || RefreshUi; }
        }
    }
}
