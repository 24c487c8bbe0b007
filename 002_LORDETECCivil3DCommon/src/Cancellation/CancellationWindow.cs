using System;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Cancellation
{
    /// <summary>
    /// The shared defensive state of one in-flight cancellable operation: the intake gate a
    /// manager arms when its operation starts and disarms when it finishes, and the latching
    /// flag the operation polls at its checkpoints.
    ///
    /// A manager supplies its operation's own name as the identity on <see cref="Open"/> and
    /// <see cref="Request"/>, and a request naming a different operation is refused rather
    /// than cancelling the wrong one.
    ///
    /// Thread safety: every public method is safe to call from any thread. The check-then-set
    /// and status-then-latch paths are serialized on a per-instance lock.
    /// </summary>
    internal sealed class CancellationWindow
    {
        private const int Idle = 0;
        private const int Requested = 1;

        // Held across the check-then-set of Request and the read-then-latch of Close so a
        // concurrent Cancel and the operation's own terminal status cannot tear the
        // intake/latch invariant.
        private readonly object _gate = new object();

        private bool _open;
        private string _operationName;
        private int? _sessionId;

        // The latching flag is an int, read and written through Volatile because the
        // request and the operation's polls use one object. It starts at zero, the
        // no-cancellation path, so the first poll, which runs before any request has a chance
        // to land, reads false without simulating a cancel.
        private int _requested;
        private string _requestSource;
        private DateTime? _requestedAtUtc;
        private DateTime? _checkpointReachedAtUtc;
        private string _checkpointStage;

        /// <summary>
        /// True while a cancellable operation has armed the window.
        /// </summary>
        internal bool IsOpen
        {
            get { lock (_gate) { return _open; } }
        }

        /// <summary>
        /// Gets where the request came from, for the diagnostic line, or null when nothing
        /// has been requested.
        /// </summary>
        internal string RequestSource
        {
            get { lock (_gate) { return _requestSource; } }
        }

        /// <summary>
        /// Gets when the request arrived, for the wire envelope's timestamp, or null when
        /// nothing has been requested.
        /// </summary>
        internal DateTime? RequestedAtUtc
        {
            get { lock (_gate) { return _requestedAtUtc; } }
        }

        /// <summary>
        /// Gets when the first checkpoint observed the request, or null when none has.
        /// </summary>
        internal DateTime? CheckpointReachedAtUtc
        {
            get { lock (_gate) { return _checkpointReachedAtUtc; } }
        }

        /// <summary>
        /// Gets the stage of the first checkpoint that observed the request, or null when none has.
        /// </summary>
        internal string CheckpointStage
        {
            get { lock (_gate) { return _checkpointStage; } }
        }

        /// <summary>
        /// Records the first checkpoint that observes a latched request. Later checkpoints and
        /// calls with no request latched leave the record untouched.
        /// </summary>
        internal void RecordCheckpoint(string stage)
        {
            lock (_gate)
            {
                // Only the first observing checkpoint is kept, so the recorded stage is where the
                // cancel actually took effect.
                if (Volatile.Read(ref _requested) != Requested || _checkpointReachedAtUtc.HasValue)
                {
                    return;
                }

                _checkpointReachedAtUtc = DateTime.UtcNow;
                _checkpointStage = stage ?? "unknown";
            }
        }

        /// <summary>
        /// Opens the window, naming the operation so a cancel for any other operation or
        /// session is refused. A request still latched from the previous operation is cleared.
        /// </summary>
        /// <param name="operationName">The user-visible name of the operation, e.g. "feature-line export".</param>
        /// <param name="sessionId">The per-launch session id, when the caller has one.</param>
        internal void Open(string operationName, int? sessionId)
        {
            lock (_gate)
            {
                _open = true;
                _operationName = operationName;
                _sessionId = sessionId;
                _requestSource = null;
                _requestedAtUtc = null;
                _checkpointReachedAtUtc = null;
                _checkpointStage = null;
                // The latch is reset last, inside the lock, so no reader holding the lock sees the
                // new identity alongside the old request.
                Volatile.Write(ref _requested, Idle);
            }
        }

        /// <summary>
        /// Closes the window once the operation has reached a terminal status of its own, so a
        /// cancel landing after the work finished is not accepted as a request for an operation
        /// that is no longer in flight. When the caller names the operation or session, the
        /// close proceeds only when that identity still names the open one, so a previous
        /// operation finishing late cannot close a window a later operation has just opened;
        /// a close that names nothing keeps its unconditional behaviour.
        /// </summary>
        /// <param name="operationName">The operation the caller is finishing, or null/whitespace to skip the identity check.</param>
        /// <param name="sessionId">The per-launch session id of the operation the caller is finishing, or null to skip the identity check.</param>
        internal void Close(string operationName = null, int? sessionId = null)
        {
            lock (_gate)
            {
                // An identified close whose identity does not match the open operation is ignored;
                // an unidentified close, or a close while nothing is open, always resets
                // everything.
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
                Volatile.Write(ref _requested, Idle);
            }
        }

        /// <summary>
        /// The operation's checkpoint poll: true once a request has landed. Latches, so every
        /// checkpoint after the request sees the same answer.
        /// </summary>
        internal bool IsCancellationRequested()
        {
            // Read without the lock so checkpoint polls stay cheap; Volatile makes a request
            // written on another thread visible here.
            return Volatile.Read(ref _requested) == Requested;
        }

        /// <summary>
        /// The cancel entry point: arms the latch from idle. The whole check-then-set
        /// runs inside the lock, so a concurrent request cannot turn a first Accepted into an
        /// AlreadyRequested, and the status cannot read NothingInFlight in the sliver between
        /// the check and the latch.
        /// </summary>
        /// <param name="operationName">The operation the caller is cancelling, or null/whitespace when it does not attribute one.</param>
        /// <param name="sessionId">The per-launch session id of the operation the caller is cancelling, or null when it does not attribute one.</param>
        /// <param name="source">Where the request came from, recorded for diagnostics.</param>
        internal CancelRequestOutcome Request(string operationName, int? sessionId, string source)
        {
            lock (_gate)
            {
                // Order matters: NothingInFlight takes precedence over identity, and identity over
                // the duplicate check, so a mismatched name is never reported as AlreadyRequested.
                if (!_open)
                {
                    return CancelRequestOutcome.NothingInFlight;
                }

                if (IsIdentified(operationName, sessionId) && !Matches(operationName, sessionId))
                {
                    return CancelRequestOutcome.DifferentOperation;
                }

                if (Volatile.Read(ref _requested) == Requested)
                {
                    return CancelRequestOutcome.AlreadyRequested;
                }

                _requestSource = source ?? "unknown";
                _requestedAtUtc = DateTime.UtcNow;
                // The flag is written last, so a poll that sees it set finds the source and
                // timestamp already recorded.
                Volatile.Write(ref _requested, Requested);
                return CancelRequestOutcome.Accepted;
            }
        }

        private static bool IsIdentified(string operationName, int? sessionId)
        {
            return !string.IsNullOrWhiteSpace(operationName) || sessionId.HasValue;
        }

        /// <summary>
        /// True when the request names the operation the window has open. The session id, the
        /// strict per-launch identity, wins when both sides carry one; otherwise the names are
        /// compared. A request that names nothing while an operation is open is a request for
        /// whatever is open, so it matches.
        /// </summary>
        private bool Matches(string operationName, int? sessionId)
        {
            // Session ids decide only when both sides carry one; a request carrying just a session
            // id against an open operation without one falls back to names and matches unless both
            // names are set and differ.
            if (sessionId.HasValue && _sessionId.HasValue)
            {
                return sessionId.Value == _sessionId.Value;
            }

            // A blank name on either side counts as a match, e.g. a request naming "export"
            // matches a window opened with no name.
            return string.IsNullOrWhiteSpace(operationName)
                || string.IsNullOrWhiteSpace(_operationName)
                || string.Equals(operationName, _operationName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
