/*
 * Keeps the state of one cancellable operation under a single lock. Open arms it with an optional
 * name and session id and clears any earlier request. Request records at most one cancel against
 * it when the caller's identity fits. RecordCheckpoint stamps where the running code first noticed
 * that request, and Close clears everything. IsCancellationRequested reads the request flag
 * without the lock, so frequent polling does not contend with the gate. A request is only accepted
 * between Open and Close.
 */
using System;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Cancellation
{
    /// <summary>
    /// Primitive for a cooperative-cancellation window: an operation opens it, a cancel
    /// request is recorded against it, and the running operation polls it.
    ///
    /// Pure state behind its own gate, with no AutoCAD types, so the cooperation contract
    /// is unit-testable and shared by both Checks and export.
    /// </summary>
    internal sealed class CancellationWindow
    {
        private readonly object _gate = new object();

        private bool _open;
        private string _operationName;
        private int? _sessionId;
        /// <summary>
        /// Held as 0 or 1 in an int so Volatile.Read and Volatile.Write can publish it; every write
        /// is made under _gate, but IsCancellationRequested reads it without the lock.
        /// </summary>
        private int _requested;
        private string _requestSource;
        private DateTime? _requestedAtUtc;
        private DateTime? _checkpointReachedAtUtc;
        private string _checkpointStage;

        internal bool IsOpen
        {
            get
            {
                lock (_gate)
                {
                    return _open;
                }
            }
        }

        internal string RequestSource
        {
            get
            {
                lock (_gate)
                {
                    return _requestSource;
                }
            }
        }

        internal DateTime? RequestedAtUtc
        {
            get
            {
                lock (_gate)
                {
                    return _requestedAtUtc;
                }
            }
        }

        internal DateTime? CheckpointReachedAtUtc
        {
            get
            {
                lock (_gate)
                {
                    return _checkpointReachedAtUtc;
                }
            }
        }

        internal string CheckpointStage
        {
            get
            {
                lock (_gate)
                {
                    return _checkpointStage;
                }
            }
        }

        internal void RecordCheckpoint(string stage)
        {
            lock (_gate)
            {
                // Only the first checkpoint after a request is kept: before any request, or once a
                // time is set, the call does nothing, so stages "load" then "write" after a cancel
                // leave the stage as "load".
                if (Volatile.Read(ref _requested) != 1 || _checkpointReachedAtUtc.HasValue)
                {
                    return;
                }

                _checkpointReachedAtUtc = DateTime.UtcNow;
                _checkpointStage = stage ?? "unknown";
            }
        }

        internal void Open(string operationName, int? sessionId)
        {
            lock (_gate)
            {
                // Reopening needs no Close first and checks no identity; it drops any request and
                // checkpoint of the operation it replaces.
                _open = true;
                _operationName = operationName;
                _sessionId = sessionId;
                _requestSource = null;
                _requestedAtUtc = null;
                _checkpointReachedAtUtc = null;
                _checkpointStage = null;
                Volatile.Write(ref _requested, 0);
            }
        }

        internal void Close(string operationName = null, int? sessionId = null)
        {
            lock (_gate)
            {
                // A Close naming a different operation than the open one is ignored; a Close with
                // no name and no session id, or one made while already closed, always clears. With
                // session 5 open, Close(null, 7) returns early and Close(null, null) resets.
                if (_open && IsIdentified(operationName, sessionId) && !Matches(operationName, sessionId))
                {
                    return;
                }

                _open = false;
                _operationName = null;
                _sessionId = null;
                _requestSource = null;
                _requestedAtUtc = null;
                _checkpointReachedAtUtc = null;
                _checkpointStage = null;
                Volatile.Write(ref _requested, 0);
            }
        }

        internal bool IsCancellationRequested()
        {
            return Volatile.Read(ref _requested) == 1;
        }

        internal CancelRequestOutcome Request(string operationName, int? sessionId, string source)
        {
            lock (_gate)
            {
                if (!_open)
                {
                    return CancelRequestOutcome.NothingInFlight;
                }

                // The checks run in this order, so a closed window reports NothingInFlight even
                // for a mismatched identity, and a duplicate request keeps the first source and
                // time.
                if (IsIdentified(operationName, sessionId) && !Matches(operationName, sessionId))
                {
                    return CancelRequestOutcome.DifferentOperation;
                }

                if (Volatile.Read(ref _requested) == 1)
                {
                    return CancelRequestOutcome.AlreadyRequested;
                }

                _requestSource = source ?? "unknown";
                _requestedAtUtc = DateTime.UtcNow;
                Volatile.Write(ref _requested, 1);
                return CancelRequestOutcome.Accepted;
            }
        }

        private static bool IsIdentified(string operationName, int? sessionId)
        {
            return sessionId.HasValue || !string.IsNullOrWhiteSpace(operationName);
        }

        private bool Matches(string operationName, int? sessionId)
        {
            // Session ids decide when both sides have one; otherwise names compare ignoring case,
            // and a blank name on either side counts as a match. Request("EXPORT", 3) against an
            // open ("export", null) matches, while (null, 3) against (x, 4) does not.
            if (sessionId.HasValue && _sessionId.HasValue)
            {
                return sessionId.Value == _sessionId.Value;
            }

            return string.IsNullOrWhiteSpace(operationName)
                   || string.IsNullOrWhiteSpace(_operationName)
                   || string.Equals(operationName, _operationName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
