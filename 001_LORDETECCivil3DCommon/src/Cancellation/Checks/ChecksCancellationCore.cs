using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Cancellation.Checks
{
    /// <summary>
    /// Outcome of one Checks run, computed once and handed to the caller.
    /// </summary>
    internal sealed class ChecksRunEnd
    {
        /// <summary>
        /// Built once under the core's gate, so the caller can act on it after the gate is
        /// released.
        /// </summary>
        internal ChecksRunEnd(
            bool isOutermost,
            bool cancelled,
            object document,
            string restartCommand,
            IReadOnlyList<Action> compensations)
        {
            IsOutermost = isOutermost;
            Cancelled = cancelled;
            Document = document;
            RestartCommand = restartCommand;
            Compensations = compensations;
        }

        /// <summary>A run nested inside an outer run does no teardown of its own.</summary>
        internal bool IsOutermost { get; }

        internal bool Cancelled { get; }

        internal object Document { get; }

        /// <summary>
        /// The Checks command line to replay, or null when the run was not cancelled or
        /// declared no restart command.
        /// </summary>
        internal string RestartCommand { get; }

        /// <summary>
        /// Registered compensations, most recent first; empty unless the run was cancelled.
        /// </summary>
        internal IReadOnlyList<Action> Compensations { get; }

        /// <summary>
        /// Shared sentinel returned for nested or unbalanced ends. Its list is never mutated, since
        /// its compensations are never run.
        /// </summary>
        internal static readonly ChecksRunEnd Nested =
            new ChecksRunEnd(false, false, null, null, new List<Action>());
    }

    /// <summary>
    /// Depth counting and the cancelled flag for one Checks run.
    ///
    /// Pure state behind its own gate with no AutoCAD types, so the nesting and
    /// compensation-order rules are unit-testable. ChecksCancellation is the static entry
    /// point over one shared instance.
    /// </summary>
    internal sealed class ChecksCancellationCore
    {
        private readonly CancellationWindow _window = new CancellationWindow();
        private readonly object _gate = new object();
        private readonly List<Action> _compensations = new List<Action>();
        private readonly HashSet<string> _claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private int _depth;
        private object _document;
        private string _restartCommand;

        internal bool IsRunActive
        {
            get
            {
                lock (_gate)
                {
                    return _depth > 0;
                }
            }
        }

        internal string RequestSource => _window.RequestSource;

        /// <summary>
        /// True when this call opened the outermost run. Only the outermost run arms the
        /// shared window.
        /// </summary>
        internal bool BeginRun(object document, string restartCommand)
        {
            lock (_gate)
            {
                // Nested runs only raise the depth. The outermost document, restart command and
                // window are kept, and the nested arguments are ignored.
                _depth++;
                if (_depth > 1)
                {
                    return false;
                }

                _document = document;
                _restartCommand = string.IsNullOrWhiteSpace(restartCommand) ? null : restartCommand.Trim();
                _compensations.Clear();
                _claimedKeys.Clear();
                // Opened with no identity, so any anonymous Cancel call reaches the current run.
                _window.Open(null, null);
                return true;
            }
        }

        internal ChecksRunEnd EndRun()
        {
            lock (_gate)
            {
                // An extra EndRun without a matching BeginRun is tolerated and does not drive the
                // depth negative.
                if (_depth == 0)
                {
                    return ChecksRunEnd.Nested;
                }

                _depth--;
                if (_depth > 0)
                {
                    return ChecksRunEnd.Nested;
                }

                bool cancelled = _window.IsCancellationRequested();
                // Compensations are reversed so later side effects are undone first. For example,
                // registrations A, B, C run as C, B, A.
                var newestFirst = new List<Action>();
                if (cancelled)
                {
                    for (int i = _compensations.Count - 1; i >= 0; i--)
                    {
                        newestFirst.Add(_compensations[i]);
                    }
                }

                // The restart command is carried only when cancelled, so a completed run never
                // replays.
                var end = new ChecksRunEnd(true, cancelled, _document, cancelled ? _restartCommand : null, newestFirst);

                // State is cleared before returning, so compensations run by the caller outside
                // the gate cannot see the finished run.
                _window.Close();
                _document = null;
                _restartCommand = null;
                _compensations.Clear();
                _claimedKeys.Clear();
                return end;
            }
        }

        internal CancelRequestOutcome Cancel(string source)
        {
            return _window.Request(null, null, source);
        }

        internal bool IsCancellationRequested()
        {
            return _window.IsCancellationRequested();
        }

        /// <summary>False outside a run, where there is nothing to compensate.</summary>
        internal bool OnCancelled(Action compensation)
        {
            if (compensation == null)
            {
                return false;
            }

            lock (_gate)
            {
                if (_depth == 0)
                {
                    return false;
                }

                _compensations.Add(compensation);
                return true;
            }
        }

        /// <summary>True exactly once per key within a run.</summary>
        internal bool TryClaim(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            lock (_gate)
            {
                // Claimed keys are cleared at each run's start and end, so a key can be claimed
                // again in a later run.
                return _depth > 0 && _claimedKeys.Add(key);
            }
        }
    }
}
