namespace LORDETEC.Civil3D.Common.Cancellation.Checks
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The pieces a checks command needs when a cancellation lands and its run ends.
    /// Returned by <see cref="ChecksCancellationCore.EndRun"/> so the caller, which
    /// owns the drawing and the command line, performs both after the core has released its lock.
    /// </summary>
    internal sealed class ChecksRunEnd
    {
        /// <summary>
        /// Compensations are already in reverse registration order when they reach this type.
        /// </summary>
        internal ChecksRunEnd(bool isOutermost, bool cancelled, object document, string restartCommand, IReadOnlyList<Action> compensations)
        {
            IsOutermost = isOutermost;
            Cancelled = cancelled;
            Document = document;
            RestartCommand = restartCommand;
            Compensations = compensations;
        }

        /// <summary>
        /// A nested command ending. The run is still open for its caller, so there is nothing to
        /// compensate, close, or restart.
        /// </summary>
        internal static readonly ChecksRunEnd Nested = new ChecksRunEnd(false, false, null, null, new List<Action>());

        internal bool IsOutermost { get; }

        internal bool Cancelled { get; }

        internal object Document { get; }

        internal string RestartCommand { get; }

        internal IReadOnlyList<Action> Compensations { get; }
    }

    /// <summary>
    /// The cancellation core of a checks run, kept free of the AutoCAD application and editor.
    /// <see cref="ChecksCancellation"/> supplies those at its entry points.
    ///
    /// Handlers run inside a checks run can register compensations through
    /// <see cref="ChecksCancellation.OnCancelled"/> and
    /// <see cref="ChecksCancellation.ProtectFile"/>; this core records none of its own.
    /// </summary>
    internal sealed class ChecksCancellationCore
    {
        private readonly CancellationWindow _window = new CancellationWindow();
        private readonly object _gate = new object();
        private readonly List<Action> _compensations = new List<Action>();
        private readonly HashSet<string> _claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Nesting depth of open runs. A run can nest; the cancellation window belongs to the
        // outermost run, so only that level opens it, clears the latch, and later closes it.
        private int _depth;
        private object _document;
        private string _restartCommand;

        /// <summary>
        /// True while a top-level checks run is in flight.
        /// </summary>
        internal bool IsRunActive
        {
            get { lock (_gate) { return _depth > 0; } }
        }

        internal string RequestSource
        {
            get { return _window.RequestSource; }
        }

        /// <summary>
        /// Enters one command's checks run. Returns true for the outermost run. Every call
        /// must be paired with <see cref="EndRun"/>.
        /// </summary>
        /// <param name="document">The drawing being checked, as an opaque handle the CAD side casts back.</param>
        /// <param name="restartCommand">
        /// The command to re-issue after a cancel lands, or null for no restart.
        /// Trimmed; blank counts as null.
        /// </param>
        internal bool BeginRun(object document, string restartCommand)
        {
            lock (_gate)
            {
                // Depth rises even for nested runs, so every BeginRun must reach EndRun or the
                // window is never closed.
                _depth++;
                if (_depth > 1)
                {
                    return false;
                }

                _document = document;
                _restartCommand = string.IsNullOrWhiteSpace(restartCommand) ? null : restartCommand.Trim();
                _compensations.Clear();
                _claimedKeys.Clear();
                // Opened without a name or session id, so any unidentified cancel matches the
                // current checks run.
                _window.Open(operationName: null, sessionId: null);
                return true;
            }
        }

        /// <summary>
        /// Leaves one checks run. For the outermost run this snapshots what a cancelled
        /// run needs and closes the request window; nested runs return <see cref="ChecksRunEnd.Nested"/>.
        /// </summary>
        internal ChecksRunEnd EndRun()
        {
            lock (_gate)
            {
                // An EndRun without a matching BeginRun is tolerated and treated like a nested
                // end, so depth never goes negative.
                if (_depth == 0)
                {
                    return ChecksRunEnd.Nested;
                }

                _depth--;
                if (_depth > 0)
                {
                    return ChecksRunEnd.Nested;
                }

                // The latch is read before Close below, because Close resets it and a cancelled
                // run would otherwise look finished.
                bool cancelled = _window.IsCancellationRequested();
                var compensations = new List<Action>();
                if (cancelled)
                {
                    // Copied newest first, so undo runs in the reverse order the side effects were
                    // registered.
                    for (int i = _compensations.Count - 1; i >= 0; i--)
                    {
                        compensations.Add(_compensations[i]);
                    }
                }

                // The restart command is handed back only for a cancelled run; a run that finishes
                // normally never restarts.
                var end = new ChecksRunEnd(isOutermost: true, cancelled, _document, cancelled ? _restartCommand : null, compensations);

                // Close only after the request has been observed above.
                _window.Close(operationName: null, sessionId: null);
                _document = null;
                _restartCommand = null;
                // State is cleared inside the lock, while compensations run later outside it, so
                // the next run can begin immediately.
                _compensations.Clear();
                _claimedKeys.Clear();
                return end;
            }
        }

        /// <summary>
        /// The cancel path's entry point: arms the window request and returns what
        /// happened. Per-item callers then stop at their next checkpoint.
        /// </summary>
        internal CancelRequestOutcome Cancel(string source)
        {
            return _window.Request(operationName: null, sessionId: null, source);
        }

        /// <summary>
        /// The per-item loop's stop check: true once a cancel has been requested.
        /// </summary>
        internal bool IsCancellationRequested()
        {
            return _window.IsCancellationRequested();
        }

        /// <summary>
        /// Registers an undo action to run if a cancel ends this topmost run.
        /// Returns false when no checks run is active (the action then never runs).
        /// </summary>
        internal bool OnCancelled(Action compensation)
        {
            if (compensation == null)
            {
                return false;
            }

            lock (_gate)
            {
                // Registrations outside a run are refused, so a compensation never attaches to a
                // run that has already ended.
                if (_depth == 0)
                {
                    return false;
                }

                _compensations.Add(compensation);
                return true;
            }
        }

        /// <summary>
        /// Atomically claims an idempotency key. Returns true only for the first claim while a
        /// checks run is active.
        /// </summary>
        internal bool TryClaim(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (_gate)
            {
                if (_depth == 0)
                {
                    return false;
                }

                // The key set compares case-insensitively, so two paths that differ only in case
                // count as one claim.
                return _claimedKeys.Add(key);
            }
        }
    }
}
