/*
 * Merges review-state publish requests into one pending set of flags and labels, so many requests
 * produce few disk writes and UI refreshes. Enqueue merges the request and returns true only when
 * the caller must start the single worker. The worker loops on TryTakeNext, which hands over and
 * clears the merged state and marks the worker idle once nothing is pending. With holdForBatch, a
 * request is merged without starting a worker, and the caller later collects it with
 * TakePendingForBatch.
 */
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
            // A request with neither PersistJson nor RefreshUi set is rejected, even if its
            // strings are filled in.
            if (request == null || !request.HasWork)
            {
                return false;
            }

            lock (_syncRoot)
            {
                MergeNoLock(request);
                // With holdForBatch, the request is merged and false is returned even when no
                // worker is running.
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
        /// Unlike TryTakeNext, this leaves the worker flag untouched and can return a request with
        /// HasWork false.
        /// </summary>
        public ReviewStatePublishRequest TakePendingForBatch()
        {
            lock (_syncRoot)
            {
                return TakeNoLock();
            }
        }

        /// <summary>
        /// A null request gives false flags and empty strings. TraceSessionId is not included, and
        /// no lock is taken because only the argument is read.
        /// </summary>
        public Dictionary<string, object> BuildTraceMetadata(ReviewStatePublishRequest request)
        {
            return new Dictionary<string, object>
            {
                ["persist_json"] = request != null && request.PersistJson,
                ["refresh_ui"] = request != null && request.RefreshUi,
                ["reason"] = request == null ? string.Empty : (request.Reason ?? string.Empty),
                ["ui_operation"] = request == null ? string.Empty : (request.UiOperation ?? string.Empty)
            };
        }

        /// <summary>
        /// The bool flags are OR-ed together, and a non-blank string replaces the previous one. For
        /// example, {PersistJson, Reason "a"} followed by {RefreshUi, Reason ""} gives both flags
        /// with Reason "a".
        /// </summary>
        private void MergeNoLock(ReviewStatePublishRequest request)
        {
            if (request.PersistJson)
            {
                _pendingDisk = true;
            }
            if (request.RefreshUi)
            {
                _pendingUi = true;
            }
            if (!string.IsNullOrWhiteSpace(request.Reason))
            {
                _pendingReason = request.Reason;
            }
            if (!string.IsNullOrWhiteSpace(request.UiOperation))
            {
                _pendingUiOperation = request.UiOperation;
            }
            if (!string.IsNullOrWhiteSpace(request.TraceSessionId))
            {
                _pendingTraceSessionId = request.TraceSessionId;
            }
        }

        /// <summary>
        /// Takes a snapshot and then clears everything, so each merged change is handed out exactly
        /// once.
        /// </summary>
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
        public bool HasWork => PersistJson || RefreshUi;
    }
}
